// Stand-in for the Unity engine (not a rebuild): GUIElement, GUIText, GUITexture with estimated screen rects (origin bottom-left)
using System;
using System.Linq;

namespace UnityEngine
{
    public abstract class GUIElement : Behaviour
    {
        public bool HitTest(Vector3 screenPosition) { return GetScreenRect().Contains(screenPosition); }
        public abstract Rect GetScreenRect();
        internal abstract DrawItem ToDrawItem();
    }

    public sealed class GUITexture : GUIElement
    {
        public Color color = new Color(0.5f, 0.5f, 0.5f, 0.5f);
        public Texture texture;
        public Rect pixelInset;

        // Position is the viewport point the scaled part is centred on; pixelInset adds pixels.
        public override Rect GetScreenRect()
        {
            Vector3 p = transform.position, s = transform.localScale;
            return new Rect(p.x * Screen.width - s.x * Screen.width * 0.5f + pixelInset.x, p.y * Screen.height - s.y * Screen.height * 0.5f + pixelInset.y,
                s.x * Screen.width + pixelInset.width, s.y * Screen.height + pixelInset.height);
        }
        internal override DrawItem ToDrawItem() { return new DrawItem { Kind = "GUITexture", Texture = texture == null ? null : texture.name, Rect = GetScreenRect() }; }
    }

    public sealed class GUIText : GUIElement
    {
        public string text = "";
        public Font font;
        public int fontSize;
        public TextAlignment alignment;
        public TextAnchor anchor;
        Material m_Material;
        public Material material { get { return m_Material ?? (m_Material = new Material((Shader)null)); } set { m_Material = value; } }

        // Estimate: a line is fontSize (default 16) px high times localScale.y, a character half as wide (times localScale.x * width/height).
        public override Rect GetScreenRect()
        {
            string[] lines = (text ?? "").Split('\n');
            float size = fontSize > 0 ? fontSize : 16f, s = transform.localScale.y;
            // font is never read here, so every font gives the same size for the same text and
            // fontSize, whereas Unity measures the glyphs of the font actually used.
            float h = size * lines.Length * s, w = lines.Max(l => l.Length) * size * 0.5f * transform.localScale.x * Screen.width / Screen.height;
            string a = anchor.ToString();
            float x = transform.position.x * Screen.width - (a.EndsWith("Left") ? 0 : a.EndsWith("Right") ? w : w / 2);
            float y = transform.position.y * Screen.height - (a.StartsWith("Lower") ? 0 : a.StartsWith("Upper") ? h : h / 2);
            return new Rect(x, y, w, h);
        }
        internal override DrawItem ToDrawItem() { return new DrawItem { Kind = "GUIText", Text = text, Rect = GetScreenRect() }; }
        internal override Component CloneComponent()
        {
            GUIText t = (GUIText)base.CloneComponent();
            if (m_Material != null) t.m_Material = (Material)m_Material.Clone();
            return t;
        }
    }
}
