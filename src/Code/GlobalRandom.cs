/// <summary>
/// Keeps one System.Random behind a static instance, which CreateInstance must set before
/// GetInstance is used. SetSeed replaces the generator, so the same seed repeats the same sequence.
/// GetFloat maps the 0-to-1 draw linearly onto the range: with min 2, max 4 and a draw of 0.25, it
/// returns 2.5.
/// </summary>
public class GlobalRandom {
  private static GlobalRandom s_Instance;

  private System.Random m_Random = new System.Random();

  public static void CreateInstance() { s_Instance = new GlobalRandom(); }
  public static void DestroyInstance() { s_Instance = null; }
  public static GlobalRandom GetInstance() { return s_Instance; }

  public void SetSeed(int seed) {
    m_Random = new System.Random(seed);
  }

  public int GetInt() {
    return m_Random.Next();
  }

  // 0 .. maxExclusive-1
  public int GetInt(int maxExclusive) {
    return m_Random.Next(maxExclusive);
  }

  public float GetFloat01() {
    return (float)m_Random.NextDouble();
  }

  public float GetFloat(float min, float max) {
    return min + (max - min) * GetFloat01();
  }
}
