// Stand-in for the Unity engine (not a rebuild): Resources read from files under Resources.Root, and the asset types they give
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace UnityEngine
{
    public class TextAsset : Object
    {
        byte[] m_Bytes;
        public byte[] bytes { get { return (byte[])m_Bytes.Clone(); } set { m_Bytes = value; } }
        public string text { get { return Encoding.UTF8.GetString(m_Bytes).TrimStart('\uFEFF'); } }
    }

    public class Texture : Object
    {
        public int width, height;
    }

    public class Texture2D : Texture { }

    public class Font : Object { }

    public class AudioClip : Object
    {
        public float length;

        // Length from a RIFF/WAVE header: data bytes / bytes per second.
        internal static AudioClip FromWav(byte[] b, string name)
        {
            AudioClip clip = new AudioClip { name = name };
            int byteRate = 0;
            for (int i = 12; i >= 12 && i + 8 <= b.Length; i += 8 + BitConverter.ToInt32(b, i + 4))
            {
                string id = Encoding.ASCII.GetString(b, i, 4);
                if (id == "fmt " && i + 20 <= b.Length) byteRate = BitConverter.ToInt32(b, i + 16);
                if (id == "data" && byteRate > 0) { clip.length = (float)BitConverter.ToInt32(b, i + 4) / byteRate; break; }
            }
            return clip;
        }
    }

    public static class Resources
    {
        public static string Root = Path.Combine(AppContext.BaseDirectory, "Resources");
        internal static Dictionary<string, Object> s_Cache = new Dictionary<string, Object>();
        static readonly Dictionary<string, Type> s_Types = new Dictionary<string, Type>
        {
            { ".xml", typeof(TextAsset) }, { ".txt", typeof(TextAsset) }, { ".bytes", typeof(TextAsset) }, { ".png", typeof(Texture2D) },
            { ".wav", typeof(AudioClip) }, { ".ttf", typeof(Font) }, { ".fontsettings", typeof(Font) }, { ".prefab", typeof(GameObject) },
        };

        public static Object Load(string path) { return Load(path, typeof(Object)); }

        public static Object Load(string path, Type systemTypeInstance)
        {
            string[] parts = path.Split('/');
            string dir = Dir(string.Join("/", parts.Take(parts.Length - 1)));
            if (dir == null) return null;
            string file = Files(dir, systemTypeInstance).FirstOrDefault(f => string.Equals(Path.GetFileNameWithoutExtension(f), parts.Last(), StringComparison.OrdinalIgnoreCase));
            return file == null ? null : LoadFile(file);
        }

        public static Object[] LoadAll(string path, Type systemTypeInstance)
        {
            string dir = Dir(path);
            if (dir == null) return new Object[0];
            return Directory.GetDirectories(dir, "*", SearchOption.AllDirectories).Prepend(dir).SelectMany(d => Files(d, systemTypeInstance)).Select(LoadFile).ToArray();
        }

        /// <summary>
        /// This stub empties the whole cache, so a later Load builds new objects even for assets
        /// still in use; Unity frees only assets nothing references.
        /// </summary>
        public static AsyncOperation UnloadUnusedAssets() { s_Cache.Clear(); return new AsyncOperation(); }

        // Resolves a folder path case-insensitively under Root.
        static string Dir(string path)
        {
            string dir = Root;
            foreach (string part in path.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries))
            {
                if (!Directory.Exists(dir)) return null;
                dir = Directory.GetDirectories(dir).FirstOrDefault(d => string.Equals(Path.GetFileName(d), part, StringComparison.OrdinalIgnoreCase));
                if (dir == null) return null;
            }
            return Directory.Exists(dir) ? dir : null;
        }

        static IEnumerable<string> Files(string dir, Type type)
        {
            return Directory.GetFiles(dir).OrderBy(f => f, StringComparer.Ordinal).Where(f => { Type t; return s_Types.TryGetValue(Path.GetExtension(f).ToLowerInvariant(), out t) && type.IsAssignableFrom(t); });
        }

        static Object LoadFile(string file)
        {
            Object o;
            if (s_Cache.TryGetValue(file, out o) && o != null) return o;
            byte[] b = File.ReadAllBytes(file);
            string name = Path.GetFileNameWithoutExtension(file);
            Type t = s_Types[Path.GetExtension(file).ToLowerInvariant()];
            // Textures keep only a width and height read big-endian from bytes 16 and 20, and
            // fonts carry no data, unlike Unity, which decodes the asset.
            if (t == typeof(TextAsset)) o = new TextAsset { bytes = b };
            else if (t == typeof(Texture2D)) o = new Texture2D { width = b.Length >= 24 ? BigEndian(b, 16) : 0, height = b.Length >= 24 ? BigEndian(b, 20) : 0 };
            else if (t == typeof(AudioClip)) o = AudioClip.FromWav(b, name);
            else if (t == typeof(Font)) o = new Font();
            else
            {
                // A prefab here is a text file naming one component per line, whereas Unity loads
                // its serialized prefab assets.
                GameObject go = new GameObject(name, true);
                foreach (string line in File.ReadAllLines(file).Select(l => l.Trim()).Where(l => l.Length > 0)) go.AddComponent(line);
                o = go;
            }
            o.name = name;
            return s_Cache[file] = o;
        }

        static int BigEndian(byte[] b, int i) { return (b[i] << 24) | (b[i + 1] << 16) | (b[i + 2] << 8) | b[i + 3]; }
    }
}
