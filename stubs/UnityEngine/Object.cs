// Stand-in for the Unity engine (not a rebuild): Object, GameObject, Component, Behaviour, MonoBehaviour, Transform, coroutine types
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public class Object
    {
        internal bool m_Destroyed;
        string m_Name = "";
        public virtual string name { get { return m_Name; } set { m_Name = value; } }
        public HideFlags hideFlags;

        /// <summary>
        /// Destruction takes effect at once, and Destroy itself sends no OnDisable or OnDestroy.
        /// Unity defers destruction until after the current update loop and then sends both.
        /// </summary>
        public static void Destroy(Object obj) { if (obj != null) obj.OnDestroyed(); }
        internal virtual void OnDestroyed() { m_Destroyed = true; }
        public static Object Instantiate(Object original) { return original.Clone(); }
        public static Object Instantiate(Object original, Vector3 position, Quaternion rotation)
        {
            Object o = original.Clone();
            GameObject go = o as GameObject;
            if (go != null) { go.transform.position = position; go.transform.rotation = rotation; }
            return o;
        }
        internal virtual Object Clone() { Object o = (Object)MemberwiseClone(); o.name = name + "(Clone)"; return o; }
        public static Object FindObjectOfType(Type type)
        {
            foreach (GameObject go in GameObject.s_Live.ToArray())
            {
                if (!go.ActiveInHierarchy) continue;
                if (type.IsInstanceOfType(go)) return go;
                Component c = go.GetComponent(type);
                if (c != null) return c;
            }
            return null;
        }

        static bool IsNull(Object o) { return (object)o == null || o.m_Destroyed; }
        public static bool operator ==(Object a, Object b) { return IsNull(a) || IsNull(b) ? IsNull(a) && IsNull(b) : ReferenceEquals(a, b); }
        public static bool operator !=(Object a, Object b) { return !(a == b); }
        public static implicit operator bool(Object o) { return !IsNull(o); }
        public override bool Equals(object o) { return o is Object ? this == (Object)o : o == null && IsNull(this); }
        public override int GetHashCode() { return base.GetHashCode(); }
    }

    public sealed class GameObject : Object
    {
        internal static List<GameObject> s_Live = new List<GameObject>();
        internal List<Component> m_Components = new List<Component>();
        internal bool m_Prefab, m_Active = true;
        public int layer;
        public string tag = "Untagged";
        public Transform transform { get; private set; }

        public GameObject(string name) : this(name, false) { }
        internal GameObject(string name, bool prefab)
        {
            this.name = name;
            m_Prefab = prefab;
            m_Active = !prefab;
            if (!prefab) s_Live.Add(this);
            transform = (Transform)Add(new Transform());
        }

        /// <summary>
        /// The call sends no OnEnable or OnDisable here, which Unity sends to the object's
        /// behaviours at once.
        /// </summary>
        public void SetActive(bool value) { m_Active = value; }
        internal bool ActiveInHierarchy { get { return m_Active && !m_Destroyed && (transform.parent == null || transform.parent.gameObject.ActiveInHierarchy); } }

        public Camera camera { get { return GetComponent<Camera>(); } }
        public GUIText guiText { get { return GetComponent<GUIText>(); } }
        public GUITexture guiTexture { get { return GetComponent<GUITexture>(); } }
        public AudioSource audio { get { return GetComponent<AudioSource>(); } }

        public T AddComponent<T>() where T : Component { return (T)AddComponent(typeof(T)); }
        public Component AddComponent(string className) { Type t = FindType(className); return t == null ? null : AddComponent(t); }
        internal Component AddComponent(Type type) { return Add((Component)Activator.CreateInstance(type, true)); }
        internal Component Add(Component c)
        {
            c.m_GameObject = this;
            m_Components.Add(c);
            MonoBehaviour mb = c as MonoBehaviour;
            if (mb != null && !m_Prefab)
            {
                PlayerLoop.s_Behaviours.Add(mb);
                if (ActiveInHierarchy) { PlayerLoop.Send(mb, "Awake"); PlayerLoop.Send(mb, "OnEnable"); }
            }
            return c;
        }
        static Dictionary<string, Type> s_Types = new Dictionary<string, Type>();
        static Type FindType(string className)
        {
            Type t;
            if (!s_Types.TryGetValue(className, out t))
                s_Types[className] = t = AppDomain.CurrentDomain.GetAssemblies().SelectMany(a => { try { return a.GetTypes(); } catch { return new Type[0]; } })
                    .FirstOrDefault(x => (x.Name == className || x.FullName == className) && typeof(Component).IsAssignableFrom(x));
            return t;
        }

        public T GetComponent<T>() where T : Component { return GetComponent(typeof(T)) as T; }
        public Component GetComponent(string type) { return m_Components.FirstOrDefault(c => !c.m_Destroyed && c.GetType().Name == type); }
        internal Component GetComponent(Type type) { return m_Components.FirstOrDefault(c => !c.m_Destroyed && type.IsInstanceOfType(c)); }

        public static GameObject Find(string name) { return s_Live.FirstOrDefault(g => g.name == name && g.ActiveInHierarchy); }

        internal override void OnDestroyed()
        {
            base.OnDestroyed();
            s_Live.RemoveAll(g => ReferenceEquals(g, this));
            foreach (Component c in m_Components) c.m_Destroyed = true;
            foreach (GameObject child in s_Live.Where(g => ReferenceEquals(g.transform.m_Parent, transform)).ToArray()) child.OnDestroyed();
        }

        internal override Object Clone()
        {
            // Only this object and its components are copied, and any children stay with the
            // original, unlike Unity, whose Instantiate copies the whole hierarchy.
            GameObject go = new GameObject(name + "(Clone)");
            go.m_Active = m_Prefab || m_Active;
            go.layer = layer;
            go.tag = tag;
            go.transform.position = transform.position;
            go.transform.rotation = transform.rotation;
            go.transform.localScale = transform.localScale;
            foreach (Component c in m_Components)
                if (!(c is Transform) && !c.m_Destroyed) go.Add(c.CloneComponent());
            return go;
        }
    }

    public class Component : Object
    {
        internal GameObject m_GameObject;
        public GameObject gameObject { get { return m_GameObject; } }
        public Transform transform { get { return m_GameObject.transform; } }
        public override string name { get { return m_GameObject.name; } set { m_GameObject.name = value; } }
        public T GetComponent<T>() where T : Component { return m_GameObject.GetComponent<T>(); }
        internal virtual Component CloneComponent() { return (Component)MemberwiseClone(); }
        internal override Object Clone() { return ((GameObject)m_GameObject.Clone()).GetComponent(GetType()); }
        internal override void OnDestroyed() { base.OnDestroyed(); m_GameObject.m_Components.RemoveAll(c => ReferenceEquals(c, this)); }
    }

    public class Behaviour : Component
    {
        public bool enabled = true;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool m_Started;
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            Coroutine c = new Coroutine(this, routine);
            if (c.Step()) PlayerLoop.s_Coroutines.Add(c);
            return c;
        }
        internal override Component CloneComponent() { MonoBehaviour m = (MonoBehaviour)base.CloneComponent(); m.m_Started = false; return m; }
    }

    public class Transform : Component
    {
        /// <summary>
        /// A world position that does not move when the parent moves, unlike Unity, where children
        /// follow their parent.
        /// </summary>
        public Vector3 position;
        public Quaternion rotation = Quaternion.identity;
        public Vector3 localScale = Vector3.one;
        internal Transform m_Parent;
        public Transform parent { get { return m_Parent == null ? null : m_Parent; } set { m_Parent = value; } }
        public Quaternion localRotation
        {
            get { return parent == null ? rotation : Quaternion.Inverse(parent.rotation) * rotation; }
            set { rotation = parent == null ? value : parent.rotation * value; }
        }
        public Vector3 forward { get { return rotation * Vector3.forward; } }
        public Vector3 right { get { return rotation * Vector3.right; } }
        public Vector3 up { get { return rotation * Vector3.up; } }
        public Vector3 TransformDirection(Vector3 direction) { return rotation * direction; }
        public void RotateAround(Vector3 point, Vector3 axis, float angle)
        {
            Quaternion q = Quaternion.AngleAxis(angle, axis);
            position = point + q * (position - point);
            rotation = q * rotation;
        }
    }

    public sealed class Coroutine
    {
        readonly Stack<IEnumerator> m_Stack = new Stack<IEnumerator>();
        internal readonly MonoBehaviour m_Owner;
        internal object m_Wait;
        internal int m_Frame;
        internal bool m_Done;
        internal Coroutine(MonoBehaviour owner, IEnumerator routine) { m_Owner = owner; m_Stack.Push(routine); }

        // Runs to the next yield; false once finished.
        internal bool Step()
        {
            while (m_Stack.Count > 0)
            {
                IEnumerator e = m_Stack.Peek();
                if (!e.MoveNext()) { m_Stack.Pop(); continue; }
                if (e.Current is IEnumerator) { m_Stack.Push((IEnumerator)e.Current); continue; }
                m_Wait = e.Current;
                m_Frame = PlayerLoop.FrameCount;
                return true;
            }
            m_Done = true;
            return false;
        }

        internal bool Ready(bool endOfFrame)
        {
            if (endOfFrame) return m_Wait is WaitForEndOfFrame;
            if (m_Wait is WWW) return ((WWW)m_Wait).isDone;
            if (m_Wait is Coroutine) return ((Coroutine)m_Wait).m_Done;
            return !(m_Wait is WaitForEndOfFrame) && m_Frame < PlayerLoop.FrameCount;
        }
    }

    public sealed class WaitForEndOfFrame { }

    public class AsyncOperation
    {
        /// <summary>
        /// Always true here, unlike Unity, where it stays false until the operation finishes.
        /// </summary>
        public bool isDone { get { return true; } }
    }
}
