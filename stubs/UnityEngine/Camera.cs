// Stand-in for the Unity engine (not a rebuild): Camera projection (orthographic and perspective), no rendering
using System;
using System.Linq;

namespace UnityEngine
{
    public sealed class Camera : Behaviour
    {
        public bool orthographic;
        public float orthographicSize = 5f, fieldOfView = 60f, nearClipPlane = 0.3f, farClipPlane = 1000f, depth;
        public Rect rect = new Rect(0, 0, 1, 1);
        public Color backgroundColor = Color.black;
        float m_Aspect;

        // Main camera: an enabled camera on an active GameObject tagged "MainCamera" or named "Main Camera"; else the first enabled camera.
        public static Camera main
        {
            get
            {
                Camera[] all = GameObject.s_Live.Where(g => g.ActiveInHierarchy).Select(g => g.GetComponent<Camera>()).Where(c => c != null && c.enabled).ToArray();
                // Unity looks only at the MainCamera tag and returns null when no such camera
                // exists, where this stub falls back as described above.
                return all.FirstOrDefault(c => c.gameObject.tag == "MainCamera" || c.name == "Main Camera") ?? all.FirstOrDefault();
            }
        }

        public Rect pixelRect
        {
            get { return new Rect(rect.x * Screen.width, rect.y * Screen.height, rect.width * Screen.width, rect.height * Screen.height); }
            set { rect = new Rect(value.x / Screen.width, value.y / Screen.height, value.width / Screen.width, value.height / Screen.height); }
        }
        public float aspect { get { return m_Aspect > 0 ? m_Aspect : pixelRect.width / pixelRect.height; } set { m_Aspect = value; } }

        // Half extents of the view at distance 1 (perspective) or of the ortho box.
        Vector2 Half() { float h = orthographic ? orthographicSize : (float)Math.Tan(fieldOfView * Mathf.Deg2Rad / 2); return new Vector2(h * aspect, h); }

        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            Transform t = transform;
            Vector3 d = position - t.position;
            float x = Vector3.Dot(d, t.right), y = Vector3.Dot(d, t.up), z = Vector3.Dot(d, t.forward);
            float k = orthographic ? 1 : z;
            Vector2 h = Half();
            Rect p = pixelRect;
            return new Vector3(p.x + (0.5f + 0.5f * x / (k * h.x)) * p.width, p.y + (0.5f + 0.5f * y / (k * h.y)) * p.height, z);
        }

        public Ray ScreenPointToRay(Vector3 position)
        {
            Transform t = transform;
            Rect p = pixelRect;
            Vector2 h = Half();
            float nx = ((position.x - p.x) / p.width - 0.5f) * 2 * h.x, ny = ((position.y - p.y) / p.height - 0.5f) * 2 * h.y;
            Vector3 side = t.right * nx + t.up * ny;
            // The ray starts at the camera position here, unlike Unity, where it starts on the
            // near clip plane.
            return orthographic ? new Ray(t.position + side, t.forward) : new Ray(t.position, (t.forward + side).normalized);
        }

        public void CopyFrom(Camera other)
        {
            orthographic = other.orthographic; orthographicSize = other.orthographicSize; fieldOfView = other.fieldOfView;
            nearClipPlane = other.nearClipPlane; farClipPlane = other.farClipPlane; depth = other.depth;
            rect = other.rect; backgroundColor = other.backgroundColor; m_Aspect = other.m_Aspect;
            transform.position = other.transform.position; transform.rotation = other.transform.rotation;
        }
    }
}
