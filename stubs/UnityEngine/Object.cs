// Stand-in for Unity's object model: Object (Unity's == null for destroyed objects, Destroy at the end of the
// frame, DontDestroyOnLoad, Instantiate as a deep copy), GameObject, Component, Behaviour, Transform, and the
// placeholder objects that stand for prefabs and art that are not here (see GameObject.Placeholder).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public enum SendMessageOptions { RequireReceiver = 0, DontRequireReceiver = 1 }

    [AttributeUsage(AttributeTargets.Field)] public sealed class SerializeField : Attribute { }

    public class Object
    {
        static int nextId;
        int id = System.Threading.Interlocked.Increment(ref nextId);
        string m_Name = "";
        internal bool destroyed;

        public string name { get { return GetName(); } set { SetName(value); } }
        internal virtual string GetName() { return m_Name; }
        internal virtual void SetName(string value) { m_Name = value; }
        internal Object CloneAsset()
        {
            Object o = (Object)MemberwiseClone();
            o.id = System.Threading.Interlocked.Increment(ref nextId);
            o.m_Name = m_Name + "(Clone)";
            return o;
        }

        static bool IsNull(Object o) { return (object)o == null || o.destroyed; }
        public static bool operator ==(Object x, Object y) { bool xn = IsNull(x), yn = IsNull(y); return xn || yn ? xn && yn : ReferenceEquals(x, y); }
        public static bool operator !=(Object x, Object y) { return !(x == y); }
        public static implicit operator bool(Object o) { return !IsNull(o); }
        public override bool Equals(object o) { return o == null ? destroyed : o is Object && this == (Object)o; }
        public override int GetHashCode() { return id; }
        public override string ToString() { return name + " (" + GetType().FullName + ")"; }

        public static void Destroy(Object obj) { Destroy(obj, 0f); }
        public static void Destroy(Object obj, float t) { if (obj) EngineLoop.QueueDestroy(obj, t); }
        public static void DestroyImmediate(Object obj) { if (obj) EngineLoop.DestroyNow(obj); }
        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target as GameObject ?? (target is Component ? ((Component)target).gameObject : null);
            if (go != null) go.transform.root.gameObject.keep = true;
        }

        public static Object Instantiate(Object original) { return Cloner.Clone(original, null, null); }
        public static Object Instantiate(Object original, Vector3 position, Quaternion rotation) { return Cloner.Clone(original, position, rotation); }
        public static T Instantiate<T>(T original) where T : Object { return (T)Cloner.Clone(original, null, null); }
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object { return (T)Cloner.Clone(original, position, rotation); }
    }

    public class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal bool m_Active = true, keep, placeholder, asset, clone;
        internal int depth;
        Transform m_Transform;

        public GameObject() : this("New Game Object") { }
        public GameObject(string name) : this(name, false) { }
        internal GameObject(string name, bool asAsset)
        {
            this.name = name; asset = asAsset;
            m_Transform = new Transform(); m_Transform.go = this; components.Add(m_Transform);
            EngineLoop.Register(this);
        }

        /// <summary>Stand-in only: a blank placeholder prefab (not in the scene). It yields what the code asks of it:
        /// GetComponent&lt;T&gt;() adds T; a component so added (or added while a scene is built) gets a placeholder child for each serialized
        /// UnityEngine.Object field left null; Transform.Find/FindChild/GetChild make the child asked for.
        /// Instantiate copies it (and the placeholder mark) into the scene.</summary>
        public static GameObject Placeholder(string name) { GameObject g = new GameObject(name, true); g.placeholder = true; return g; }
        /// <summary>Stand-in only: true for a placeholder object or a copy of one.</summary>
        public bool isPlaceholder { get { return placeholder; } }

        public Transform transform { get { return m_Transform; } }
        public GameObject gameObject { get { return this; } }
        /// <summary>
        /// Any string is taken as a tag in this stub. Unity throws a UnityException when a tag that
        /// is not defined in its tag list is set.
        /// </summary>
        public string tag { get; set; } = "Untagged";
        /// <summary>
        /// Any number is kept as the layer here. Unity logs an error for a layer outside 0 to 31.
        /// </summary>
        public int layer { get; set; }

        public bool activeSelf { get { return m_Active; } }
        public bool activeInHierarchy { get { return m_Active && (m_Transform.parent == null || m_Transform.parent.go.activeInHierarchy); } }
        internal bool inScene { get { return !destroyed && !m_Transform.root.go.asset; } }
        internal bool live { get { return inScene && activeInHierarchy; } }
        public bool active { get { return activeInHierarchy; } set { SetActive(value); } }
        public void SetActive(bool value)
        {
            if (m_Active == value || destroyed) return;
            m_Active = value;
            EngineLoop.Sync(this);
        }

        // Components
        public T AddComponent<T>() where T : Component { return (T)AddComponent(typeof(T)); }
        // On a placeholder, a component that GetComponent or a scene's build adds is filled as a prefab's would be; one that
        // the game's code adds at run time keeps its defaults, as in Unity.
        public Component AddComponent(Type type) { return AddComponent(type, EngineLoop.defer > 0); }
        internal Component AddComponent(Type type, bool fill)
        {
            if (type == typeof(Transform) || type.IsAbstract || !typeof(Component).IsAssignableFrom(type)) { Debug.LogError("AddComponent: cannot add " + type); return null; }
            Component c = AddRaw(type);
            if (placeholder && fill) Placeholders.Fill(c);
            EngineLoop.Sync(c as MonoBehaviour);
            return c;
        }
        internal Component AddRaw(Type type)
        {
            Component c = (Component)Activator.CreateInstance(type, true);
            c.go = this; components.Add(c);
            if (c is MonoBehaviour) EngineLoop.Register((MonoBehaviour)c);
            return c;
        }
        public T GetComponent<T>() { return (T)(object)GetComponent(typeof(T)); }
        /// <summary>
        /// A type that is neither a Component nor an interface matches nothing here and gives null
        /// on an object that is not a placeholder. Unity throws an ArgumentException for such a
        /// type.
        /// </summary>
        public Component GetComponent(Type type)
        {
            foreach (Component c in components) if (!c.destroyed && type.IsInstanceOfType(c)) return c;
            return placeholder && !destroyed && Placeholders.CanAdd(type) ? AddComponent(type, true) : null;
        }
        public T[] GetComponents<T>() { return components.Where(c => !c.destroyed && c is T).Cast<T>().ToArray(); }
        public T GetComponentInChildren<T>() { return (T)(object)GetComponentInChildren(typeof(T)); }
        public Component GetComponentInChildren(Type type)
        {
            Component found = Subtree(false).SelectMany(g => g.components).FirstOrDefault(c => !c.destroyed && type.IsInstanceOfType(c));
            return found == null && placeholder ? GetComponent(type) : found;
        }
        public T[] GetComponentsInChildren<T>() { return GetComponentsInChildren<T>(false); }
        public T[] GetComponentsInChildren<T>(bool includeInactive) { return Subtree(includeInactive).SelectMany(g => g.components).Where(c => !c.destroyed && c is T).Cast<T>().ToArray(); }
        public T GetComponentInParent<T>() { return (T)(object)GetComponentInParent(typeof(T)); }
        public Component GetComponentInParent(Type type)
        {
            for (Transform t = m_Transform; t != null; t = t.parent)
                if (t.go.activeInHierarchy)
                    foreach (Component c in t.go.components) if (!c.destroyed && type.IsInstanceOfType(c)) return c;
            return placeholder ? GetComponent(type) : null;
        }
        internal IEnumerable<GameObject> Subtree(bool includeInactive)
        {
            if (destroyed || (!includeInactive && !activeInHierarchy)) yield break;
            yield return this;
            foreach (Transform c in m_Transform.children.ToArray())
                foreach (GameObject g in c.go.Subtree(includeInactive)) yield return g;
        }

        // Shortcuts of Unity 4
        public Animation animation { get { return GetComponent<Animation>(); } }
        public Renderer renderer { get { return GetComponent<Renderer>(); } }
        public Collider collider { get { return GetComponent<Collider>(); } }
        public AudioSource audio { get { return GetComponent<AudioSource>(); } }
        public Camera camera { get { return GetComponent<Camera>(); } }

        // Messages
        public void SendMessage(string methodName) { SendMessage(methodName, null, SendMessageOptions.RequireReceiver); }
        public void SendMessage(string methodName, object value) { SendMessage(methodName, value, SendMessageOptions.RequireReceiver); }
        public void SendMessage(string methodName, SendMessageOptions options) { SendMessage(methodName, null, options); }
        public void SendMessage(string methodName, object value, SendMessageOptions options)
        {
            if (!Messages.Send(this, methodName, value) && options == SendMessageOptions.RequireReceiver)
                Debug.LogError("SendMessage " + methodName + " has no receiver!");
        }
        public void BroadcastMessage(string methodName, object parameter = null, SendMessageOptions options = SendMessageOptions.RequireReceiver)
        {
            bool any = false;
            foreach (GameObject g in Subtree(false).ToList()) any |= Messages.Send(g, methodName, parameter);
            if (!any && options == SendMessageOptions.RequireReceiver) Debug.LogError("BroadcastMessage " + methodName + " has no receiver!");
        }

        // Finding
        public static GameObject Find(string name)
        {
            if (name.Contains("/"))
            {
                string path = name.TrimStart('/');
                int i = path.IndexOf('/');
                string first = i < 0 ? path : path.Substring(0, i);
                foreach (GameObject r in EngineLoop.Roots())
                    if (r.name == first && r.activeInHierarchy)
                    {
                        if (i < 0) return r;
                        Transform t = r.transform.Find(path.Substring(i + 1));
                        if (t != null && t.gameObject.activeInHierarchy) return t.gameObject;
                    }
                if (name.StartsWith("/")) return null;
                foreach (GameObject g in EngineLoop.Objects())
                    if (g.activeInHierarchy && g.name == first && i >= 0)
                    {
                        Transform t = g.transform.Find(path.Substring(i + 1));
                        if (t != null && t.gameObject.activeInHierarchy) return t.gameObject;
                    }
                return null;
            }
            return EngineLoop.Objects().FirstOrDefault(g => g.activeInHierarchy && g.name == name);
        }
        public static GameObject FindWithTag(string tag) { return FindGameObjectWithTag(tag); }
        /// <summary>
        /// A tag that is not defined just matches no object here, giving null from this method and
        /// an empty array from FindGameObjectsWithTag. Unity throws a UnityException for such a tag
        /// in both.
        /// </summary>
        public static GameObject FindGameObjectWithTag(string tag) { return EngineLoop.Objects().FirstOrDefault(g => g.activeInHierarchy && g.tag == tag); }
        public static GameObject[] FindGameObjectsWithTag(string tag) { return EngineLoop.Objects().Where(g => g.activeInHierarchy && g.tag == tag).ToArray(); }
    }

    public class Component : Object
    {
        internal GameObject go;
        internal override string GetName() { return (object)go != null ? go.name : base.GetName(); }
        internal override void SetName(string value) { if ((object)go != null) go.name = value; else base.SetName(value); }

        public GameObject gameObject { get { return go; } }
        public Transform transform { get { return (object)go != null ? go.transform : null; } }
        public string tag { get { return go.tag; } set { go.tag = value; } }
        public bool active { get { return go.active; } set { go.active = value; } }

        public T GetComponent<T>() { return go.GetComponent<T>(); }
        public Component GetComponent(Type type) { return go.GetComponent(type); }
        public T[] GetComponents<T>() { return go.GetComponents<T>(); }
        public T GetComponentInChildren<T>() { return go.GetComponentInChildren<T>(); }
        public T[] GetComponentsInChildren<T>() { return go.GetComponentsInChildren<T>(); }
        public T[] GetComponentsInChildren<T>(bool includeInactive) { return go.GetComponentsInChildren<T>(includeInactive); }
        public T GetComponentInParent<T>() { return go.GetComponentInParent<T>(); }

        public Animation animation { get { return go.animation; } }
        public Renderer renderer { get { return go.renderer; } }
        public Collider collider { get { return go.collider; } }
        public AudioSource audio { get { return go.audio; } }
        public Camera camera { get { return go.camera; } }

        public void SendMessage(string methodName) { go.SendMessage(methodName); }
        public void SendMessage(string methodName, object value) { go.SendMessage(methodName, value); }
        public void SendMessage(string methodName, SendMessageOptions options) { go.SendMessage(methodName, options); }
        public void SendMessage(string methodName, object value, SendMessageOptions options) { go.SendMessage(methodName, value, options); }
    }

    public class Behaviour : Component
    {
        [SerializeField] internal bool m_Enabled = true;
        public bool enabled
        {
            get { return m_Enabled; }
            set { if (m_Enabled == value) return; m_Enabled = value; if ((object)go != null) EngineLoop.Sync(this as MonoBehaviour); }
        }
    }

    public class Transform : Component, IEnumerable
    {
        internal readonly List<Transform> children = new List<Transform>();
        Transform m_Parent;
        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;

        internal Transform() { }
        public Transform parent
        {
            get { return m_Parent; }
            set
            {
                if (ReferenceEquals(value, m_Parent)) return;
                Vector3 p = position; Quaternion r = rotation; Vector3 s = lossyScale;
                if (m_Parent != null) m_Parent.children.RemoveRef(this);
                m_Parent = value;
                if (value != null) value.children.Add(this);
                rotation = r; position = p;
                Vector3 ps = value != null ? value.lossyScale : Vector3.one;
                localScale = new Vector3(ps.x != 0f ? s.x / ps.x : s.x, ps.y != 0f ? s.y / ps.y : s.y, ps.z != 0f ? s.z / ps.z : s.z);
                EngineLoop.Sync(go);
            }
        }
        public Transform root { get { Transform t = this; while (t.m_Parent != null) t = t.m_Parent; return t; } }
        public int childCount { get { return children.Count; } }
        public Transform GetChild(int index)
        {
            if (go.placeholder) while (children.Count <= index) Placeholders.Child(go, "Child" + children.Count);
            if (index < 0 || index >= children.Count) throw new UnityException("Transform child out of bounds");
            return children[index];
        }
        public Transform Find(string name)
        {
            Transform t = this;
            foreach (string part in name.Split('/'))
            {
                Transform next = t.children.FirstOrDefault(c => c.name == part && !c.destroyed);
                if (next == null && t.go.placeholder) next = Placeholders.Child(t.go, part);
                if (next == null) return null;
                t = next;
            }
            return t;
        }
        public Transform FindChild(string name) { return Find(name); }
        public void DetachChildren() { foreach (Transform c in children.ToArray()) c.parent = null; }
        /// <summary>
        /// This walks a copy of the child list, so a foreach does not see children added, moved or
        /// removed during it. Unity's enumerator reads the live children by index at each step, so
        /// such changes there can shift or skip children.
        /// </summary>
        public IEnumerator GetEnumerator() { return children.ToList().GetEnumerator(); }

        // World space from the parent chain (rotation and scale, no shear).
        public Vector3 lossyScale { get { return m_Parent == null ? localScale : Vector3.Scale(m_Parent.lossyScale, localScale); } }
        public Vector3 TransformPoint(Vector3 p)
        {
            Vector3 q = localPosition + localRotation * Vector3.Scale(localScale, p);
            return m_Parent == null ? q : m_Parent.TransformPoint(q);
        }
        public Vector3 InverseTransformPoint(Vector3 p)
        {
            Vector3 q = Quaternion.Inverse(localRotation) * ((m_Parent == null ? p : m_Parent.InverseTransformPoint(p)) - localPosition);
            Vector3 s = localScale;
            return new Vector3(s.x != 0f ? q.x / s.x : q.x, s.y != 0f ? q.y / s.y : q.y, s.z != 0f ? q.z / s.z : q.z);
        }
        public Vector3 position
        {
            get { return m_Parent == null ? localPosition : m_Parent.TransformPoint(localPosition); }
            set { localPosition = m_Parent == null ? value : m_Parent.InverseTransformPoint(value); }
        }
        public Quaternion rotation
        {
            get { return m_Parent == null ? localRotation : m_Parent.rotation * localRotation; }
            set { localRotation = m_Parent == null ? value : Quaternion.Inverse(m_Parent.rotation) * value; }
        }
        public Vector3 eulerAngles { get { return rotation.eulerAngles; } set { rotation = Quaternion.Euler(value); } }
        public Vector3 localEulerAngles { get { return localRotation.eulerAngles; } set { localRotation = Quaternion.Euler(value); } }
        public Vector3 forward { get { return rotation * Vector3.forward; } set { rotation = Quaternion.LookRotation(value); } }
        public Vector3 up { get { return rotation * Vector3.up; } }
        public Vector3 right { get { return rotation * Vector3.right; } }
        public void LookAt(Transform target) { LookAt(target.position); }
        public void LookAt(Vector3 worldPosition) { Vector3 d = worldPosition - position; if (d != Vector3.zero) rotation = Quaternion.LookRotation(d); }
        public void Rotate(Vector3 eulerAngles) { localRotation = localRotation * Quaternion.Euler(eulerAngles); }
        public void Rotate(float x, float y, float z) { Rotate(new Vector3(x, y, z)); }
    }

    static class Lists
    {
        // By reference: Unity's Equals takes any two destroyed objects for equal.
        internal static void RemoveRef<T>(this List<T> list, T item) where T : class { int i = list.FindIndex(x => ReferenceEquals(x, item)); if (i >= 0) list.RemoveAt(i); }
    }

    public class UnityException : Exception { public UnityException(string message) : base(message) { } }

    // SendMessage/BroadcastMessage: by reflection, to every MonoBehaviour of an active object.
    static class Messages
    {
        internal static bool Send(GameObject g, string methodName, object value)
        {
            if (g == null || !g.activeInHierarchy) return false;
            bool any = false;
            foreach (Component c in g.components.ToArray())
            {
                MonoBehaviour b = c as MonoBehaviour;
                if (b == null || b.destroyed) continue;
                MethodInfo m = Reflect.Find(b.GetType(), methodName, value);
                if (m == null) continue;
                any = true;
                object[] args = m.GetParameters().Length == 0 ? null : new[] { value };
                object r = EngineLoop.Call(b, m, args);
                if (r is IEnumerator) b.StartCoroutine((IEnumerator)r);
            }
            return any;
        }
    }

    static class Reflect
    {
        const BindingFlags Inst = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
        static readonly Dictionary<(Type, string), MethodInfo[]> cache = new Dictionary<(Type, string), MethodInfo[]>();
        // Methods of that name on the type and its bases (private ones too), most derived first.
        internal static MethodInfo[] All(Type t, string name)
        {
            lock (cache)
            {
                MethodInfo[] r;
                if (!cache.TryGetValue((t, name), out r))
                {
                    List<MethodInfo> l = new List<MethodInfo>();
                    for (Type b = t; b != null && b != typeof(MonoBehaviour); b = b.BaseType)
                        l.AddRange(b.GetMethods(Inst).Where(m => m.Name == name && !m.IsGenericMethodDefinition && m.GetParameters().Length <= 1));
                    cache[(t, name)] = r = l.ToArray();
                }
                return r;
            }
        }
        internal static MethodInfo Find(Type t, string name, object value)
        {
            MethodInfo[] all = All(t, name);
            foreach (MethodInfo m in all)
            {
                ParameterInfo[] p = m.GetParameters();
                if (p.Length == 1 && (value == null ? !p[0].ParameterType.IsValueType || Nullable.GetUnderlyingType(p[0].ParameterType) != null : p[0].ParameterType.IsInstanceOfType(value))) return m;
            }
            return all.FirstOrDefault(m => m.GetParameters().Length == 0);
        }
        internal static MethodInfo NoArgs(Type t, string name) { return All(t, name).FirstOrDefault(m => m.GetParameters().Length == 0); }
        internal static IEnumerable<FieldInfo> Fields(Type t)
        {
            for (Type b = t; b != null && b != typeof(MonoBehaviour) && b != typeof(Behaviour) && b != typeof(Component) && b != typeof(Object); b = b.BaseType)
                foreach (FieldInfo f in b.GetFields(Inst)) if (!f.IsStatic) yield return f;
        }
        internal static bool Serialized(FieldInfo f)
        {
            if (f.IsInitOnly || f.IsLiteral || f.IsDefined(typeof(NonSerializedAttribute))) return false;
            // Backing fields of auto-properties count as serialized here even without [field:
            // SerializeField]. Unity serializes none of them unless the attribute is given.
            return f.IsPublic || f.IsDefined(typeof(SerializeField)) || (f.Name.StartsWith("<") && f.Name.EndsWith(">k__BackingField"));
        }
    }
}
