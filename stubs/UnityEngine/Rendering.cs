// Stand-in for the Unity engine (not a rebuild): meshes, materials, shaders, GL, TextMesh and audio keep their state; nothing is drawn or played
using System;

namespace UnityEngine
{
    public sealed class Mesh : Object
    {
        /// <summary>
        /// Unlike Unity, whose vertices getter returns a copy, these are plain fields, so writing
        /// into the array you read changes the mesh itself.
        /// </summary>
        public Vector3[] vertices = new Vector3[0];
        public Vector2[] uv = new Vector2[0];
        public Color[] colors = new Color[0];
        public int[] triangles = new int[0];
        public void Clear() { vertices = new Vector3[0]; uv = new Vector2[0]; colors = new Color[0]; triangles = new int[0]; }
        /// <summary>
        /// Both recalculations do nothing here; Unity computes normals and bounds from the
        /// vertices.
        /// </summary>
        public void RecalculateNormals() { }
        public void RecalculateBounds() { }
    }

    public sealed class MeshFilter : Component
    {
        public Mesh mesh;
    }

    public class Renderer : Component
    {
        public Material material;
        public bool enabled = true;
    }

    public sealed class MeshRenderer : Renderer { }

    public sealed class TextMesh : Component
    {
        public string text;
        public TextAnchor anchor;
    }

    public sealed class Shader : Object
    {
        /// <summary>
        /// This stub always returns a new shader with the given name; Unity returns null when no
        /// shader has that name.
        /// </summary>
        public static Shader Find(string name) { return new Shader { name = name }; }
    }

    public class Material : Object
    {
        public Shader shader;
        public Texture mainTexture;
        public Color color = Color.white;
        public int renderQueue = 2000;
        public Material(Shader shader) { this.shader = shader; }
        public Material(string contents) { shader = new Shader { name = contents }; }
        public bool SetPass(int pass) { return true; }
    }

    public static class GL
    {
        public const int LINES = 1;
        public static void Begin(int mode) { }
        public static void End() { }
        public static void Color(Color c) { }
        public static void Vertex(Vector3 v) { }
        public static void LoadOrtho() { }
        public static void PushMatrix() { }
        public static void PopMatrix() { }
    }

    public sealed class AudioSource : Behaviour
    {
        public AudioClip clip;
        public bool loop;
        public float pitch = 1f, volume = 1f;
        bool m_Playing;
        float m_Start, m_Time;

        // Playing from Play() until the clip's length has elapsed in game time (unless looping) or Stop().
        public bool isPlaying { get { return m_Playing && clip != null && (loop || time < clip.length); } }
        public float time { get { return m_Playing ? (Time.time - m_Start) * pitch : m_Time; } set { m_Time = value; m_Start = Time.time - value / pitch; } }
        public void Play() { m_Start = Time.time - m_Time / pitch; m_Time = 0; m_Playing = true; }
        public void Stop() { m_Playing = false; m_Time = 0; }
    }

    public sealed class AudioListener : Behaviour
    {
        public static bool pause;
    }
}
