// Stand-in for the Unity engine (not a rebuild): immediate-mode GUI (GUI, GUIStyle, GUISkin, GUIUtility), recorded in PlayerLoop.DrawList
using System;
using System.Collections.Generic;
using System.Globalization;

namespace UnityEngine
{
    public class GUIStyleState
    {
        public Color textColor = Color.white;
    }

    public class GUIStyle
    {
        public Font font;
        public int fontSize;
        public TextAnchor alignment;
        public GUIStyleState normal = new GUIStyleState(), hover = new GUIStyleState(), active = new GUIStyleState(), focused = new GUIStyleState();
        public GUIStyle() { }
        public GUIStyle(GUIStyle other)
        {
            font = other.font; fontSize = other.fontSize; alignment = other.alignment;
            normal.textColor = other.normal.textColor; hover.textColor = other.hover.textColor;
            active.textColor = other.active.textColor; focused.textColor = other.focused.textColor;
        }
    }

    public class GUISkin : Object
    {
        public GUIStyle label = new GUIStyle(), textField = new GUIStyle(), button = new GUIStyle { alignment = TextAnchor.MiddleCenter };
    }

    public static class GUIUtility
    {
        public static void RotateAroundPivot(float angle, Vector2 pivotPoint)
        {
            GUI.matrix = Matrix4x4.Translate(pivotPoint) * Matrix4x4.TRS(Vector3.zero, Quaternion.Euler(0, 0, angle), Vector3.one) * Matrix4x4.Translate(-(Vector3)pivotPoint) * GUI.matrix;
        }
    }

    public static class GUI
    {
        static readonly GUISkin s_DefaultSkin = new GUISkin();
        static List<Vector2> s_Scroll = new List<Vector2>();
        static Vector2 s_Offset;
        static int s_Field, s_Focus = -1;
        public static GUISkin skin = s_DefaultSkin;
        public static Color color = Color.white;
        public static bool enabled = true;
        public static Matrix4x4 matrix = Matrix4x4.identity;

        internal static void BeginFrame() { s_Field = 0; }
        internal static void BeginOnGUI() { skin = s_DefaultSkin; color = Color.white; enabled = true; matrix = Matrix4x4.identity; s_Scroll.Clear(); s_Offset = Vector2.zero; }
        internal static void Clear() { BeginOnGUI(); s_Focus = -1; s_Field = 0; }

        // GUI point (origin top-left, before GUI.matrix) under the mouse.
        static Vector2 MouseLocal()
        {
            Vector3 p = matrix.inverse.MultiplyPoint(new Vector3(Input.mousePosition.x, Screen.height - Input.mousePosition.y, 0));
            return new Vector2(p.x, p.y) - s_Offset;
        }

        static void Record(string kind, Rect r, string text, Texture tex)
        {
            float x0 = float.MaxValue, y0 = float.MaxValue, x1 = float.MinValue, y1 = float.MinValue;
            foreach (Vector2 c in new[] { new Vector2(r.xMin, r.yMin), new Vector2(r.xMax, r.yMin), new Vector2(r.xMin, r.yMax), new Vector2(r.xMax, r.yMax) })
            {
                Vector3 p = matrix.MultiplyPoint(c + s_Offset);
                x0 = Math.Min(x0, p.x); y0 = Math.Min(y0, p.y); x1 = Math.Max(x1, p.x); y1 = Math.Max(y1, p.y);
            }
            PlayerLoop.DrawList.Add(new DrawItem { Kind = kind, Text = text, Texture = tex == null ? null : tex.name, Rect = new Rect(x0, Screen.height - y1, x1 - x0, y1 - y0) });
        }

        public static void Label(Rect position, string text) { Record("Label", position, text, null); }
        /// <summary>
        /// The style is ignored here, unlike Unity, which draws with its font, size, alignment and
        /// colours; only the text and the rect are recorded.
        /// </summary>
        public static void Label(Rect position, string text, GUIStyle style) { Label(position, text); }
        public static void DrawTexture(Rect position, Texture image) { Record("DrawTexture", position, null, image); }

        public static bool Button(Rect position, string text)
        {
            Record("Button", position, text, null);
            // Any release of the left button inside the rect counts as a click here, even one
            // pressed elsewhere. Unity only reports a click whose press also began on the button.
            return enabled && Input.GetMouseButtonUp(0) && position.Contains(MouseLocal());
        }
        public static bool Button(Rect position, string text, GUIStyle style) { return Button(position, text); }

        public static bool Toggle(Rect position, bool value, string text)
        {
            Record("Toggle", position, text, null);
            return enabled && Input.GetMouseButtonUp(0) && position.Contains(MouseLocal()) ? !value : value;
        }

        public static float HorizontalSlider(Rect position, float value, float leftValue, float rightValue)
        {
            if (enabled && Input.GetMouseButton(0) && position.Contains(MouseLocal()))
                value = leftValue + (rightValue - leftValue) * Mathf.Clamp01((MouseLocal().x - position.x) / position.width);
            Record("HorizontalSlider", position, value.ToString(CultureInfo.InvariantCulture), null);
            return value;
        }

        public static string TextField(Rect position, string text, int maxLength, GUIStyle style)
        {
            int id = s_Field++;
            if (Input.GetMouseButtonDown(0)) s_Focus = position.Contains(MouseLocal()) ? id : (s_Focus == id ? -1 : s_Focus);
            if (enabled && s_Focus == id && Input.s_TypedNow.Length > 0)
            {
                foreach (char ch in Input.s_TypedNow)
                    text = ch == '\b' ? (text.Length > 0 ? text.Substring(0, text.Length - 1) : text) : text + ch;
                if (maxLength > 0 && text.Length > maxLength) text = text.Substring(0, maxLength);
                Input.s_TypedNow = "";
            }
            Record("TextField", position, text, null);
            return text;
        }

        public static Vector2 BeginScrollView(Rect position, Vector2 scrollPosition, Rect viewRect)
        {
            Record("ScrollView", position, null, null);
            s_Scroll.Add(s_Offset);
            s_Offset += position.position - scrollPosition - viewRect.position;
            // The scroll position comes back unchanged and nothing is clipped, unlike Unity, which
            // returns the position moved by dragging or the wheel and clips content to position.
            return scrollPosition;
        }
        public static void EndScrollView()
        {
            s_Offset = s_Scroll[s_Scroll.Count - 1];
            s_Scroll.RemoveAt(s_Scroll.Count - 1);
        }
    }
}
