// Stand-in for the Unity engine (not a rebuild): Random (seedable)
namespace UnityEngine
{
    public static class Random
    {
        static int s_Seed = System.Environment.TickCount;
        static System.Random s_Rnd = new System.Random(s_Seed);
        public static void InitState(int seed) { s_Seed = seed; s_Rnd = new System.Random(seed); }
        public static int seed { get { return s_Seed; } set { InitState(value); } }
        /// <summary>
        /// NextDouble never reaches 1, unlike Unity, whose value can be 1.
        /// </summary>
        public static float value { get { return (float)s_Rnd.NextDouble(); } }
        public static int Range(int min, int max) { return max > min ? s_Rnd.Next(min, max) : min; }
        public static float Range(float min, float max) { return min + value * (max - min); }
    }
}
