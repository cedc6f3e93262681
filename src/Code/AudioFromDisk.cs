/// <summary>
/// Keeps one shared instance holding an enable flag fixed at creation and a constant folder path;
/// GetInstance returns null before CreateInstance or after DestroyInstance.
/// </summary>
public class AudioFromDisk {
  public static AudioFromDisk s_Instance;

  readonly bool m_Enabled;

  AudioFromDisk(bool enabled) {
    m_Enabled = enabled;
  }

  public static void CreateInstance(bool enabled) {
    s_Instance = new AudioFromDisk(enabled);
  }

  public static void DestroyInstance() {
    s_Instance = null;
  }

  public static AudioFromDisk GetInstance() {
    return s_Instance;
  }

  public bool IsEnabled() { return m_Enabled; }

  public string GetDiskFolder() {
    return "D:/TBR/";
  }

}
