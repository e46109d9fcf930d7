// Stand-in for Unity's UnityEngine.CoreModule (and small UnityEngine leftovers), written from the plug-in's calls; not Unity's code.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.Json;
using UnityEngine.StandIn;

namespace UnityEngine {
    [Flags]
    public enum HideFlags { None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8, DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61 }
    public enum Space { World = 0, Self = 1 }
    public enum SendMessageOptions { RequireReceiver = 0, DontRequireReceiver = 1 }
    public enum FindObjectsSortMode { None = 0, InstanceID = 1 }
    public enum FindObjectsInactive { Exclude = 0, Include = 1 }
    public enum CursorLockMode { None = 0, Locked = 1, Confined = 2 }
    public enum LogType { Error = 0, Assert = 1, Warning = 2, Log = 3, Exception = 4 }
    public enum RuntimePlatform { OSXEditor = 0, OSXPlayer = 1, WindowsPlayer = 2, WindowsEditor = 7, LinuxPlayer = 13, LinuxEditor = 16 }
    public enum WrapMode { Once = 1, Loop = 2, PingPong = 4, Default = 0, ClampForever = 8, Clamp = 1 }
    public enum GradientMode { Blend = 0, Fixed = 1, PerceptualBlend = 2 }

    public partial class UnityException : Exception {
        public UnityException() { }
        public UnityException(string message) : base(message) { }
    }
    public partial class MissingReferenceException : Exception {
        public MissingReferenceException() { }
        public MissingReferenceException(string message) : base(message) { }
    }
    public partial class MissingComponentException : Exception {
        public MissingComponentException() { }
        public MissingComponentException(string message) : base(message) { }
    }

    public partial class Object {
        static int nextId;
        int m_InstanceID;
        internal bool m_Destroyed;
        string m_Name = "";

        public Object() {
            m_InstanceID = System.Threading.Interlocked.Decrement(ref nextId);
            Engine.Register(this);
        }
        internal object MemberwiseCloneInternal() => MemberwiseClone();
        internal void ResetIdentity() { m_InstanceID = System.Threading.Interlocked.Decrement(ref nextId); Engine.Register(this); }
        public string name { get => GetName(); set => SetName(value); }
        internal virtual string GetName() => m_Name;
        internal virtual void SetName(string value) => m_Name = value ?? "";
        public HideFlags hideFlags { get; set; }
        public int GetInstanceID() => m_InstanceID;
        public override int GetHashCode() => m_InstanceID;
        public override bool Equals(object other) => other is Object o ? this == o : other == null && m_Destroyed;
        public override string ToString() => name + " (" + GetType().FullName + ")";

        // Unity's null rule: a destroyed object compares equal to null and is false as a bool.
        public static implicit operator bool(Object exists) => !ReferenceEquals(exists, null) && !exists.m_Destroyed;
        public static bool operator ==(Object x, Object y) {
            bool xNull = ReferenceEquals(x, null) || x.m_Destroyed, yNull = ReferenceEquals(y, null) || y.m_Destroyed;
            return xNull || yNull ? xNull && yNull : ReferenceEquals(x, y);
        }
        public static bool operator !=(Object x, Object y) => !(x == y);

        public static void Destroy(Object obj) => Destroy(obj, 0f);
        public static void Destroy(Object obj, float t) {
            if (ReferenceEquals(obj, null) || obj.m_Destroyed) return;
            // When called outside Engine.Frame, this destroys the object at once. Inside a frame,
            // destruction waits until after OnGUI and the end-of-frame coroutines. Unity always
            // defers Destroy until after the current Update loop.
            Engine.RequestDestroy(obj, t);
        }
        public static void DestroyImmediate(Object obj) => DestroyImmediate(obj, false);
        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets) {
            if (ReferenceEquals(obj, null) || obj.m_Destroyed) return;
            // allowDestroyingAssets is ignored here, so any object is destroyed. Unity refuses to
            // destroy an asset unless this flag is true.
            Engine.DestroyNow(obj);
        }
        public static void DestroyObject(Object obj) => Destroy(obj);
        public static void DontDestroyOnLoad(Object target) {
            GameObject go = target is Component c ? c.gameObject : target as GameObject;
            // Here a child object, or a component on a child, marks its whole root hierarchy as
            // kept. Unity only honours DontDestroyOnLoad for root objects and components on root
            // objects; for anything else it logs a warning and keeps nothing.
            if (go) Engine.dontDestroy.Add(go.transform.root.gameObject);
        }

        public static T Instantiate<T>(T original) where T : Object => (T)Engine.Clone(original, null, false, null, null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Engine.Clone(original, parent, false, null, null);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object => (T)Engine.Clone(original, parent, worldPositionStays, null, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => (T)Engine.Clone(original, null, true, position, rotation);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object => (T)Engine.Clone(original, parent, true, position, rotation);
        public static Object Instantiate(Object original) => Engine.Clone(original, null, false, null, null);
        public static Object Instantiate(Object original, Transform parent) => Engine.Clone(original, parent, false, null, null);
        public static Object Instantiate(Object original, Transform parent, bool instantiateInWorldSpace) => Engine.Clone(original, parent, instantiateInWorldSpace, null, null);
        public static Object Instantiate(Object original, Vector3 position, Quaternion rotation) => Engine.Clone(original, null, true, position, rotation);
        public static Object Instantiate(Object original, Vector3 position, Quaternion rotation, Transform parent) => Engine.Clone(original, parent, true, position, rotation);

        public static T FindObjectOfType<T>() where T : Object => Engine.Find(typeof(T), false).OfType<T>().FirstOrDefault();
        public static T FindObjectOfType<T>(bool includeInactive) where T : Object => Engine.Find(typeof(T), includeInactive).OfType<T>().FirstOrDefault();
        public static Object FindObjectOfType(Type type) => Engine.Find(type, false).FirstOrDefault();
        public static Object FindObjectOfType(Type type, bool includeInactive) => Engine.Find(type, includeInactive).FirstOrDefault();
        public static T[] FindObjectsOfType<T>() where T : Object => Engine.Find(typeof(T), false).OfType<T>().ToArray();
        public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object => Engine.Find(typeof(T), includeInactive).OfType<T>().ToArray();
        public static Object[] FindObjectsOfType(Type type) => Engine.Find(type, false).ToArray();
        public static Object[] FindObjectsOfType(Type type, bool includeInactive) => Engine.Find(type, includeInactive).ToArray();
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object => Sorted(Engine.Find(typeof(T), false).OfType<T>(), sortMode);
        public static T[] FindObjectsByType<T>(FindObjectsInactive findObjectsInactive, FindObjectsSortMode sortMode) where T : Object =>
            Sorted(Engine.Find(typeof(T), findObjectsInactive == FindObjectsInactive.Include).OfType<T>(), sortMode);
        public static Object[] FindObjectsByType(Type type, FindObjectsSortMode sortMode) => Sorted(Engine.Find(type, false), sortMode);
        public static T FindFirstObjectByType<T>() where T : Object => FindObjectOfType<T>();
        public static T FindFirstObjectByType<T>(FindObjectsInactive findObjectsInactive) where T : Object => FindObjectOfType<T>(findObjectsInactive == FindObjectsInactive.Include);
        public static T FindAnyObjectByType<T>() where T : Object => FindObjectOfType<T>();
        public static T FindAnyObjectByType<T>(FindObjectsInactive findObjectsInactive) where T : Object => FindObjectOfType<T>(findObjectsInactive == FindObjectsInactive.Include);
        static T[] Sorted<T>(IEnumerable<T> items, FindObjectsSortMode mode) where T : Object =>
            mode == FindObjectsSortMode.InstanceID ? items.OrderBy(o => o.GetInstanceID()).ToArray() : items.ToArray();
    }

    public partial class Component : Object {
        internal GameObject m_GameObject;
        public GameObject gameObject => m_GameObject;
        public Transform transform => m_GameObject?.transform;
        internal override string GetName() => m_GameObject != null ? m_GameObject.name : base.GetName();
        internal override void SetName(string value) { if (m_GameObject != null) m_GameObject.name = value; else base.SetName(value); }
        public string tag { get => gameObject.tag; set => gameObject.tag = value; }
        public bool CompareTag(string tag) => gameObject.CompareTag(tag);
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public Component GetComponent(Type type) => gameObject.GetComponent(type);
        public Component GetComponent(string type) => gameObject.GetComponent(type);
        public bool TryGetComponent<T>(out T component) => gameObject.TryGetComponent(out component);
        public bool TryGetComponent(Type type, out Component component) => gameObject.TryGetComponent(type, out component);
        public T[] GetComponents<T>() => gameObject.GetComponents<T>();
        public void GetComponents<T>(List<T> results) => gameObject.GetComponents(results);
        public Component[] GetComponents(Type type) => gameObject.GetComponents(type);
        public T GetComponentInChildren<T>() => gameObject.GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => gameObject.GetComponentInChildren<T>(includeInactive);
        public Component GetComponentInChildren(Type type, bool includeInactive = false) => gameObject.GetComponentInChildren(type, includeInactive);
        public T[] GetComponentsInChildren<T>() => gameObject.GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => gameObject.GetComponentsInChildren<T>(includeInactive);
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results) => gameObject.GetComponentsInChildren(includeInactive, results);
        public void GetComponentsInChildren<T>(List<T> results) => gameObject.GetComponentsInChildren(false, results);
        public Component[] GetComponentsInChildren(Type type, bool includeInactive = false) => gameObject.GetComponentsInChildren(type, includeInactive);
        public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool includeInactive) => gameObject.GetComponentInParent<T>(includeInactive);
        public Component GetComponentInParent(Type type, bool includeInactive = false) => gameObject.GetComponentInParent(type, includeInactive);
        public T[] GetComponentsInParent<T>() => gameObject.GetComponentsInParent<T>(false);
        public T[] GetComponentsInParent<T>(bool includeInactive) => gameObject.GetComponentsInParent<T>(includeInactive);
        public Component[] GetComponentsInParent(Type type, bool includeInactive = false) => gameObject.GetComponentsInParent(type, includeInactive);
        public void SendMessage(string methodName) => gameObject.SendMessage(methodName, null, SendMessageOptions.RequireReceiver);
        public void SendMessage(string methodName, object value) => gameObject.SendMessage(methodName, value, SendMessageOptions.RequireReceiver);
        public void SendMessage(string methodName, object value, SendMessageOptions options) => gameObject.SendMessage(methodName, value, options);
        public void SendMessage(string methodName, SendMessageOptions options) => gameObject.SendMessage(methodName, null, options);
        public void SendMessageUpwards(string methodName, object value = null, SendMessageOptions options = SendMessageOptions.RequireReceiver) => gameObject.SendMessageUpwards(methodName, value, options);
        public void BroadcastMessage(string methodName, object parameter = null, SendMessageOptions options = SendMessageOptions.RequireReceiver) => gameObject.BroadcastMessage(methodName, parameter, options);
    }

    public partial class Behaviour : Component {
        bool m_Enabled = true;
        public bool enabled {
            get => m_Enabled;
            set { if (m_Enabled == value) return; m_Enabled = value; Engine.EnabledChanged(this); }
        }
        internal bool m_EnabledRaw { get => m_Enabled; set => m_Enabled = value; }
        public bool isActiveAndEnabled => m_Enabled && !m_Destroyed && m_GameObject != null && m_GameObject.activeInHierarchy;
    }

    public partial class MonoBehaviour : Behaviour {
        internal bool m_Awoken, m_Started, m_OnEnableDone;
        public bool useGUILayout { get; set; } = true;
        public bool runInEditMode { get; set; }
        public Coroutine StartCoroutine(IEnumerator routine) => Engine.StartCoroutine(this, routine);
        public Coroutine StartCoroutine(string methodName) => StartCoroutine(methodName, null);
        public Coroutine StartCoroutine(string methodName, object value) {
            var m = Engine.FindMethod(GetType(), methodName, value == null ? 0 : 1);
            if (m == null) { Debug.LogError("Coroutine '" + methodName + "' couldn't be started!"); return null; }
            return StartCoroutine((IEnumerator)m.Invoke(this, value == null ? null : new[] { value }));
        }
        public void StopCoroutine(Coroutine routine) => Engine.StopCoroutine(this, routine);
        public void StopCoroutine(IEnumerator routine) => Engine.StopCoroutine(this, routine);
        /// <summary>
        /// This stops every coroutine of this behaviour whose iterator type name starts with "&lt;"
        /// + methodName + "&gt;", including ones started with an IEnumerator. Unity's string
        /// overload only stops coroutines that were started with the string form of StartCoroutine.
        /// </summary>
        public void StopCoroutine(string methodName) => Engine.StopCoroutine(this, methodName);
        public void StopAllCoroutines() => Engine.StopAllCoroutines(this);
        public void Invoke(string methodName, float time) => Engine.AddInvoke(this, methodName, time, -1f);
        public void InvokeRepeating(string methodName, float time, float repeatRate) => Engine.AddInvoke(this, methodName, time, repeatRate);
        public void CancelInvoke() => Engine.CancelInvoke(this, null);
        public void CancelInvoke(string methodName) => Engine.CancelInvoke(this, methodName);
        public bool IsInvoking() => Engine.IsInvoking(this, null);
        public bool IsInvoking(string methodName) => Engine.IsInvoking(this, methodName);
        public static void print(object message) => Debug.Log(message);
    }

    public partial class ScriptableObject : Object {
        public ScriptableObject() { }
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));
        public static ScriptableObject CreateInstance(Type type) {
            var so = (ScriptableObject)Activator.CreateInstance(type, true);
            Engine.CallMagic(so, "Awake");
            Engine.CallMagic(so, "OnEnable");
            return so;
        }
        public static ScriptableObject CreateInstance(string className) {
            var type = AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetType(className)).FirstOrDefault(t => t != null);
            return type == null ? null : CreateInstance(type);
        }
    }

    public partial class TextAsset : Object {
        readonly byte[] m_Bytes;
        public TextAsset() : this("") { }
        public TextAsset(string text) { m_Bytes = Encoding.UTF8.GetBytes(text ?? ""); }
        public TextAsset(byte[] bytes) { m_Bytes = bytes ?? Array.Empty<byte>(); }
        public string text => Encoding.UTF8.GetString(m_Bytes);
        public byte[] bytes => m_Bytes;
        public long dataSize => m_Bytes.Length;
        public override string ToString() => text;
    }

    public partial class GameObject : Object {
        internal readonly List<Component> m_Components = new List<Component>();
        internal Transform m_Transform;
        internal bool m_ActiveSelf = true;
        string m_Tag = "Untagged";

        public GameObject() : this("New Game Object") { }
        public GameObject(string name) : this(name, typeof(Transform), true) { }
        public GameObject(string name, params Type[] components) : this(name) {
            foreach (var type in components) if (type != null) AddComponent(type);
        }
        internal GameObject(string name, Type transformType, bool _) {
            this.name = name;
            m_Transform = (Transform)Activator.CreateInstance(transformType, true);
            m_Transform.m_GameObject = this;
            m_Components.Add(m_Transform);
        }

        public Transform transform => m_Transform;
        public GameObject gameObject => this;
        /// <summary>
        /// Any int is stored here. Unity only accepts layers 0 to 31 and logs an error for other
        /// values.
        /// </summary>
        public int layer { get; set; }
        /// <summary>
        /// Any string is accepted as a tag here, and null becomes "Untagged". Unity throws a
        /// UnityException when the tag is not defined in the project's tag list.
        /// </summary>
        public string tag { get => m_Tag; set => m_Tag = value ?? "Untagged"; }
        public bool CompareTag(string tag) => m_Tag == tag;
        public bool isStatic { get; set; }
        public ulong sceneCullingMask => ulong.MaxValue;
        public SceneManagement.Scene scene => m_Destroyed ? default : SceneManagement.SceneManager.SceneOf(this);
        public bool activeSelf => m_ActiveSelf;
        public bool active { get => activeInHierarchy; set => SetActive(value); }
        public bool activeInHierarchy {
            get {
                for (var t = m_Transform; t != null; t = t.m_Parent)
                    if (!t.m_GameObject.m_ActiveSelf) return false;
                return true;
            }
        }
        public void SetActive(bool value) {
            if (m_ActiveSelf == value || m_Destroyed) return;
            bool was = activeInHierarchy;
            m_ActiveSelf = value;
            bool now = activeInHierarchy;
            if (!was && now) Engine.Activate(this);
            else if (was && !now) Engine.Deactivate(this);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type componentType) => Engine.AddComponent(this, componentType);

        public T GetComponent<T>() { foreach (var c in m_Components) if (c is T t && !c.m_Destroyed) return t; return default; }
        public Component GetComponent(Type type) { foreach (var c in m_Components) if (type.IsInstanceOfType(c) && !c.m_Destroyed) return c; return null; }
        public Component GetComponent(string type) { foreach (var c in m_Components) if (!c.m_Destroyed && (c.GetType().Name == type || c.GetType().FullName == type)) return c; return null; }
        public bool TryGetComponent<T>(out T component) { component = GetComponent<T>(); return component != null; }
        public bool TryGetComponent(Type type, out Component component) { component = GetComponent(type); return component != null; }
        public T[] GetComponents<T>() => m_Components.Where(c => !c.m_Destroyed).OfType<T>().ToArray();
        public void GetComponents<T>(List<T> results) { results.Clear(); results.AddRange(GetComponents<T>()); }
        public Component[] GetComponents(Type type) => m_Components.Where(c => !c.m_Destroyed && type.IsInstanceOfType(c)).ToArray();
        public void GetComponents(Type type, List<Component> results) { results.Clear(); results.AddRange(GetComponents(type)); }

        // Depth-first over this object and its descendants; inactive objects are skipped unless asked for.
        internal IEnumerable<GameObject> SelfAndDescendants(bool includeInactive) {
            if (!includeInactive && !activeInHierarchy) yield break;
            var stack = new Stack<Transform>();
            stack.Push(m_Transform);
            while (stack.Count > 0) {
                var t = stack.Pop();
                if (t.m_Destroyed || (!includeInactive && !t.m_GameObject.m_ActiveSelf)) continue;
                yield return t.m_GameObject;
                for (int i = t.m_Children.Count - 1; i >= 0; i--) stack.Push(t.m_Children[i]);
            }
        }
        internal IEnumerable<GameObject> SelfAndAncestors(bool includeInactive) {
            for (var t = m_Transform; t != null; t = t.m_Parent)
                if (includeInactive || t.m_GameObject.activeInHierarchy) yield return t.m_GameObject;
        }
        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) {
            foreach (var go in SelfAndDescendants(includeInactive)) { var c = go.GetComponent<T>(); if (c != null) return c; }
            return default;
        }
        public Component GetComponentInChildren(Type type) => GetComponentInChildren(type, false);
        public Component GetComponentInChildren(Type type, bool includeInactive) {
            foreach (var go in SelfAndDescendants(includeInactive)) { var c = go.GetComponent(type); if (c != null) return c; }
            return null;
        }
        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => SelfAndDescendants(includeInactive).SelectMany(go => go.GetComponents<T>()).ToArray();
        public void GetComponentsInChildren<T>(List<T> results) => GetComponentsInChildren(false, results);
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results) { results.Clear(); results.AddRange(GetComponentsInChildren<T>(includeInactive)); }
        public Component[] GetComponentsInChildren(Type type, bool includeInactive = false) => SelfAndDescendants(includeInactive).SelectMany(go => go.GetComponents(type)).ToArray();
        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool includeInactive) {
            foreach (var go in SelfAndAncestors(includeInactive)) { var c = go.GetComponent<T>(); if (c != null) return c; }
            return default;
        }
        public Component GetComponentInParent(Type type) => GetComponentInParent(type, false);
        public Component GetComponentInParent(Type type, bool includeInactive) {
            foreach (var go in SelfAndAncestors(includeInactive)) { var c = go.GetComponent(type); if (c != null) return c; }
            return null;
        }
        public T[] GetComponentsInParent<T>() => GetComponentsInParent<T>(false);
        public T[] GetComponentsInParent<T>(bool includeInactive) => SelfAndAncestors(includeInactive).SelectMany(go => go.GetComponents<T>()).ToArray();
        public void GetComponentsInParent<T>(bool includeInactive, List<T> results) { results.Clear(); results.AddRange(GetComponentsInParent<T>(includeInactive)); }
        public Component[] GetComponentsInParent(Type type, bool includeInactive = false) => SelfAndAncestors(includeInactive).SelectMany(go => go.GetComponents(type)).ToArray();

        public void SendMessage(string methodName) => SendMessage(methodName, null, SendMessageOptions.RequireReceiver);
        public void SendMessage(string methodName, object value) => SendMessage(methodName, value, SendMessageOptions.RequireReceiver);
        public void SendMessage(string methodName, SendMessageOptions options) => SendMessage(methodName, null, options);
        public void SendMessage(string methodName, object value, SendMessageOptions options) {
            bool received = false;
            foreach (var mb in m_Components.OfType<MonoBehaviour>().ToArray())
                if (!mb.m_Destroyed && Engine.CallMessage(mb, methodName, value)) received = true;
            if (!received && options == SendMessageOptions.RequireReceiver)
                Debug.LogError("SendMessage " + methodName + " has no receiver!");
        }
        public void SendMessageUpwards(string methodName, object value = null, SendMessageOptions options = SendMessageOptions.RequireReceiver) {
            bool received = false;
            foreach (var go in SelfAndAncestors(false).ToArray())
                foreach (var mb in go.m_Components.OfType<MonoBehaviour>().ToArray())
                    if (!mb.m_Destroyed && Engine.CallMessage(mb, methodName, value)) received = true;
            if (!received && options == SendMessageOptions.RequireReceiver) Debug.LogError("SendMessage " + methodName + " has no receiver!");
        }
        public void BroadcastMessage(string methodName, object parameter = null, SendMessageOptions options = SendMessageOptions.RequireReceiver) {
            bool received = false;
            foreach (var go in SelfAndDescendants(false).ToArray())
                foreach (var mb in go.m_Components.OfType<MonoBehaviour>().ToArray())
                    if (!mb.m_Destroyed && Engine.CallMessage(mb, methodName, parameter)) received = true;
            if (!received && options == SendMessageOptions.RequireReceiver) Debug.LogError("BroadcastMessage " + methodName + " has no receiver!");
        }

        // Name, or a path "a/b/c" from a root object; only active objects are found.
        public static GameObject Find(string name) {
            // Here a path with a slash only matches when its first part names a root object. A
            // name with a leading "/" and no other slash is searched through the whole tree,
            // because the slash is trimmed. In Unity, a leading "/" limits the match to root
            // objects, and a path without one can start at any depth.
            if (string.IsNullOrEmpty(name)) return null;
            string path = name.TrimStart('/');
            int slash = path.IndexOf('/');
            foreach (var root in Engine.RootObjects()) {
                if (!root.m_ActiveSelf) continue;
                if (slash < 0) {
                    foreach (var go in root.SelfAndDescendants(false)) if (go.name == path) return go;
                } else if (root.name == path.Substring(0, slash)) {
                    var t = root.transform.Find(path.Substring(slash + 1));
                    if (t != null && t.gameObject.activeInHierarchy) return t.gameObject;
                }
            }
            return null;
        }
        public static GameObject FindWithTag(string tag) => FindGameObjectWithTag(tag);
        public static GameObject FindGameObjectWithTag(string tag) => FindGameObjectsWithTag(tag).FirstOrDefault();
        /// <summary>
        /// An undefined tag simply gives an empty array here. Unity throws a UnityException when
        /// the tag is not defined.
        /// </summary>
        public static GameObject[] FindGameObjectsWithTag(string tag) =>
            Engine.Find(typeof(GameObject), false).Cast<GameObject>().Where(g => g.m_Tag == tag).ToArray();
    }

    public partial class Transform : Component, IEnumerable {
        internal Vector3 m_LocalPosition;
        internal Quaternion m_LocalRotation = Quaternion.identity;
        internal Vector3 m_LocalScale = Vector3.one;
        internal Transform m_Parent;
        internal readonly List<Transform> m_Children = new List<Transform>();

        protected Transform() { }

        public bool hasChanged { get; set; } = true;
        public Vector3 localPosition { get => m_LocalPosition; set { m_LocalPosition = value; hasChanged = true; } }
        public Quaternion localRotation { get => m_LocalRotation; set { m_LocalRotation = Quaternion.Normalize(value); hasChanged = true; } }
        public Vector3 localScale { get => m_LocalScale; set { m_LocalScale = value; hasChanged = true; } }
        public Vector3 localEulerAngles { get => m_LocalRotation.eulerAngles; set => localRotation = Quaternion.Euler(value); }
        public Matrix4x4 localToWorldMatrix {
            get {
                var local = Matrix4x4.TRS(m_LocalPosition, m_LocalRotation, m_LocalScale);
                return m_Parent == null ? local : m_Parent.localToWorldMatrix * local;
            }
        }
        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;
        public Vector3 position {
            get => m_Parent == null ? m_LocalPosition : m_Parent.localToWorldMatrix.MultiplyPoint3x4(m_LocalPosition);
            set => localPosition = m_Parent == null ? value : m_Parent.InverseTransformPoint(value);
        }
        public Quaternion rotation {
            get => m_Parent == null ? m_LocalRotation : m_Parent.rotation * m_LocalRotation;
            set => localRotation = m_Parent == null ? value : Quaternion.Inverse(m_Parent.rotation) * value;
        }
        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
        // Product of the scales up the chain (exact without rotated non-uniform parents).
        public Vector3 lossyScale => m_Parent == null ? m_LocalScale : Vector3.Scale(m_Parent.lossyScale, m_LocalScale);
        public Vector3 forward { get => rotation * Vector3.forward; set => rotation = Quaternion.LookRotation(value); }
        public Vector3 right { get => rotation * Vector3.right; set => rotation = Quaternion.FromToRotation(Vector3.right, value); }
        public Vector3 up { get => rotation * Vector3.up; set => rotation = Quaternion.FromToRotation(Vector3.up, value); }

        public void SetPositionAndRotation(Vector3 position, Quaternion rotation) { this.position = position; this.rotation = rotation; }
        public void SetLocalPositionAndRotation(Vector3 localPosition, Quaternion localRotation) { this.localPosition = localPosition; this.localRotation = localRotation; }
        public void GetPositionAndRotation(out Vector3 position, out Quaternion rotation) { position = this.position; rotation = this.rotation; }
        public void GetLocalPositionAndRotation(out Vector3 localPosition, out Quaternion localRotation) { localPosition = m_LocalPosition; localRotation = m_LocalRotation; }

        public Vector3 TransformPoint(Vector3 position) => localToWorldMatrix.MultiplyPoint3x4(position);
        public Vector3 TransformPoint(float x, float y, float z) => TransformPoint(new Vector3(x, y, z));
        public Vector3 InverseTransformPoint(Vector3 position) => worldToLocalMatrix.MultiplyPoint3x4(position);
        public Vector3 InverseTransformPoint(float x, float y, float z) => InverseTransformPoint(new Vector3(x, y, z));
        public Vector3 TransformDirection(Vector3 direction) => rotation * direction;
        public Vector3 TransformDirection(float x, float y, float z) => TransformDirection(new Vector3(x, y, z));
        public Vector3 InverseTransformDirection(Vector3 direction) => Quaternion.Inverse(rotation) * direction;
        public Vector3 InverseTransformDirection(float x, float y, float z) => InverseTransformDirection(new Vector3(x, y, z));
        public Vector3 TransformVector(Vector3 vector) => localToWorldMatrix.MultiplyVector(vector);
        public Vector3 TransformVector(float x, float y, float z) => TransformVector(new Vector3(x, y, z));
        public Vector3 InverseTransformVector(Vector3 vector) => worldToLocalMatrix.MultiplyVector(vector);
        public Vector3 InverseTransformVector(float x, float y, float z) => InverseTransformVector(new Vector3(x, y, z));

        public void Translate(Vector3 translation) => Translate(translation, Space.Self);
        public void Translate(Vector3 translation, Space relativeTo) => position += relativeTo == Space.World ? translation : TransformDirection(translation);
        public void Translate(float x, float y, float z, Space relativeTo = Space.Self) => Translate(new Vector3(x, y, z), relativeTo);
        public void Translate(Vector3 translation, Transform relativeTo) => position += relativeTo ? relativeTo.TransformDirection(translation) : translation;
        public void Translate(float x, float y, float z, Transform relativeTo) => Translate(new Vector3(x, y, z), relativeTo);
        public void Rotate(Vector3 eulers, Space relativeTo = Space.Self) {
            var q = Quaternion.Euler(eulers);
            if (relativeTo == Space.Self) localRotation = m_LocalRotation * q;
            else rotation = q * rotation;
        }
        public void Rotate(float xAngle, float yAngle, float zAngle, Space relativeTo = Space.Self) => Rotate(new Vector3(xAngle, yAngle, zAngle), relativeTo);
        public void Rotate(Vector3 axis, float angle, Space relativeTo = Space.Self) {
            if (relativeTo == Space.Self) localRotation = m_LocalRotation * Quaternion.AngleAxis(angle, axis);
            else rotation = Quaternion.AngleAxis(angle, axis) * rotation;
        }
        public void RotateAround(Vector3 point, Vector3 axis, float angle) {
            var q = Quaternion.AngleAxis(angle, axis);
            position = point + q * (position - point);
            rotation = q * rotation;
        }
        public void LookAt(Transform target) => LookAt(target, Vector3.up);
        public void LookAt(Transform target, Vector3 worldUp) { if (target) LookAt(target.position, worldUp); }
        public void LookAt(Vector3 worldPosition) => LookAt(worldPosition, Vector3.up);
        public void LookAt(Vector3 worldPosition, Vector3 worldUp) {
            var dir = worldPosition - position;
            if (dir.sqrMagnitude > 1e-12f) rotation = Quaternion.LookRotation(dir, worldUp);
        }

        public Transform parent { get => m_Parent; set => SetParent(value, true); }
        public Transform root { get { var t = this; while (t.m_Parent != null) t = t.m_Parent; return t; } }
        public int childCount => m_Children.Count;
        public int hierarchyCount => 1 + m_Children.Sum(c => c.hierarchyCount);
        public Transform GetChild(int index) {
            if (index < 0 || index >= m_Children.Count) throw new UnityException("Transform child out of bounds");
            return m_Children[index];
        }
        public void SetParent(Transform p) => SetParent(p, true);
        public void SetParent(Transform p, bool worldPositionStays) {
            if (ReferenceEquals(p, null) || p.m_Destroyed) p = null;
            if (p == this || (p != null && p.IsChildOf(this))) { Debug.LogError("Cannot parent a transform to itself or its child."); return; }
            if (ReferenceEquals(p, m_Parent)) return;
            bool wasActive = gameObject.activeInHierarchy;
            Vector3 wp = position, ws = lossyScale; Quaternion wr = rotation;
            m_Parent?.m_Children.Remove(this);
            m_Parent = p;
            p?.m_Children.Add(this);
            if (worldPositionStays) {
                if (p == null) { m_LocalPosition = wp; m_LocalRotation = wr; m_LocalScale = ws; }
                else {
                    m_LocalPosition = p.InverseTransformPoint(wp);
                    m_LocalRotation = Quaternion.Normalize(Quaternion.Inverse(p.rotation) * wr);
                    Vector3 ps = p.lossyScale;
                    m_LocalScale = new Vector3(Div(ws.x, ps.x), Div(ws.y, ps.y), Div(ws.z, ps.z));
                }
            }
            hasChanged = true;
            if (!ReferenceEquals(gameObject, null) && !gameObject.m_Destroyed) {
                bool nowActive = gameObject.activeInHierarchy;
                if (!wasActive && nowActive) Engine.Activate(gameObject);
                else if (wasActive && !nowActive) Engine.Deactivate(gameObject);
            }
        }
        static float Div(float a, float b) => b == 0f ? 0f : a / b;
        public void DetachChildren() { foreach (var c in m_Children.ToArray()) c.SetParent(null, true); }
        public Transform Find(string n) {
            if (n == null) return null;
            Transform t = this;
            foreach (var part in n.Split('/')) {
                if (part.Length == 0) continue;
                if (part == "..") { t = t.m_Parent; if (t == null) return null; continue; }
                t = t.m_Children.FirstOrDefault(c => !c.m_Destroyed && c.name == part);
                if (t == null) return null;
            }
            return t;
        }
        public Transform FindChild(string n) => Find(n);
        public bool IsChildOf(Transform parent) {
            if (!parent) return false;
            for (var t = this; t != null; t = t.m_Parent) if (ReferenceEquals(t, parent)) return true;
            return false;
        }
        public int GetSiblingIndex() => m_Parent == null ? Engine.RootObjects().ToList().IndexOf(gameObject) : m_Parent.m_Children.IndexOf(this);
        public void SetSiblingIndex(int index) {
            // On a root object this does nothing here. In Unity it reorders the root objects
            // within their scene.
            if (m_Parent == null) return;
            var list = m_Parent.m_Children;
            list.Remove(this);
            list.Insert(Mathf.Clamp(index, 0, list.Count), this);
        }
        public void SetAsFirstSibling() => SetSiblingIndex(0);
        public void SetAsLastSibling() => SetSiblingIndex(int.MaxValue);
        public IEnumerator GetEnumerator() => m_Children.ToArray().GetEnumerator();
    }

    public partial class YieldInstruction { }
    public sealed partial class Coroutine : YieldInstruction {
        internal MonoBehaviour owner;
        internal IEnumerator root;
        internal readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal bool done;
        internal int waitKind; // 0 none, 1 next frame, 2 scaled seconds, 3 end of frame, 4 fixed update, 5 coroutine, 6 async
        internal int yieldFrame;
        internal double until;
        internal Coroutine waitFor;
        internal AsyncOperation waitOp;
        internal Coroutine() { }
    }
    public sealed partial class WaitForSeconds : YieldInstruction {
        internal float m_Seconds;
        public WaitForSeconds(float seconds) { m_Seconds = seconds; }
    }
    public sealed partial class WaitForEndOfFrame : YieldInstruction { }
    public sealed partial class WaitForFixedUpdate : YieldInstruction { }
    public abstract partial class CustomYieldInstruction : IEnumerator {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public virtual void Reset() { }
    }
    public partial class WaitForSecondsRealtime : CustomYieldInstruction {
        double m_WaitUntil = -1;
        public float waitTime { get; set; }
        public WaitForSecondsRealtime(float time) { waitTime = time; }
        public override bool keepWaiting {
            get {
                if (m_WaitUntil < 0) m_WaitUntil = Time.realtimeSinceStartupAsDouble + waitTime;
                bool wait = Time.realtimeSinceStartupAsDouble < m_WaitUntil;
                if (!wait) m_WaitUntil = -1;
                return wait;
            }
        }
        public override void Reset() => m_WaitUntil = -1;
    }
    public sealed partial class WaitUntil : CustomYieldInstruction {
        readonly Func<bool> m_Predicate;
        public WaitUntil(Func<bool> predicate) { m_Predicate = predicate; }
        public override bool keepWaiting => !m_Predicate();
    }
    public sealed partial class WaitWhile : CustomYieldInstruction {
        readonly Func<bool> m_Predicate;
        public WaitWhile(Func<bool> predicate) { m_Predicate = predicate; }
        public override bool keepWaiting => m_Predicate();
    }
    public partial class AsyncOperation : YieldInstruction {
        bool m_IsDone;
        Action<AsyncOperation> m_Completed;
        public bool isDone => m_IsDone;
        public float progress { get; set; }
        public int priority { get; set; }
        public bool allowSceneActivation { get; set; } = true;
        public event Action<AsyncOperation> completed {
            add { if (m_IsDone) value?.Invoke(this); else m_Completed += value; }
            remove => m_Completed -= value;
        }
        // Stand-in hook: the owner of the operation marks it finished.
        public void Complete() {
            if (m_IsDone) return;
            m_IsDone = true; progress = 1f;
            var c = m_Completed; m_Completed = null; c?.Invoke(this);
        }
    }
    public partial class ResourceRequest : AsyncOperation {
        internal Object m_Asset;
        public Object asset => m_Asset;
    }

    [AttributeUsage(AttributeTargets.Field)] public partial class SerializeField : Attribute { }
    [AttributeUsage(AttributeTargets.Field)] public partial class SerializeReference : Attribute { }
    [AttributeUsage(AttributeTargets.Field)] public partial class HideInInspector : Attribute { }
    public partial class PropertyAttribute : Attribute { public int order { get; set; } }
    [AttributeUsage(AttributeTargets.Field, AllowMultiple = true)] public partial class HeaderAttribute : PropertyAttribute { public readonly string header; public HeaderAttribute(string header) { this.header = header; } }
    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)] public partial class TooltipAttribute : PropertyAttribute { public readonly string tooltip; public TooltipAttribute(string tooltip) { this.tooltip = tooltip; } }
    [AttributeUsage(AttributeTargets.Field)] public sealed partial class RangeAttribute : PropertyAttribute { public readonly float min, max; public RangeAttribute(float min, float max) { this.min = min; this.max = max; } }
    [AttributeUsage(AttributeTargets.Field)] public sealed partial class MinAttribute : PropertyAttribute { public readonly float min; public MinAttribute(float min) { this.min = min; } }
    [AttributeUsage(AttributeTargets.Field, AllowMultiple = true)] public partial class SpaceAttribute : PropertyAttribute { public readonly float height; public SpaceAttribute() { height = 8f; } public SpaceAttribute(float height) { this.height = height; } }
    [AttributeUsage(AttributeTargets.Field)] public partial class TextAreaAttribute : PropertyAttribute { public readonly int minLines, maxLines; public TextAreaAttribute() { minLines = 3; maxLines = 3; } public TextAreaAttribute(int minLines, int maxLines) { this.minLines = minLines; this.maxLines = maxLines; } }
    [AttributeUsage(AttributeTargets.Field)] public sealed partial class MultilineAttribute : PropertyAttribute { public MultilineAttribute() { } public MultilineAttribute(int lines) { } }
    [AttributeUsage(AttributeTargets.Field)] public sealed partial class ColorUsageAttribute : PropertyAttribute { public ColorUsageAttribute(bool showAlpha) { } public ColorUsageAttribute(bool showAlpha, bool hdr) { } }
    [AttributeUsage(AttributeTargets.Field)] public sealed partial class DelayedAttribute : PropertyAttribute { }
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)] public sealed partial class RequireComponent : Attribute {
        public Type m_Type0, m_Type1, m_Type2;
        public RequireComponent(Type requiredComponent) { m_Type0 = requiredComponent; }
        public RequireComponent(Type requiredComponent, Type requiredComponent2) { m_Type0 = requiredComponent; m_Type1 = requiredComponent2; }
        public RequireComponent(Type requiredComponent, Type requiredComponent2, Type requiredComponent3) { m_Type0 = requiredComponent; m_Type1 = requiredComponent2; m_Type2 = requiredComponent3; }
    }
    [AttributeUsage(AttributeTargets.Class)] public sealed partial class DisallowMultipleComponent : Attribute { }
    [AttributeUsage(AttributeTargets.Class)] public partial class DefaultExecutionOrder : Attribute { public int order { get; } public DefaultExecutionOrder(int order) { this.order = order; } }
    [AttributeUsage(AttributeTargets.Class)] public sealed partial class ExecuteInEditMode : Attribute { }
    [AttributeUsage(AttributeTargets.Class)] public sealed partial class ExecuteAlways : Attribute { }
    [AttributeUsage(AttributeTargets.Class)] public sealed partial class AddComponentMenu : Attribute { public AddComponentMenu(string menuName) { } public AddComponentMenu(string menuName, int order) { } }
    [AttributeUsage(AttributeTargets.Class)] public sealed partial class CreateAssetMenuAttribute : Attribute { public string menuName { get; set; } public string fileName { get; set; } public int order { get; set; } }
    [AttributeUsage(AttributeTargets.Class)] public sealed partial class SelectionBaseAttribute : Attribute { }
    [AttributeUsage(AttributeTargets.Class)] public sealed partial class HelpURLAttribute : Attribute { public HelpURLAttribute(string url) { } }
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)] public sealed partial class ContextMenu : Attribute { public ContextMenu(string itemName) { } public ContextMenu(string itemName, bool isValidateFunction) { } }
    [AttributeUsage(AttributeTargets.Field)] public sealed partial class ContextMenuItemAttribute : PropertyAttribute { public ContextMenuItemAttribute(string name, string function) { } }
    [AttributeUsage(AttributeTargets.Field)] public sealed partial class InspectorNameAttribute : PropertyAttribute { public readonly string displayName; public InspectorNameAttribute(string displayName) { this.displayName = displayName; } }
    public enum RuntimeInitializeLoadType { AfterSceneLoad = 0, BeforeSceneLoad = 1, AfterAssembliesLoaded = 2, BeforeSplashScreen = 3, SubsystemRegistration = 4 }
    [AttributeUsage(AttributeTargets.Method)] public partial class RuntimeInitializeOnLoadMethodAttribute : Attribute {
        public RuntimeInitializeLoadType loadType { get; set; }
        public RuntimeInitializeOnLoadMethodAttribute() { }
        public RuntimeInitializeOnLoadMethodAttribute(RuntimeInitializeLoadType loadType) { this.loadType = loadType; }
    }
    public partial interface ISerializationCallbackReceiver { void OnBeforeSerialize(); void OnAfterDeserialize(); }

    public static partial class Time {
        internal static float s_Time, s_DeltaTime = 1f / 60f, s_UnscaledTime, s_UnscaledDeltaTime = 1f / 60f, s_FixedTime, s_FixedUnscaledTime, s_SmoothDeltaTime = 1f / 60f;
        internal static double s_TimeD, s_UnscaledTimeD, s_Realtime;
        internal static int s_FrameCount;
        internal static bool s_InFixed;
        static float s_TimeScale = 1f, s_FixedDeltaTime = 0.02f;
        public static float time => s_InFixed ? s_FixedTime : s_Time;
        public static double timeAsDouble => s_InFixed ? s_FixedTime : s_TimeD;
        public static float deltaTime => s_InFixed ? s_FixedDeltaTime : s_DeltaTime;
        public static float unscaledTime => s_UnscaledTime;
        public static double unscaledTimeAsDouble => s_UnscaledTimeD;
        public static float unscaledDeltaTime => s_UnscaledDeltaTime;
        public static float smoothDeltaTime => s_SmoothDeltaTime;
        public static float fixedTime => s_FixedTime;
        public static double fixedTimeAsDouble => s_FixedTime;
        public static float fixedUnscaledTime => s_FixedUnscaledTime;
        public static float fixedUnscaledDeltaTime => s_FixedDeltaTime;
        public static float fixedDeltaTime { get => s_FixedDeltaTime; set => s_FixedDeltaTime = Mathf.Max(0.0001f, value); }
        public static float maximumDeltaTime { get; set; } = 0.3333333f;
        public static float maximumParticleDeltaTime { get; set; } = 0.03f;
        public static float timeScale { get => s_TimeScale; set => s_TimeScale = Mathf.Max(0f, value); }
        public static int frameCount => s_FrameCount;
        public static int renderedFrameCount => s_FrameCount;
        /// <summary>
        /// Here this clock advances only by the unscaled deltaTime passed to each Engine.Frame
        /// call, so WaitForSecondsRealtime also counts simulated frames. Unity's
        /// realtimeSinceStartup follows the wall clock.
        /// </summary>
        public static float realtimeSinceStartup => (float)s_Realtime;
        public static double realtimeSinceStartupAsDouble => s_Realtime;
        public static float timeSinceLevelLoad => s_Time - Engine.levelLoadTime;
        public static double timeSinceLevelLoadAsDouble => s_Time - Engine.levelLoadTime;
        public static bool inFixedTimeStep => s_InFixed;
        /// <summary>
        /// These two are stored but Engine.Frame never reads them. In Unity, a non-zero value makes
        /// every frame advance game time by a fixed step.
        /// </summary>
        public static int captureFramerate { get; set; }
        public static float captureDeltaTime { get; set; }
        internal static void Reset() {
            s_Time = s_UnscaledTime = s_FixedTime = s_FixedUnscaledTime = 0f;
            s_TimeD = s_UnscaledTimeD = s_Realtime = 0d;
            s_DeltaTime = s_UnscaledDeltaTime = s_SmoothDeltaTime = 1f / 60f;
            s_FrameCount = 0; s_InFixed = false; s_TimeScale = 1f; s_FixedDeltaTime = 0.02f;
            maximumDeltaTime = 0.3333333f;
        }
    }

    public static partial class Debug {
        /// <summary>
        /// This is always true here. Unity returns true only in the Editor and in Development
        /// Builds.
        /// </summary>
        public static bool isDebugBuild => true;
        public static bool developerConsoleVisible { get; set; }
        public static void Log(object message) => Engine.WriteLog(LogType.Log, message, null);
        public static void Log(object message, Object context) => Engine.WriteLog(LogType.Log, message, context);
        public static void LogFormat(string format, params object[] args) => Log(string.Format(CultureInfo.InvariantCulture, format, args));
        public static void LogFormat(Object context, string format, params object[] args) => Log(string.Format(CultureInfo.InvariantCulture, format, args), context);
        public static void LogWarning(object message) => Engine.WriteLog(LogType.Warning, message, null);
        public static void LogWarning(object message, Object context) => Engine.WriteLog(LogType.Warning, message, context);
        public static void LogWarningFormat(string format, params object[] args) => LogWarning(string.Format(CultureInfo.InvariantCulture, format, args));
        public static void LogWarningFormat(Object context, string format, params object[] args) => LogWarning(string.Format(CultureInfo.InvariantCulture, format, args), context);
        public static void LogError(object message) => Engine.WriteLog(LogType.Error, message, null);
        public static void LogError(object message, Object context) => Engine.WriteLog(LogType.Error, message, context);
        public static void LogErrorFormat(string format, params object[] args) => LogError(string.Format(CultureInfo.InvariantCulture, format, args));
        public static void LogErrorFormat(Object context, string format, params object[] args) => LogError(string.Format(CultureInfo.InvariantCulture, format, args), context);
        public static void LogException(Exception exception) => LogException(exception, null);
        public static void LogException(Exception exception, Object context) { Engine.Exceptions.Add(exception); Engine.WriteLog(LogType.Exception, exception, context); }
        public static void LogAssertion(object message) => Engine.WriteLog(LogType.Assert, message, null);
        public static void Assert(bool condition) { if (!condition) LogAssertion("Assertion failed"); }
        public static void Assert(bool condition, object message) { if (!condition) LogAssertion(message); }
        public static void Assert(bool condition, string message) { if (!condition) LogAssertion(message); }
        public static void Assert(bool condition, object message, Object context) { if (!condition) LogAssertion(message); }
        /// <summary>
        /// These draw calls and Break do nothing here. Unity draws the lines in the Scene view, and
        /// Break pauses the Editor.
        /// </summary>
        public static void DrawLine(Vector3 start, Vector3 end) { }
        public static void DrawLine(Vector3 start, Vector3 end, Color color, float duration = 0f, bool depthTest = true) { }
        public static void DrawRay(Vector3 start, Vector3 dir) { }
        public static void DrawRay(Vector3 start, Vector3 dir, Color color, float duration = 0f, bool depthTest = true) { }
        public static void Break() { }
        public static void ClearDeveloperConsole() { }
    }

    public static partial class Application {
        static string s_Root;
        static string Root { get { if (s_Root == null) { s_Root = Path.Combine(Path.GetTempPath(), "UnityStandIn"); Directory.CreateDirectory(s_Root); } return s_Root; } }
        static string Dir(string sub) { var p = Path.Combine(Root, sub); Directory.CreateDirectory(p); return p; }
        public static bool isPlaying => true;
        public static bool isEditor => false;
        public static bool isBatchMode => true;
        public static bool isFocused { get; set; } = true;
        public static bool isMobilePlatform => false;
        public static bool isConsolePlatform => false;
        public static bool runInBackground { get; set; } = true;
        public static int targetFrameRate { get; set; } = -1;
        /// <summary>
        /// Every path here is a folder under the system temp directory, created on first read and
        /// shared by all products. Unity's persistentDataPath depends on the company and product
        /// names.
        /// </summary>
        public static string persistentDataPath => Dir("persistent");
        public static string dataPath => Dir("Data");
        public static string streamingAssetsPath => Dir(Path.Combine("Data", "StreamingAssets"));
        public static string temporaryCachePath => Dir("cache");
        public static string consoleLogPath => Path.Combine(Root, "Player.log");
        public static string version { get; set; } = "1.0";
        public static string unityVersion => "2022.3.9f1";
        public static string productName { get; set; } = "StandInGame";
        public static string companyName { get; set; } = "StandIn";
        public static string identifier => "com." + companyName + "." + productName;
        public static string buildGUID => "00000000000000000000000000000000";
        public static RuntimePlatform platform => OperatingSystem.IsWindows() ? RuntimePlatform.WindowsPlayer : OperatingSystem.IsMacOS() ? RuntimePlatform.OSXPlayer : RuntimePlatform.LinuxPlayer;
        /// <summary>
        /// This always reports no connection here. Unity reports the device's actual reachability.
        /// </summary>
        public static NetworkReachability internetReachability => NetworkReachability.NotReachable;
        public delegate void LogCallback(string condition, string stackTrace, LogType type);
        public static event LogCallback logMessageReceived;
        public static event LogCallback logMessageReceivedThreaded;
        public static event Action quitting;
        public static event Func<bool> wantsToQuit;
        public static event Action<bool> focusChanged;
        public static bool QuitRequested { get; private set; }
        public static void Quit() => Quit(0);
        /// <summary>
        /// Here Quit only sets QuitRequested and raises quitting, and the process keeps running.
        /// OnApplicationQuit is only sent through Engine.Quit. A Unity player quits the
        /// application.
        /// </summary>
        public static void Quit(int exitCode) {
            if (wantsToQuit != null && wantsToQuit.GetInvocationList().Cast<Func<bool>>().Any(f => !f())) return;
            QuitRequested = true;
            quitting?.Invoke();
        }
        /// <summary>
        /// This does nothing here. Unity opens the URL with the system's handler.
        /// </summary>
        public static void OpenURL(string url) { }
        internal static void RaiseLog(string condition, string stackTrace, LogType type) {
            logMessageReceived?.Invoke(condition, stackTrace, type);
            logMessageReceivedThreaded?.Invoke(condition, stackTrace, type);
        }
        internal static void RaiseFocus(bool focus) => focusChanged?.Invoke(focus);
    }
    public enum NetworkReachability { NotReachable = 0, ReachableViaCarrierDataNetwork = 1, ReachableViaLocalAreaNetwork = 2 }

    public static partial class Random {
        /// <summary>
        /// The generator here starts from the fixed seed 1234, and Engine.Reset restores that seed,
        /// so runs repeat. Unity picks a random seed at startup.
        /// </summary>
        static System.Random s_Rng = new System.Random(1234);
        static int s_Seed = 1234;
        public static void InitState(int seed) { s_Seed = seed; s_Rng = new System.Random(seed); }
        public static int seed { get => s_Seed; set => InitState(value); }
        public static float value => (float)s_Rng.NextDouble();
        /// <summary>
        /// NextDouble is below 1, so maxInclusive is reached only through float rounding. Unity's
        /// float Range includes both ends.
        /// </summary>
        public static float Range(float minInclusive, float maxInclusive) => minInclusive + (float)s_Rng.NextDouble() * (maxInclusive - minInclusive);
        public static int Range(int minInclusive, int maxExclusive) {
            if (maxExclusive == minInclusive) return minInclusive;
            if (maxExclusive < minInclusive) return maxExclusive + 1 + (int)(s_Rng.NextDouble() * (minInclusive - maxExclusive));
            return s_Rng.Next(minInclusive, maxExclusive);
        }
        public static Vector3 insideUnitSphere {
            get {
                while (true) {
                    var v = new Vector3(Range(-1f, 1f), Range(-1f, 1f), Range(-1f, 1f));
                    if (v.sqrMagnitude <= 1f) return v;
                }
            }
        }
        public static Vector3 onUnitSphere {
            get {
                while (true) {
                    var v = insideUnitSphere;
                    if (v.sqrMagnitude > 1e-6f) return v.normalized;
                }
            }
        }
        public static Vector2 insideUnitCircle {
            get {
                while (true) {
                    var v = new Vector2(Range(-1f, 1f), Range(-1f, 1f));
                    if (v.sqrMagnitude <= 1f) return v;
                }
            }
        }
        public static Quaternion rotation => Quaternion.LookRotation(onUnitSphere, onUnitSphere);
        public static Quaternion rotationUniform => rotation;
        public static Color ColorHSV() => ColorHSV(0f, 1f, 0f, 1f, 0f, 1f, 1f, 1f);
        public static Color ColorHSV(float hueMin, float hueMax) => ColorHSV(hueMin, hueMax, 0f, 1f, 0f, 1f, 1f, 1f);
        public static Color ColorHSV(float hueMin, float hueMax, float saturationMin, float saturationMax) => ColorHSV(hueMin, hueMax, saturationMin, saturationMax, 0f, 1f, 1f, 1f);
        public static Color ColorHSV(float hueMin, float hueMax, float saturationMin, float saturationMax, float valueMin, float valueMax) => ColorHSV(hueMin, hueMax, saturationMin, saturationMax, valueMin, valueMax, 1f, 1f);
        public static Color ColorHSV(float hueMin, float hueMax, float saturationMin, float saturationMax, float valueMin, float valueMax, float alphaMin, float alphaMax) {
            var c = Color.HSVToRGB(Range(hueMin, hueMax), Range(saturationMin, saturationMax), Range(valueMin, valueMax), true);
            c.a = Range(alphaMin, alphaMax);
            return c;
        }
    }

    public static partial class Resources {
        public static T Load<T>(string path) where T : Object => Load(path, typeof(T)) as T;
        public static Object Load(string path) => Load(path, typeof(Object));
        /// <summary>
        /// Only assets registered with Engine.RegisterResource under exactly this path are found
        /// here. Unity loads from the project's Resources folders.
        /// </summary>
        public static Object Load(string path, Type systemTypeInstance) =>
            Engine.resources.TryGetValue(path ?? "", out var list) ? list.FirstOrDefault(o => o && systemTypeInstance.IsInstanceOfType(o)) : null;
        public static T[] LoadAll<T>(string path) where T : Object => LoadAll(path, typeof(T)).OfType<T>().ToArray();
        public static Object[] LoadAll(string path) => LoadAll(path, typeof(Object));
        public static Object[] LoadAll(string path, Type systemTypeInstance) {
            string prefix = (path ?? "").TrimEnd('/');
            return Engine.resources.Where(kv => prefix.Length == 0 || kv.Key == prefix || kv.Key.StartsWith(prefix + "/"))
                .SelectMany(kv => kv.Value).Where(o => o && systemTypeInstance.IsInstanceOfType(o)).ToArray();
        }
        public static ResourceRequest LoadAsync(string path) => LoadAsync(path, typeof(Object));
        public static ResourceRequest LoadAsync<T>(string path) where T : Object => LoadAsync(path, typeof(T));
        /// <summary>
        /// The request here is already complete when it is returned, and its completed handlers run
        /// at once. In Unity the load finishes on a later frame.
        /// </summary>
        public static ResourceRequest LoadAsync(string path, Type type) { var r = new ResourceRequest { m_Asset = Load(path, type) }; r.Complete(); return r; }
        public static T GetBuiltinResource<T>(string path) where T : Object => Load<T>(path);
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Engine.FindAll(typeof(T)).OfType<T>().ToArray();
        public static Object[] FindObjectsOfTypeAll(Type type) => Engine.FindAll(type).ToArray();
        public static void UnloadAsset(Object assetToUnload) { }
        public static AsyncOperation UnloadUnusedAssets() { var op = new AsyncOperation(); op.Complete(); return op; }
    }

    public partial struct Resolution {
        public int width { get; set; }
        public int height { get; set; }
        public int refreshRate { get; set; }
        public override string ToString() => $"{width} x {height} @ {refreshRate}Hz";
    }
    public enum FullScreenMode { ExclusiveFullScreen = 0, FullScreenWindow = 1, MaximizedWindow = 2, Windowed = 3 }
    public static partial class Screen {
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
        public static float dpi { get; set; } = 96f;
        public static bool fullScreen { get; set; } = true;
        public static FullScreenMode fullScreenMode { get; set; } = FullScreenMode.FullScreenWindow;
        public static Resolution currentResolution => new Resolution { width = width, height = height, refreshRate = 60 };
        public static Resolution[] resolutions => new[] { currentResolution };
        public static Rect safeArea => new Rect(0f, 0f, width, height);
        public static int sleepTimeout { get; set; }
        /// <summary>
        /// Width, height and fullscreen mode change immediately here. Unity applies a resolution
        /// change at the end of the current frame.
        /// </summary>
        public static void SetResolution(int width, int height, bool fullscreen) { Screen.width = width; Screen.height = height; fullScreen = fullscreen; }
        public static void SetResolution(int width, int height, FullScreenMode fullscreenMode) { Screen.width = width; Screen.height = height; fullScreenMode = fullscreenMode; }
    }

    public static partial class Cursor {
        public static bool visible { get; set; } = true;
        public static CursorLockMode lockState { get; set; } = CursorLockMode.None;
    }

    // Kept in memory; Save writes nothing (the stand-in has no registry).
    public static partial class PlayerPrefs {
        static readonly Dictionary<string, object> s_Values = new Dictionary<string, object>();
        public static void SetInt(string key, int value) => s_Values[key] = value;
        public static void SetFloat(string key, float value) => s_Values[key] = value;
        public static void SetString(string key, string value) => s_Values[key] = value;
        public static int GetInt(string key, int defaultValue = 0) => s_Values.TryGetValue(key, out var v) && v is int i ? i : defaultValue;
        public static float GetFloat(string key, float defaultValue = 0f) => s_Values.TryGetValue(key, out var v) && v is float f ? f : defaultValue;
        public static string GetString(string key, string defaultValue = "") => s_Values.TryGetValue(key, out var v) && v is string s ? s : defaultValue;
        public static bool HasKey(string key) => s_Values.ContainsKey(key);
        public static void DeleteKey(string key) => s_Values.Remove(key);
        public static void DeleteAll() => s_Values.Clear();
        public static void Save() { }
    }

    public enum DeviceType { Unknown = 0, Handheld = 1, Console = 2, Desktop = 3 }
    public static partial class SystemInfo {
        public const string unsupportedIdentifier = "n/a";
        /// <summary>
        /// Apart from deviceName, operatingSystem and processorCount, the SystemInfo values here
        /// are fixed. Unity reports the running machine's hardware.
        /// </summary>
        public static string deviceUniqueIdentifier => "standin-device-0001";
        public static string deviceName => Environment.MachineName;
        public static string deviceModel => "StandIn";
        public static DeviceType deviceType => DeviceType.Desktop;
        public static string operatingSystem => Environment.OSVersion.ToString();
        public static int processorCount => Environment.ProcessorCount;
        public static string processorType => "StandIn CPU";
        public static int processorFrequency => 3000;
        public static int systemMemorySize => 16384;
        public static int graphicsMemorySize => 4096;
        public static string graphicsDeviceName => "StandIn GPU";
        public static string graphicsDeviceVendor => "StandIn";
        public static string graphicsDeviceVersion => "StandIn 1.0";
        public static int graphicsShaderLevel => 50;
        public static bool supportsComputeShaders => false;
        public static int maxTextureSize => 16384;
    }

    public partial struct LayerMask {
        int m_Mask;
        public int value { get => m_Mask; set => m_Mask = value; }
        public static implicit operator int(LayerMask mask) => mask.m_Mask;
        public static implicit operator LayerMask(int intVal) => new LayerMask { m_Mask = intVal };
        /// <summary>
        /// Layer names come from the fixed table Engine.LayerNames here. Unity reads them from the
        /// project's Tags and Layers settings.
        /// </summary>
        public static string LayerToName(int layer) => layer >= 0 && layer < 32 ? Engine.LayerNames[layer] ?? "" : "";
        public static int NameToLayer(string layerName) => Array.IndexOf(Engine.LayerNames, layerName);
        public static int GetMask(params string[] layerNames) {
            int mask = 0;
            foreach (var n in layerNames) { int l = NameToLayer(n); if (l >= 0) mask |= 1 << l; }
            return mask;
        }
        public override string ToString() => m_Mask.ToString();
    }

    public partial struct Keyframe {
        public float time, value, inTangent, outTangent, inWeight, outWeight;
        public int weightedMode;
        public Keyframe(float time, float value) : this(time, value, 0f, 0f) { }
        public Keyframe(float time, float value, float inTangent, float outTangent) { this.time = time; this.value = value; this.inTangent = inTangent; this.outTangent = outTangent; inWeight = outWeight = 1f / 3f; weightedMode = 0; }
        public Keyframe(float time, float value, float inTangent, float outTangent, float inWeight, float outWeight) : this(time, value, inTangent, outTangent) { this.inWeight = inWeight; this.outWeight = outWeight; }
    }

    // Cubic Hermite between keys using their tangents.
    [Serializable]
    public partial class AnimationCurve : IEquatable<AnimationCurve> {
        List<Keyframe> m_Keys = new List<Keyframe>();
        public AnimationCurve() { }
        public AnimationCurve(params Keyframe[] keys) { this.keys = keys; }
        public Keyframe[] keys { get => m_Keys.ToArray(); set { m_Keys = (value ?? Array.Empty<Keyframe>()).OrderBy(k => k.time).ToList(); } }
        public int length => m_Keys.Count;
        public Keyframe this[int index] => m_Keys[index];
        public WrapMode preWrapMode { get; set; } = WrapMode.ClampForever;
        public WrapMode postWrapMode { get; set; } = WrapMode.ClampForever;
        public int AddKey(float time, float value) => AddKey(new Keyframe(time, value));
        public int AddKey(Keyframe key) {
            if (m_Keys.Any(k => k.time == key.time)) return -1;
            int i = m_Keys.FindIndex(k => k.time > key.time);
            if (i < 0) i = m_Keys.Count;
            m_Keys.Insert(i, key);
            return i;
        }
        public int MoveKey(int index, Keyframe key) { m_Keys.RemoveAt(index); return AddKey(key); }
        public void RemoveKey(int index) => m_Keys.RemoveAt(index);
        public void ClearKeys() => m_Keys.Clear();
        /// <summary>
        /// This leaves the tangents unchanged here. Unity recomputes the key's tangents to smooth
        /// the curve.
        /// </summary>
        public void SmoothTangents(int index, float weight) { }
        /// <summary>
        /// Evaluation here always uses the unweighted Hermite form, so inWeight, outWeight and
        /// weightedMode have no effect. Unity honours key weights when weighted mode is set.
        /// </summary>
        public float Evaluate(float time) {
            int n = m_Keys.Count;
            if (n == 0) return 0f;
            if (n == 1) return m_Keys[0].value;
            float start = m_Keys[0].time, end = m_Keys[n - 1].time, span = end - start;
            if (span > 0f) {
                if (time < start && (preWrapMode == WrapMode.Loop)) time = start + Mathf.Repeat(time - start, span);
                else if (time < start && preWrapMode == WrapMode.PingPong) time = start + Mathf.PingPong(time - start, span);
                if (time > end && (postWrapMode == WrapMode.Loop)) time = start + Mathf.Repeat(time - start, span);
                else if (time > end && postWrapMode == WrapMode.PingPong) time = start + Mathf.PingPong(time - start, span);
            }
            if (time <= start) return m_Keys[0].value;
            if (time >= end) return m_Keys[n - 1].value;
            int i = 1;
            while (i < n - 1 && m_Keys[i].time < time) i++;
            Keyframe a = m_Keys[i - 1], b = m_Keys[i];
            float dt = b.time - a.time;
            if (dt <= 0f) return b.value;
            float t = (time - a.time) / dt;
            if (float.IsInfinity(a.outTangent) || float.IsInfinity(b.inTangent)) return a.value;
            float t2 = t * t, t3 = t2 * t;
            float h00 = 2f * t3 - 3f * t2 + 1f, h10 = t3 - 2f * t2 + t, h01 = -2f * t3 + 3f * t2, h11 = t3 - t2;
            return h00 * a.value + h10 * dt * a.outTangent + h01 * b.value + h11 * dt * b.inTangent;
        }
        public static AnimationCurve Constant(float timeStart, float timeEnd, float value) => Linear(timeStart, value, timeEnd, value);
        public static AnimationCurve Linear(float timeStart, float valueStart, float timeEnd, float valueEnd) {
            float slope = timeEnd == timeStart ? 0f : (valueEnd - valueStart) / (timeEnd - timeStart);
            return new AnimationCurve(new Keyframe(timeStart, valueStart, 0f, slope), new Keyframe(timeEnd, valueEnd, slope, 0f));
        }
        public static AnimationCurve EaseInOut(float timeStart, float valueStart, float timeEnd, float valueEnd) =>
            new AnimationCurve(new Keyframe(timeStart, valueStart, 0f, 0f), new Keyframe(timeEnd, valueEnd, 0f, 0f));
        public bool Equals(AnimationCurve other) => other is not null && m_Keys.SequenceEqual(other.m_Keys);
        public override bool Equals(object o) => o is AnimationCurve c && Equals(c);
        public override int GetHashCode() => m_Keys.Count;
    }

    public partial struct GradientColorKey {
        public Color color; public float time;
        public GradientColorKey(Color col, float time) { color = col; this.time = time; }
    }
    public partial struct GradientAlphaKey {
        public float alpha, time;
        public GradientAlphaKey(float alpha, float time) { this.alpha = alpha; this.time = time; }
    }
    [Serializable]
    public partial class Gradient : IEquatable<Gradient> {
        GradientColorKey[] m_ColorKeys = { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) };
        GradientAlphaKey[] m_AlphaKeys = { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 1f) };
        public GradientMode mode { get; set; }
        public GradientColorKey[] colorKeys { get => (GradientColorKey[])m_ColorKeys.Clone(); set => m_ColorKeys = (value ?? Array.Empty<GradientColorKey>()).OrderBy(k => k.time).ToArray(); }
        public GradientAlphaKey[] alphaKeys { get => (GradientAlphaKey[])m_AlphaKeys.Clone(); set => m_AlphaKeys = (value ?? Array.Empty<GradientAlphaKey>()).OrderBy(k => k.time).ToArray(); }
        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys) { this.colorKeys = colorKeys; this.alphaKeys = alphaKeys; }
        public Color Evaluate(float time) {
            Color c = Sample(m_ColorKeys.Select(k => (k.time, (Vector4)k.color)).ToArray(), time);
            c.a = Sample(m_AlphaKeys.Select(k => (k.time, new Vector4(k.alpha, 0f, 0f, 0f))).ToArray(), time).x;
            return c;
        }
        Vector4 Sample((float time, Vector4 v)[] keys, float t) {
            if (keys.Length == 0) return Vector4.one;
            if (t <= keys[0].time) return keys[0].v;
            for (int i = 1; i < keys.Length; i++) {
                if (t <= keys[i].time) {
                    // PerceptualBlend is treated like Blend here, as a plain linear interpolation.
                    // Unity blends that mode in a perceptual colour space.
                    if (mode == GradientMode.Fixed) return keys[i].v;
                    float span = keys[i].time - keys[i - 1].time;
                    return Vector4.Lerp(keys[i - 1].v, keys[i].v, span <= 0f ? 1f : (t - keys[i - 1].time) / span);
                }
            }
            return keys[keys.Length - 1].v;
        }
        public bool Equals(Gradient other) => other is not null && m_ColorKeys.SequenceEqual(other.m_ColorKeys) && m_AlphaKeys.SequenceEqual(other.m_AlphaKeys) && mode == other.mode;
        public override bool Equals(object o) => o is Gradient g && Equals(g);
        public override int GetHashCode() => m_ColorKeys.Length * 31 + m_AlphaKeys.Length;
    }

    // Public fields (and [SerializeField] ones) only, like Unity's serializer; missing keys keep their defaults.
    public static partial class JsonUtility {
        public static string ToJson(object obj) => ToJson(obj, false);
        public static string ToJson(object obj, bool prettyPrint) {
            if (obj == null) return "";
            using var stream = new MemoryStream();
            using (var w = new Utf8JsonWriter(stream, new JsonWriterOptions { Indented = prettyPrint })) Write(w, obj, obj.GetType(), 0);
            return Encoding.UTF8.GetString(stream.ToArray());
        }
        public static T FromJson<T>(string json) => (T)FromJson(json, typeof(T));
        public static object FromJson(string json, Type type) {
            if (string.IsNullOrEmpty(json)) return null;
            using var doc = JsonDocument.Parse(json, new JsonDocumentOptions { AllowTrailingCommas = true, CommentHandling = JsonCommentHandling.Skip });
            if (doc.RootElement.ValueKind != JsonValueKind.Object) throw new ArgumentException("JSON must represent an object type.");
            return Read(doc.RootElement, type, null);
        }
        public static void FromJsonOverwrite(string json, object objectToOverwrite) {
            if (string.IsNullOrEmpty(json) || objectToOverwrite == null) return;
            using var doc = JsonDocument.Parse(json);
            ReadFields(doc.RootElement, objectToOverwrite);
        }

        internal static IEnumerable<FieldInfo> Fields(Type type) {
            var list = new List<FieldInfo>();
            for (var t = type; t != null && t != typeof(object) && t != typeof(Object) && t != typeof(Component) && t != typeof(Behaviour) && t != typeof(MonoBehaviour) && t != typeof(ScriptableObject); t = t.BaseType)
                list.InsertRange(0, t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                    .Where(f => (f.IsPublic || f.IsDefined(typeof(SerializeField), true)) && !f.IsDefined(typeof(NonSerializedAttribute), false) && !f.IsInitOnly && Serializable(f.FieldType, 0)));
            return list;
        }
        // Unity's rule: primitives, strings, enums, its own structs, object references, one level of array/List, and [Serializable] types.
        static bool Serializable(Type t, int depth) {
            if (t.IsPrimitive || t.IsEnum || t == typeof(string) || t == typeof(decimal) || typeof(Object).IsAssignableFrom(t)) return true;
            if (t.IsArray) return depth == 0 && t.GetArrayRank() == 1 && Serializable(t.GetElementType(), 1);
            if (IsList(t)) return depth == 0 && Serializable(t.GetGenericArguments()[0], 1);
            if (t.IsValueType && t.Namespace == "UnityEngine") return true;
            return !t.IsAbstract && !t.IsGenericTypeDefinition && !typeof(Delegate).IsAssignableFrom(t) && t.IsDefined(typeof(SerializableAttribute), false);
        }
        static bool IsList(Type t) => t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>);

        static void Write(Utf8JsonWriter w, object value, Type type, int depth) {
            if (value == null) {
                if (type == typeof(string)) w.WriteStringValue("");
                else if (type.IsArray || IsList(type)) { w.WriteStartArray(); w.WriteEndArray(); }
                else if (typeof(Object).IsAssignableFrom(type)) { w.WriteStartObject(); w.WriteNumber("instanceID", 0); w.WriteEndObject(); }
                else { w.WriteStartObject(); w.WriteEndObject(); }
                return;
            }
            switch (value) {
                case string s: w.WriteStringValue(s); return;
                case bool b: w.WriteBooleanValue(b); return;
                case float f: w.WriteNumberValue(f); return;
                case double d: w.WriteNumberValue(d); return;
                case decimal m: w.WriteNumberValue(m); return;
                case char c: w.WriteNumberValue(c); return;
                case Enum e: w.WriteNumberValue(Convert.ToInt64(e)); return;
                case long l: w.WriteNumberValue(l); return;
                case ulong ul: w.WriteNumberValue(ul); return;
                case IConvertible conv when value.GetType().IsPrimitive: w.WriteNumberValue(conv.ToInt64(CultureInfo.InvariantCulture)); return;
                case Object o when depth > 0: w.WriteStartObject(); w.WriteNumber("instanceID", o.GetInstanceID()); w.WriteEndObject(); return;
            }
            if (value is IList list && (type.IsArray || IsList(type) || value.GetType().IsArray || IsList(value.GetType()))) {
                var elem = value.GetType().IsArray ? value.GetType().GetElementType() : value.GetType().GetGenericArguments()[0];
                w.WriteStartArray();
                foreach (var item in list) Write(w, item, elem, depth + 1);
                w.WriteEndArray();
                return;
            }
            if (value is ISerializationCallbackReceiver r) r.OnBeforeSerialize();
            w.WriteStartObject();
            if (depth < 10)
                foreach (var f in Fields(value.GetType())) { w.WritePropertyName(f.Name); Write(w, f.GetValue(value), f.FieldType, depth + 1); }
            w.WriteEndObject();
        }

        static object Read(JsonElement e, Type type, object existing) {
            if (type == typeof(string)) return e.ValueKind == JsonValueKind.String ? e.GetString() : e.ValueKind == JsonValueKind.Null ? null : e.GetRawText();
            if (type == typeof(bool)) return e.ValueKind == JsonValueKind.True || (e.ValueKind == JsonValueKind.Number && e.GetDouble() != 0);
            if (type.IsEnum) return Enum.ToObject(type, e.ValueKind == JsonValueKind.Number ? (long)e.GetDouble() : 0L);
            if (type.IsPrimitive || type == typeof(decimal)) {
                double d = e.ValueKind == JsonValueKind.Number ? e.GetDouble() : e.ValueKind == JsonValueKind.String && double.TryParse(e.GetString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var p) ? p : 0d;
                if (type == typeof(float) || type == typeof(double) || type == typeof(decimal)) return Convert.ChangeType(d, type, CultureInfo.InvariantCulture);
                return Convert.ChangeType(Math.Truncate(d), type, CultureInfo.InvariantCulture);
            }
            if (typeof(Object).IsAssignableFrom(type)) return existing;
            if (type.IsArray || IsList(type)) {
                if (e.ValueKind != JsonValueKind.Array) return existing;
                var elem = type.IsArray ? type.GetElementType() : type.GetGenericArguments()[0];
                var items = e.EnumerateArray().Select(x => Read(x, elem, null)).ToList();
                if (type.IsArray) { var arr = Array.CreateInstance(elem, items.Count); for (int i = 0; i < items.Count; i++) arr.SetValue(items[i], i); return arr; }
                var l = (IList)Activator.CreateInstance(type);
                foreach (var item in items) l.Add(item);
                return l;
            }
            if (e.ValueKind != JsonValueKind.Object) return existing;
            object target = existing ?? (type.IsValueType ? Activator.CreateInstance(type) : Activator.CreateInstance(type, true));
            target = ReadFields(e, target);
            return target;
        }
        static object ReadFields(JsonElement e, object target) {
            foreach (var f in Fields(target.GetType())) {
                if (!e.TryGetProperty(f.Name, out var v)) continue;
                var current = f.FieldType.IsValueType || f.FieldType == typeof(string) ? null : f.GetValue(target);
                var value = Read(v, f.FieldType, current);
                if (value != null || !f.FieldType.IsValueType) f.SetValue(target, value);
            }
            if (target is ISerializationCallbackReceiver r) r.OnAfterDeserialize();
            return target;
        }
    }
}

namespace UnityEngine.Serialization {
    [AttributeUsage(AttributeTargets.Field, AllowMultiple = true)]
    public partial class FormerlySerializedAsAttribute : Attribute {
        public string oldName { get; }
        public FormerlySerializedAsAttribute(string oldName) { this.oldName = oldName; }
    }
}

namespace UnityEngine.Scripting {
    [AttributeUsage(AttributeTargets.All)] public partial class PreserveAttribute : Attribute { }
}

namespace UnityEngine.SceneManagement {
    using UnityEngine.Events;
    using UnityEngine.StandIn;
    public enum LoadSceneMode { Single = 0, Additive = 1 }
    public partial struct Scene : IEquatable<Scene> {
        internal int m_Handle;
        internal Scene(int handle) { m_Handle = handle; }
        public int handle => m_Handle;
        public bool IsValid() => m_Handle != 0;
        public bool isLoaded => m_Handle != 0;
        public string name => m_Handle == SceneManager.DontDestroyHandle ? "DontDestroyOnLoad" : m_Handle == 0 ? null : SceneManager.activeName;
        public string path => m_Handle == 0 ? null : "Assets/Scenes/" + name + ".unity";
        public int buildIndex => m_Handle == SceneManager.ActiveHandle ? SceneManager.activeBuildIndex : -1;
        public int rootCount => GetRootGameObjects().Length;
        public bool isDirty => false;
        public GameObject[] GetRootGameObjects() { var self = this; return Engine.RootObjects().Where(g => g.scene == self).ToArray(); }
        public void GetRootGameObjects(List<GameObject> rootGameObjects) { rootGameObjects.Clear(); rootGameObjects.AddRange(GetRootGameObjects()); }
        public static bool operator ==(Scene a, Scene b) => a.m_Handle == b.m_Handle;
        public static bool operator !=(Scene a, Scene b) => a.m_Handle != b.m_Handle;
        public bool Equals(Scene other) => m_Handle == other.m_Handle;
        public override bool Equals(object other) => other is Scene s && Equals(s);
        public override int GetHashCode() => m_Handle;
    }

    // One scene at a time; LoadScene destroys every root object not kept with DontDestroyOnLoad.
    public static partial class SceneManager {
        internal const int ActiveHandle = 1, DontDestroyHandle = 2;
        internal static string activeName = "SampleScene";
        internal static int activeBuildIndex;
        public static int sceneCount => 1;
        public static int sceneCountInBuildSettings => 1;
        public static event UnityAction<Scene, LoadSceneMode> sceneLoaded;
        public static event UnityAction<Scene> sceneUnloaded;
        public static event UnityAction<Scene, Scene> activeSceneChanged;
        public static Scene GetActiveScene() => new Scene(ActiveHandle);
        public static bool SetActiveScene(Scene scene) => scene.IsValid();
        public static Scene GetSceneAt(int index) => new Scene(ActiveHandle);
        public static Scene GetSceneByName(string name) => name == activeName ? new Scene(ActiveHandle) : default;
        public static Scene GetSceneByBuildIndex(int buildIndex) => buildIndex == activeBuildIndex ? new Scene(ActiveHandle) : default;
        internal static Scene SceneOf(GameObject go) => Engine.dontDestroy.Contains(go.transform.root.gameObject) ? new Scene(DontDestroyHandle) : new Scene(ActiveHandle);
        public static void LoadScene(string sceneName) => LoadScene(sceneName, LoadSceneMode.Single);
        public static void LoadScene(int sceneBuildIndex) => LoadScene("Scene" + sceneBuildIndex, LoadSceneMode.Single, sceneBuildIndex);
        public static void LoadScene(string sceneName, LoadSceneMode mode) => LoadScene(sceneName, mode, activeBuildIndex + 1);
        /// <summary>
        /// Single mode here destroys the old roots and switches the name before returning. Unity
        /// completes a LoadScene call during the next frame. Additive mode here loads nothing and
        /// adds no scene; it only raises sceneLoaded, so sceneCount stays 1. In Unity, an additive
        /// load adds a second open scene.
        /// </summary>
        static void LoadScene(string sceneName, LoadSceneMode mode, int index) {
            var old = GetActiveScene();
            if (mode == LoadSceneMode.Single) {
                foreach (var root in Engine.RootObjects().ToArray())
                    if (!Engine.dontDestroy.Contains(root)) Engine.DestroyNow(root);
                sceneUnloaded?.Invoke(old);
                activeName = sceneName; activeBuildIndex = index;
                Engine.levelLoadTime = Time.s_Time;
                activeSceneChanged?.Invoke(old, GetActiveScene());
            }
            sceneLoaded?.Invoke(GetActiveScene(), mode);
        }
        /// <summary>
        /// The load here runs synchronously before the operation is returned, and
        /// allowSceneActivation is ignored. UnloadSceneAsync changes nothing. In Unity, both work
        /// over later frames.
        /// </summary>
        public static AsyncOperation LoadSceneAsync(string sceneName, LoadSceneMode mode = LoadSceneMode.Single) { LoadScene(sceneName, mode); var op = new AsyncOperation(); op.Complete(); return op; }
        public static AsyncOperation UnloadSceneAsync(string sceneName) { var op = new AsyncOperation(); op.Complete(); return op; }
        internal static void Reset() { activeName = "SampleScene"; activeBuildIndex = 0; }
    }
}

namespace UnityEngine.Events {
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);
    public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);
    public delegate void UnityAction<T0, T1, T2>(T0 arg0, T1 arg1, T2 arg2);
    public delegate void UnityAction<T0, T1, T2, T3>(T0 arg0, T1 arg1, T2 arg2, T3 arg3);
    public enum PersistentListenerMode { EventDefined = 0, Void = 1, Object = 2, Int = 3, Float = 4, String = 5, Bool = 6 }
    public enum UnityEventCallState { Off = 0, EditorAndRuntime = 1, RuntimeOnly = 2 }

    // Runtime listeners only; there are no persistent (inspector) listeners in the stand-in.
    [Serializable]
    public abstract partial class UnityEventBase {
        internal readonly List<Delegate> m_Calls = new List<Delegate>();
        internal void Add(Delegate d) { if (d != null) m_Calls.Add(d); }
        internal void Remove(Delegate d) { int i = m_Calls.LastIndexOf(d); if (i >= 0) m_Calls.RemoveAt(i); }
        internal Delegate[] Calls => m_Calls.ToArray();
        public void RemoveAllListeners() => m_Calls.Clear();
        public int GetPersistentEventCount() => 0;
        public string GetPersistentMethodName(int index) => "";
        public Object GetPersistentTarget(int index) => null;
        public void SetPersistentListenerState(int index, UnityEventCallState state) { }
        public int ListenerCount => m_Calls.Count;
    }
    [Serializable]
    public partial class UnityEvent : UnityEventBase {
        public UnityEvent() { }
        public void AddListener(UnityAction call) => Add(call);
        public void RemoveListener(UnityAction call) => Remove(call);
        public void Invoke() { foreach (UnityAction c in Calls) c(); }
    }
    [Serializable]
    public partial class UnityEvent<T0> : UnityEventBase {
        public UnityEvent() { }
        public void AddListener(UnityAction<T0> call) => Add(call);
        public void RemoveListener(UnityAction<T0> call) => Remove(call);
        public void Invoke(T0 arg0) { foreach (UnityAction<T0> c in Calls) c(arg0); }
    }
    [Serializable]
    public partial class UnityEvent<T0, T1> : UnityEventBase {
        public UnityEvent() { }
        public void AddListener(UnityAction<T0, T1> call) => Add(call);
        public void RemoveListener(UnityAction<T0, T1> call) => Remove(call);
        public void Invoke(T0 arg0, T1 arg1) { foreach (UnityAction<T0, T1> c in Calls) c(arg0, arg1); }
    }
    [Serializable]
    public partial class UnityEvent<T0, T1, T2> : UnityEventBase {
        public UnityEvent() { }
        public void AddListener(UnityAction<T0, T1, T2> call) => Add(call);
        public void RemoveListener(UnityAction<T0, T1, T2> call) => Remove(call);
        public void Invoke(T0 arg0, T1 arg1, T2 arg2) { foreach (UnityAction<T0, T1, T2> c in Calls) c(arg0, arg1, arg2); }
    }
}

namespace UnityEngine.Networking {
    // Serves file:// URIs and plain paths from disk at once; there is no network in the stand-in.
    public partial class UnityWebRequest : IDisposable {
        public enum Result { InProgress = 0, Success = 1, ConnectionError = 2, ProtocolError = 3, DataProcessingError = 4 }
        public const string kHttpVerbGET = "GET", kHttpVerbPOST = "POST", kHttpVerbPUT = "PUT", kHttpVerbHEAD = "HEAD", kHttpVerbDELETE = "DELETE";
        readonly Dictionary<string, string> m_Headers = new Dictionary<string, string>();
        UnityWebRequestAsyncOperation m_Operation;
        public UnityWebRequest() { }
        public UnityWebRequest(string url) { this.url = url; }
        public UnityWebRequest(Uri uri) { this.uri = uri; }
        public UnityWebRequest(string url, string method) { this.url = url; this.method = method; }
        public UnityWebRequest(string url, string method, DownloadHandler downloadHandler, UploadHandler uploadHandler) { this.url = url; this.method = method; this.downloadHandler = downloadHandler; this.uploadHandler = uploadHandler; }
        public string url { get; set; }
        public Uri uri { get => Uri.TryCreate(url, UriKind.RelativeOrAbsolute, out var u) ? u : null; set => url = value?.IsAbsoluteUri == true ? value.AbsoluteUri : value?.OriginalString; }
        public string method { get; set; } = kHttpVerbGET;
        public DownloadHandler downloadHandler { get; set; }
        public UploadHandler uploadHandler { get; set; }
        public bool disposeDownloadHandlerOnDispose { get; set; } = true;
        public bool disposeUploadHandlerOnDispose { get; set; } = true;
        public int timeout { get; set; }
        public Result result { get; private set; } = Result.InProgress;
        public string error { get; private set; }
        public long responseCode { get; private set; }
        public bool isDone => result != Result.InProgress;
        public bool isNetworkError => result == Result.ConnectionError;
        public bool isHttpError => result == Result.ProtocolError;
        public float downloadProgress => isDone ? 1f : 0f;
        public ulong downloadedBytes { get; private set; }
        public void SetRequestHeader(string name, string value) => m_Headers[name] = value;
        public string GetRequestHeader(string name) => m_Headers.TryGetValue(name, out var v) ? v : null;
        /// <summary>
        /// This always returns null here. Unity returns the server's response headers.
        /// </summary>
        public string GetResponseHeader(string name) => null;
        public void Abort() { if (!isDone) { result = Result.ConnectionError; error = "Request aborted"; m_Operation?.Complete(); } }
        public UnityWebRequestAsyncOperation SendWebRequest() {
            if (m_Operation != null) return m_Operation;
            m_Operation = new UnityWebRequestAsyncOperation(this);
            try {
                string path = LocalPath(url);
                if (path == null) { result = Result.ConnectionError; error = "Cannot connect to destination host"; }
                else if (!File.Exists(path)) { result = Result.ConnectionError; responseCode = 0; error = "Cannot connect to destination host"; }
                else {
                    byte[] bytes = method == kHttpVerbHEAD ? Array.Empty<byte>() : File.ReadAllBytes(path);
                    downloadedBytes = (ulong)bytes.Length;
                    responseCode = 200;
                    string problem = downloadHandler?.Receive(bytes, path);
                    if (problem != null) { result = Result.DataProcessingError; error = problem; }
                    else result = Result.Success;
                }
            } catch (Exception e) { result = Result.ConnectionError; error = e.Message; }
            m_Operation.Complete();
            return m_Operation;
        }
        static string LocalPath(string url) {
            if (string.IsNullOrEmpty(url)) return null;
            if (Uri.TryCreate(url, UriKind.Absolute, out var u)) return u.IsFile ? u.LocalPath : null;
            return Path.GetFullPath(url);
        }
        public void Dispose() {
            if (disposeDownloadHandlerOnDispose) downloadHandler?.Dispose();
            if (disposeUploadHandlerOnDispose) uploadHandler?.Dispose();
        }
        public static UnityWebRequest Get(string uri) => new UnityWebRequest(uri, kHttpVerbGET, new DownloadHandlerBuffer(), null);
        public static UnityWebRequest Get(Uri uri) => new UnityWebRequest(uri) { downloadHandler = new DownloadHandlerBuffer() };
        public static UnityWebRequest Head(string uri) => new UnityWebRequest(uri, kHttpVerbHEAD);
        public static string EscapeURL(string s) => Uri.EscapeDataString(s ?? "");
        public static string UnEscapeURL(string s) => Uri.UnescapeDataString(s ?? "");
    }
    public partial class UnityWebRequestAsyncOperation : AsyncOperation {
        public UnityWebRequest webRequest { get; }
        internal UnityWebRequestAsyncOperation(UnityWebRequest request) { webRequest = request; }
    }
    public partial class UploadHandler : IDisposable {
        public byte[] data { get; protected set; }
        public string contentType { get; set; }
        public void Dispose() { }
    }
    public partial class UploadHandlerRaw : UploadHandler { public UploadHandlerRaw(byte[] data) { this.data = data; } }
    public partial class DownloadHandler : IDisposable {
        protected byte[] m_Data;
        public bool isDone { get; protected set; }
        public string error { get; protected set; }
        public byte[] data => m_Data;
        public string text => m_Data == null ? null : Encoding.UTF8.GetString(m_Data);
        // Returns a problem text when the bytes cannot be used.
        internal virtual string Receive(byte[] bytes, string path) { m_Data = bytes; isDone = true; return null; }
        public virtual void Dispose() { }
    }
    public partial class DownloadHandlerBuffer : DownloadHandler {
        public static string GetContent(UnityWebRequest www) => www.downloadHandler?.text;
    }
    // Decodes RIFF/WAVE PCM (8/16/24/32-bit) and IEEE float; other formats are a data-processing error.
    public sealed partial class DownloadHandlerAudioClip : DownloadHandler {
        AudioClip m_Clip;
        readonly AudioType m_Type;
        public DownloadHandlerAudioClip(string url, AudioType audioType) { m_Type = audioType; }
        public DownloadHandlerAudioClip(Uri uri, AudioType audioType) { m_Type = audioType; }
        public bool streamAudio { get; set; }
        public bool compressed { get; set; }
        public AudioClip audioClip => m_Clip;
        public static AudioClip GetContent(UnityWebRequest www) => (www.downloadHandler as DownloadHandlerAudioClip)?.m_Clip;
        internal override string Receive(byte[] bytes, string path) {
            m_Data = bytes; isDone = true;
            try { m_Clip = DecodeWav(bytes, Path.GetFileNameWithoutExtension(path)); }
            catch (Exception e) { error = e.Message; }
            if (m_Clip == null) return error ??= "Unsupported audio format (" + m_Type + ")";
            return null;
        }
        static AudioClip DecodeWav(byte[] b, string name) {
            if (b.Length < 12 || Encoding.ASCII.GetString(b, 0, 4) != "RIFF" || Encoding.ASCII.GetString(b, 8, 4) != "WAVE") return null;
            int format = 0, channels = 0, rate = 0, bits = 0, pos = 12;
            while (pos + 8 <= b.Length) {
                string id = Encoding.ASCII.GetString(b, pos, 4);
                int size = BitConverter.ToInt32(b, pos + 4), body = pos + 8;
                if (size < 0 || body + size > b.Length) size = b.Length - body;
                if (id == "fmt ") {
                    format = BitConverter.ToUInt16(b, body); channels = BitConverter.ToUInt16(b, body + 2);
                    rate = BitConverter.ToInt32(b, body + 4); bits = BitConverter.ToUInt16(b, body + 14);
                    if (format == 0xFFFE && size >= 26) format = BitConverter.ToUInt16(b, body + 24);
                } else if (id == "data") {
                    if (channels <= 0 || rate <= 0 || bits <= 0) return null;
                    int step = bits / 8, count = size / step;
                    if (count / channels <= 0) return null;
                    var samples = new float[count / channels * channels];
                    for (int i = 0; i < samples.Length; i++) {
                        int at = body + i * step;
                        samples[i] = format == 3 && bits == 32 ? BitConverter.ToSingle(b, at)
                            : bits == 8 ? (b[at] - 128) / 128f
                            : bits == 16 ? BitConverter.ToInt16(b, at) / 32768f
                            : bits == 24 ? ((b[at] | b[at + 1] << 8 | (sbyte)b[at + 2] << 16) / 8388608f)
                            : bits == 32 && format == 1 ? BitConverter.ToInt32(b, at) / 2147483648f
                            : throw new NotSupportedException("Unsupported WAV sample format");
                    }
                    var clip = AudioClip.Create(name, samples.Length / channels, channels, rate, false);
                    clip.SetData(samples, 0);
                    return clip;
                }
                pos = body + size + (size & 1);
            }
            return null;
        }
    }
    public static partial class UnityWebRequestMultimedia {
        public static UnityWebRequest GetAudioClip(string uri, AudioType audioType) => new UnityWebRequest(uri, UnityWebRequest.kHttpVerbGET, new DownloadHandlerAudioClip(uri, audioType), null);
        public static UnityWebRequest GetAudioClip(Uri uri, AudioType audioType) => new UnityWebRequest(uri) { downloadHandler = new DownloadHandlerAudioClip(uri, audioType) };
    }
}

namespace UnityEngine.StandIn {
    // The stand-in's player loop and object registry. One Frame() call is one Unity frame.
    public static partial class Engine {
        static readonly List<Object> s_Live = new List<Object>();
        static readonly List<MonoBehaviour> s_Behaviours = new List<MonoBehaviour>();
        static readonly List<Coroutine> s_Coroutines = new List<Coroutine>();
        static readonly List<(Object obj, float at)> s_TimedDestroy = new List<(Object, float)>();
        static readonly List<Object> s_PendingDestroy = new List<Object>();
        static readonly List<Invocation> s_Invokes = new List<Invocation>();
        static float s_FixedAccumulator;
        static int s_CompactCounter;
        internal static readonly HashSet<GameObject> dontDestroy = new HashSet<GameObject>();
        internal static readonly Dictionary<string, List<Object>> resources = new Dictionary<string, List<Object>>();
        internal static float levelLoadTime;

        sealed class Invocation { public MonoBehaviour owner; public string method; public double at; public float repeat; }

        // Hooks around the OnGUI pass (the IMGUI stand-in prepares and finishes its frame here).
        public static Action BeforeOnGUI;
        public static Action AfterOnGUI;
        // Called before each behaviour's OnGUI call within a pass (Unity resets the GUI state per behaviour).
        public static Action<MonoBehaviour> BeforeEachOnGUI;
        // Called at the start and end of every Frame (e.g. input devices clearing per-frame states).
        public static Action BeforeFrame;
        public static Action AfterFrame;
        // Called after the FixedUpdate calls of each fixed step (e.g. physics).
        public static Action AfterFixedUpdate;

        public static bool InFrame { get; private set; }
        // True: exceptions from Unity messages and coroutines are rethrown instead of logged.
        public static bool RethrowExceptions { get; set; }
        public static readonly List<Exception> Exceptions = new List<Exception>();
        public static readonly List<string> LogLines = new List<string>();
        public static int MaxLogLines { get; set; } = 1000;
        public static bool EchoLog { get; set; } = true;
        public static readonly string[] LayerNames = {
            "Default", "TransparentFX", "Ignore Raycast", "Players", "Water", "UI", "Props", "HelmetVisor",
            "Room", "InteractableObject", "Foliage", "Colliders", "PhysicsObject", "Triggers", "MapRadar", "NavigationSurface",
            "RoomLight", "Anomaly", "LineOfSight", "Enemies", "PlayerRagdoll", "MapHazards", "ScanNode", "EnemiesNotRendered",
            "MiscLevelGeometry", "Terrain", "PlaceableShipObjects", "PlacementBlocker", "Railing", "DecalStickableSurface", "CompanyCruiser", "Vehicle"
        };

        internal static void Register(Object o) { lock (s_Live) s_Live.Add(o); }
        public static IEnumerable<Object> LiveObjects { get { lock (s_Live) return s_Live.Where(o => !o.m_Destroyed).ToArray(); } }
        internal static IEnumerable<GameObject> RootObjects() => LiveObjects.OfType<GameObject>().Where(g => g.m_Transform.m_Parent == null);
        public static void RegisterResource(string path, Object asset) {
            if (!resources.TryGetValue(path, out var list)) resources[path] = list = new List<Object>();
            list.Add(asset);
        }

        static bool DontSave(Object o) => (o.hideFlags & HideFlags.DontSave) != 0;
        internal static IEnumerable<Object> Find(Type type, bool includeInactive) =>
            LiveObjects.Where(o => type.IsInstanceOfType(o) && !DontSave(o) && o switch {
                GameObject g => !DontSave(g) && (includeInactive || g.activeInHierarchy),
                Component c => c.m_GameObject != null && !DontSave(c.m_GameObject) && (includeInactive || c.m_GameObject.activeInHierarchy),
                _ => true
            });
        internal static IEnumerable<Object> FindAll(Type type) => LiveObjects.Where(type.IsInstanceOfType);

        // ---- messages ----
        sealed class Magic { public MethodInfo Awake, OnEnable, Start, Update, LateUpdate, FixedUpdate, OnGUI, OnDisable, OnDestroy, OnApplicationQuit; }
        static readonly Dictionary<Type, Magic> s_Magic = new Dictionary<Type, Magic>();
        static readonly Dictionary<(Type, string, int), MethodInfo> s_Methods = new Dictionary<(Type, string, int), MethodInfo>();

        // Most-derived instance method of that name (any access) with the given parameter count.
        public static MethodInfo FindMethod(Type type, string name, int parameters) {
            lock (s_Methods) {
                if (s_Methods.TryGetValue((type, name, parameters), out var found)) return found;
                for (var t = type; t != null && t != typeof(MonoBehaviour) && t != typeof(Behaviour) && t != typeof(Component) && t != typeof(Object) && t != typeof(object); t = t.BaseType) {
                    found = t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                        .FirstOrDefault(m => m.Name == name && m.GetParameters().Length == parameters && !m.IsGenericMethodDefinition);
                    if (found != null) break;
                }
                s_Methods[(type, name, parameters)] = found;
                return found;
            }
        }
        static Magic MagicOf(Type t) {
            lock (s_Magic) {
                if (s_Magic.TryGetValue(t, out var m)) return m;
                m = new Magic {
                    Awake = FindMethod(t, "Awake", 0), OnEnable = FindMethod(t, "OnEnable", 0), Start = FindMethod(t, "Start", 0),
                    Update = FindMethod(t, "Update", 0), LateUpdate = FindMethod(t, "LateUpdate", 0), FixedUpdate = FindMethod(t, "FixedUpdate", 0),
                    OnGUI = FindMethod(t, "OnGUI", 0), OnDisable = FindMethod(t, "OnDisable", 0), OnDestroy = FindMethod(t, "OnDestroy", 0),
                    OnApplicationQuit = FindMethod(t, "OnApplicationQuit", 0)
                };
                s_Magic[t] = m;
                return m;
            }
        }
        static object Call(object target, MethodInfo m, object[] args = null) {
            if (m == null) return null;
            try { return m.Invoke(target, args); }
            catch (TargetInvocationException e) when (e.InnerException != null) { Report(e.InnerException, target as Object); }
            catch (Exception e) when (e is not OutOfMemoryException) { Report(e, target as Object); }
            return null;
        }
        static void Report(Exception e, Object context) {
            if (e.GetType().Name == "ExitGUIException") return;
            if (RethrowExceptions) System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(e).Throw();
            Debug.LogException(e, context);
        }
        // Calls a Unity message (e.g. "OnTriggerEnter") with or without its argument, as Unity does.
        public static bool CallMessage(MonoBehaviour mb, string name, object arg) {
            var m = arg != null ? FindMethod(mb.GetType(), name, 1) : null;
            if (m != null && m.GetParameters()[0].ParameterType.IsInstanceOfType(arg)) { RunMessage(mb, m, new[] { arg }); return true; }
            m = FindMethod(mb.GetType(), name, 0);
            if (m == null) {
                m = FindMethod(mb.GetType(), name, 1);
                if (m == null || arg != null) return false;
                RunMessage(mb, m, new object[] { null });
                return true;
            }
            RunMessage(mb, m, null);
            return true;
        }
        static void RunMessage(MonoBehaviour mb, MethodInfo m, object[] args) {
            if (Call(mb, m, args) is IEnumerator routine && typeof(IEnumerator).IsAssignableFrom(m.ReturnType)) StartCoroutine(mb, routine);
        }
        internal static void CallMagic(Object o, string name) => Call(o, FindMethod(o.GetType(), name, 0));

        // ---- life cycle ----
        internal static Component AddComponent(GameObject go, Type type) {
            if (type == null || !typeof(Component).IsAssignableFrom(type) || type.IsAbstract) { Debug.LogError("AddComponent: invalid type " + type); return null; }
            if (go.m_Destroyed) return null;
            if (typeof(Transform).IsAssignableFrom(type)) {
                if (type.IsInstanceOfType(go.m_Transform)) return go.m_Transform;
                return ReplaceTransform(go, type);
            }
            if (type.IsDefined(typeof(DisallowMultipleComponent), true) && go.GetComponent(type) != null) return null;
            foreach (RequireComponent req in type.GetCustomAttributes(typeof(RequireComponent), true))
                foreach (var need in new[] { req.m_Type0, req.m_Type1, req.m_Type2 })
                    if (need != null && !need.IsAbstract && go.GetComponent(need) == null) AddComponent(go, need);
            var c = (Component)Activator.CreateInstance(type, true);
            Attach(go, c);
            if (c is MonoBehaviour mb && go.activeInHierarchy) Wake(mb);
            return c;
        }
        static Component ReplaceTransform(GameObject go, Type type) {
            var old = go.m_Transform;
            var t = (Transform)Activator.CreateInstance(type, true);
            t.m_GameObject = go;
            t.m_LocalPosition = old.m_LocalPosition; t.m_LocalRotation = old.m_LocalRotation; t.m_LocalScale = old.m_LocalScale;
            t.m_Parent = old.m_Parent;
            if (old.m_Parent != null) { int i = old.m_Parent.m_Children.IndexOf(old); old.m_Parent.m_Children[i] = t; }
            t.m_Children.AddRange(old.m_Children);
            foreach (var child in t.m_Children) child.m_Parent = t;
            old.m_Children.Clear(); old.m_Parent = null;
            go.m_Components[go.m_Components.IndexOf(old)] = t;
            go.m_Transform = t;
            old.m_Destroyed = true;
            return t;
        }
        static void Attach(GameObject go, Component c) {
            c.m_GameObject = go;
            go.m_Components.Add(c);
            if (c is MonoBehaviour mb) lock (s_Behaviours) s_Behaviours.Add(mb);
        }
        static void Wake(MonoBehaviour mb) {
            var magic = MagicOf(mb.GetType());
            if (!mb.m_Awoken) { mb.m_Awoken = true; Call(mb, magic.Awake); }
            if (!mb.m_Destroyed && mb.enabled && !mb.m_OnEnableDone && mb.m_GameObject.activeInHierarchy) { mb.m_OnEnableDone = true; Call(mb, magic.OnEnable); }
        }
        static void Sleep(MonoBehaviour mb) {
            if (mb.m_OnEnableDone) { mb.m_OnEnableDone = false; Call(mb, MagicOf(mb.GetType()).OnDisable); }
        }
        internal static void Activate(GameObject go) {
            foreach (var c in go.m_Components.ToArray()) {
                if (!go.activeInHierarchy) return;
                if (c is MonoBehaviour mb && !mb.m_Destroyed) Wake(mb);
            }
            foreach (var child in go.m_Transform.m_Children.ToArray())
                if (child.m_GameObject.m_ActiveSelf && !child.m_Destroyed) Activate(child.m_GameObject);
        }
        internal static void Deactivate(GameObject go) {
            foreach (var c in go.m_Components.ToArray())
                if (c is MonoBehaviour mb && !mb.m_Destroyed) { Sleep(mb); StopAllCoroutines(mb); }
            foreach (var child in go.m_Transform.m_Children.ToArray())
                if (child.m_GameObject.m_ActiveSelf && !child.m_Destroyed) Deactivate(child.m_GameObject);
        }
        internal static void EnabledChanged(Behaviour b) {
            if (b is not MonoBehaviour mb || mb.m_Destroyed || mb.m_GameObject == null || !mb.m_Awoken || !mb.m_GameObject.activeInHierarchy) return;
            if (mb.enabled && !mb.m_OnEnableDone) { mb.m_OnEnableDone = true; Call(mb, MagicOf(mb.GetType()).OnEnable); }
            else if (!mb.enabled) Sleep(mb);
        }

        // ---- destruction ----
        internal static void RequestDestroy(Object obj, float t) {
            if (t > 0f) { s_TimedDestroy.Add((obj, Time.time + t)); return; }
            if (InFrame) { if (!s_PendingDestroy.Contains(obj)) s_PendingDestroy.Add(obj); }
            else DestroyNow(obj);
        }
        public static void DestroyNow(Object obj) {
            if (ReferenceEquals(obj, null) || obj.m_Destroyed) return;
            switch (obj) {
                case GameObject go: DestroyGameObject(go); break;
                case Transform tr: if (tr.m_GameObject != null && !tr.m_GameObject.m_Destroyed) Debug.LogError("Can't destroy Transform component of '" + tr.name + "'. If you want to destroy the game object, please call 'Destroy' on the game object instead."); else tr.m_Destroyed = true; break;
                case Component c: DestroyComponent(c); break;
                default: obj.m_Destroyed = true; break;
            }
        }
        static void DestroyGameObject(GameObject go) {
            var all = go.SelfAndDescendants(true).ToList();
            if (go.activeInHierarchy)
                foreach (var g in all) if (g.activeInHierarchy) foreach (var c in g.m_Components.ToArray()) if (c is MonoBehaviour mb) Sleep(mb);
            foreach (var g in all)
                foreach (var c in g.m_Components.ToArray()) {
                    if (c is MonoBehaviour mb) {
                        StopAllCoroutines(mb); CancelInvoke(mb, null);
                        if (mb.m_Awoken && !mb.m_Destroyed) Call(mb, MagicOf(mb.GetType()).OnDestroy);
                    }
                    c.m_Destroyed = true;
                }
            go.m_Transform.m_Parent?.m_Children.Remove(go.m_Transform);
            foreach (var g in all) g.m_Destroyed = true;
            dontDestroy.Remove(go);
        }
        static void DestroyComponent(Component c) {
            if (c is MonoBehaviour mb) {
                Sleep(mb);
                StopAllCoroutines(mb); CancelInvoke(mb, null);
                if (mb.m_Awoken) Call(mb, MagicOf(mb.GetType()).OnDestroy);
            }
            c.m_Destroyed = true;
            c.m_GameObject?.m_Components.Remove(c);
        }

        // ---- coroutines ----
        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine) {
            if (routine == null) throw new NullReferenceException("routine is null");
            if (owner.m_Destroyed || owner.m_GameObject == null || !owner.m_GameObject.activeInHierarchy) {
                Debug.LogError("Coroutine couldn't be started because the the game object '" + owner.name + "' is inactive!");
                return null;
            }
            var co = new Coroutine { owner = owner, root = routine };
            co.stack.Push(routine);
            lock (s_Coroutines) s_Coroutines.Add(co);
            Step(co);
            return co;
        }
        internal static void StopCoroutine(MonoBehaviour owner, Coroutine co) { if (co != null && co.owner == owner) Finish(co); }
        internal static void StopCoroutine(MonoBehaviour owner, IEnumerator routine) {
            foreach (var co in s_Coroutines.ToArray()) if (co.owner == owner && ReferenceEquals(co.root, routine)) Finish(co);
        }
        internal static void StopCoroutine(MonoBehaviour owner, string methodName) {
            foreach (var co in s_Coroutines.ToArray())
                if (co.owner == owner && co.root.GetType().Name.StartsWith("<" + methodName + ">")) Finish(co);
        }
        internal static void StopAllCoroutines(MonoBehaviour owner) {
            lock (s_Coroutines) foreach (var co in s_Coroutines.ToArray()) if (co.owner == owner) Finish(co);
        }
        static void Finish(Coroutine co) { co.done = true; co.stack.Clear(); lock (s_Coroutines) s_Coroutines.Remove(co); }
        static bool Ready(Coroutine co, int phase) {
            if (co.done) return false;
            switch (co.waitKind) {
                case 1: return phase == 1 && Time.frameCount > co.yieldFrame;
                case 2: return phase == 1 && Time.frameCount > co.yieldFrame && Time.s_TimeD >= co.until;
                case 3: return phase == 3;
                case 4: return phase == 4;
                case 5: return co.waitFor == null || co.waitFor.done;
                case 6: return co.waitOp == null || co.waitOp.isDone;
                default: return true;
            }
        }
        static void Step(Coroutine co) {
            while (!co.done) {
                var owner = co.owner;
                if (owner.m_Destroyed || owner.m_GameObject == null || !owner.m_GameObject.activeInHierarchy) { Finish(co); return; }
                if (co.stack.Count == 0) { Finish(co); return; }
                var top = co.stack.Peek();
                bool moved;
                try { moved = top.MoveNext(); }
                catch (Exception e) { Finish(co); Report(e, owner); return; }
                if (co.done) return;
                if (!moved) { co.stack.Pop(); continue; }
                co.waitFor = null; co.waitOp = null; co.yieldFrame = Time.frameCount;
                switch (top.Current) {
                    case null: co.waitKind = 1; return;
                    case WaitForSeconds w: co.waitKind = 2; co.until = Time.s_TimeD + w.m_Seconds; return;
                    case WaitForEndOfFrame: co.waitKind = 3; return;
                    case WaitForFixedUpdate: co.waitKind = 4; return;
                    case Coroutine other: if (other.done) { co.waitKind = 0; continue; } co.waitKind = 5; co.waitFor = other; return;
                    case AsyncOperation op: if (op.isDone) { co.waitKind = 0; continue; } co.waitKind = 6; co.waitOp = op; return;
                    case IEnumerator nested: co.waitKind = 0; co.stack.Push(nested); continue;
                    default: co.waitKind = 1; return;
                }
            }
        }
        // phase 1: after Update, 3: end of frame, 4: after FixedUpdate.
        static void StepCoroutines(int phase) {
            Coroutine[] list;
            lock (s_Coroutines) list = s_Coroutines.ToArray();
            foreach (var co in list) if (Ready(co, phase)) Step(co);
            // A coroutine waiting on one that just finished continues in the same frame.
            bool again = true;
            while (again) {
                again = false;
                lock (s_Coroutines) list = s_Coroutines.ToArray();
                foreach (var co in list)
                    if ((co.waitKind == 5 || co.waitKind == 6) && Ready(co, phase)) { Step(co); again = true; }
            }
        }
        public static int RunningCoroutines { get { lock (s_Coroutines) return s_Coroutines.Count; } }

        // ---- Invoke ----
        internal static void AddInvoke(MonoBehaviour mb, string method, float time, float repeat) =>
            s_Invokes.Add(new Invocation { owner = mb, method = method, at = Time.s_TimeD + Math.Max(0f, time), repeat = repeat });
        internal static void CancelInvoke(MonoBehaviour mb, string method) => s_Invokes.RemoveAll(i => i.owner == mb && (method == null || i.method == method));
        internal static bool IsInvoking(MonoBehaviour mb, string method) => s_Invokes.Any(i => i.owner == mb && (method == null || i.method == method));
        static void RunInvokes() {
            foreach (var inv in s_Invokes.ToArray()) {
                if (inv.owner.m_Destroyed) { s_Invokes.Remove(inv); continue; }
                if (Time.s_TimeD < inv.at) continue;
                if (inv.repeat > 0f) inv.at += inv.repeat; else s_Invokes.Remove(inv);
                Call(inv.owner, FindMethod(inv.owner.GetType(), inv.method, 0));
            }
        }

        // ---- the frame ----
        static MonoBehaviour[] Behaviours() {
            lock (s_Behaviours) {
                s_Behaviours.RemoveAll(b => b.m_Destroyed);
                return s_Behaviours.ToArray();
            }
        }
        static void RunStarts() {
            foreach (var mb in Behaviours())
                if (!mb.m_Started && mb.m_Awoken && mb.isActiveAndEnabled) {
                    mb.m_Started = true;
                    var start = MagicOf(mb.GetType()).Start;
                    if (start != null) RunMessage(mb, start, null);
                }
        }
        static void RunPhase(Func<Magic, MethodInfo> pick) {
            foreach (var mb in Behaviours()) {
                if (!mb.m_Started || !mb.isActiveAndEnabled) continue;
                var m = pick(MagicOf(mb.GetType()));
                if (m != null) Call(mb, m);
            }
        }
        // One OnGUI pass over active, enabled behaviours (the IMGUI stand-in may call it more than once per frame).
        public static void RunOnGUI() {
            foreach (var mb in Behaviours()) {
                if (!mb.m_Started || !mb.isActiveAndEnabled) continue;
                var m = MagicOf(mb.GetType()).OnGUI;
                if (m == null) continue;
                BeforeEachOnGUI?.Invoke(mb);
                Call(mb, m);
            }
        }

        public static void Frame(float deltaTime = 1f / 60f) {
            if (InFrame) throw new InvalidOperationException("Engine.Frame is not re-entrant.");
            InFrame = true;
            try {
                float unscaled = Math.Max(0f, deltaTime), scaled = Math.Min(unscaled, Time.maximumDeltaTime) * Time.timeScale;
                Time.s_FrameCount++;
                Time.s_UnscaledDeltaTime = unscaled;
                Time.s_UnscaledTimeD += unscaled; Time.s_UnscaledTime = (float)Time.s_UnscaledTimeD;
                Time.s_Realtime += unscaled;
                Time.s_DeltaTime = scaled;
                Time.s_TimeD += scaled; Time.s_Time = (float)Time.s_TimeD;
                Time.s_SmoothDeltaTime = Time.s_SmoothDeltaTime * 0.8f + scaled * 0.2f;
                BeforeFrame?.Invoke();

                RunStarts();
                s_FixedAccumulator += scaled;
                while (s_FixedAccumulator >= Time.fixedDeltaTime && Time.timeScale > 0f) {
                    s_FixedAccumulator -= Time.fixedDeltaTime;
                    Time.s_FixedTime += Time.fixedDeltaTime;
                    Time.s_FixedUnscaledTime += Time.fixedDeltaTime;
                    Time.s_InFixed = true;
                    try {
                        RunPhase(m => m.FixedUpdate);
                        AfterFixedUpdate?.Invoke();
                    } finally { Time.s_InFixed = false; }
                    StepCoroutines(4);
                }
                RunStarts();
                RunPhase(m => m.Update);
                RunInvokes();
                StepCoroutines(1);
                RunPhase(m => m.LateUpdate);
                BeforeOnGUI?.Invoke();
                RunOnGUI();
                AfterOnGUI?.Invoke();
                StepCoroutines(3);

                foreach (var item in s_TimedDestroy.ToArray())
                    if (item.at <= Time.time) { s_TimedDestroy.Remove(item); if (!s_PendingDestroy.Contains(item.obj)) s_PendingDestroy.Add(item.obj); }
                while (s_PendingDestroy.Count > 0) {
                    var batch = s_PendingDestroy.ToArray();
                    s_PendingDestroy.Clear();
                    foreach (var o in batch) DestroyNow(o);
                }
                AfterFrame?.Invoke();
            } finally {
                InFrame = false;
            }
            if (++s_CompactCounter >= 120) { s_CompactCounter = 0; lock (s_Live) s_Live.RemoveAll(o => o.m_Destroyed); }
        }
        public static void Frames(int count, float deltaTime = 1f / 60f) { for (int i = 0; i < count; i++) Frame(deltaTime); }
        public static void Advance(float seconds, float deltaTime = 1f / 60f) {
            int n = Math.Max(1, (int)Math.Ceiling(seconds / deltaTime - 1e-4));
            Frames(n, deltaTime);
        }

        // Destroys every object and resets time, scenes and logs (for tests).
        public static void Reset() {
            InFrame = false;
            foreach (var root in RootObjects().ToArray()) DestroyNow(root);
            lock (s_Live) { foreach (var o in s_Live) o.m_Destroyed = true; s_Live.Clear(); }
            lock (s_Behaviours) s_Behaviours.Clear();
            lock (s_Coroutines) s_Coroutines.Clear();
            s_TimedDestroy.Clear(); s_PendingDestroy.Clear(); s_Invokes.Clear();
            dontDestroy.Clear(); resources.Clear();
            s_FixedAccumulator = 0f; levelLoadTime = 0f;
            Time.Reset();
            SceneManagement.SceneManager.Reset();
            Exceptions.Clear();
            lock (LogLines) LogLines.Clear();
            Cursor.visible = true; Cursor.lockState = CursorLockMode.None;
            Random.InitState(1234);
        }
        public static void Quit() {
            foreach (var mb in Behaviours()) if (mb.m_Awoken) Call(mb, MagicOf(mb.GetType()).OnApplicationQuit);
            Application.Quit();
        }

        internal static void WriteLog(LogType type, object message, Object context) {
            string text = message is Exception ex ? ex.GetType().Name + ": " + ex.Message : message?.ToString() ?? "Null";
            string line = type switch { LogType.Log => "", LogType.Warning => "[Warning] ", _ => "[" + type + "] " } + text;
            lock (LogLines) {
                LogLines.Add(line);
                if (LogLines.Count > MaxLogLines) LogLines.RemoveRange(0, LogLines.Count - MaxLogLines);
            }
            if (EchoLog) {
                if (type == LogType.Log || type == LogType.Warning) Console.WriteLine(line);
                else Console.Error.WriteLine(message is Exception e2 ? line + "\n" + e2.StackTrace : line);
            }
            Application.RaiseLog(text, message is Exception e3 ? e3.StackTrace ?? "" : "", type);
        }

        // ---- Instantiate ----
        internal static Object Clone(Object original, Transform parent, bool worldSpace, Vector3? position, Quaternion? rotation) {
            if (ReferenceEquals(original, null) || original.m_Destroyed) throw new ArgumentException("The Object you want to instantiate is null.");
            if (original is not GameObject && original is not Component) {
                var copy = CloneAsset(original);
                if (copy is ScriptableObject) { CallMagic(copy, "Awake"); CallMagic(copy, "OnEnable"); }
                return copy;
            }
            var sourceRoot = original is Component oc ? oc.gameObject : (GameObject)original;
            var map = new Dictionary<Object, Object>(ReferenceEqualityComparer.Instance);
            var pairs = new List<(Component from, Component to)>();
            var cloneRoot = CloneTree(sourceRoot, map, pairs);
            foreach (var (from, to) in pairs) CopyFields(from, to, map);
            cloneRoot.name = sourceRoot.name + "(Clone)";
            var t = cloneRoot.m_Transform;
            Transform src = sourceRoot.m_Transform;
            if (parent != null && !parent.m_Destroyed) {
                t.m_Parent = parent; parent.m_Children.Add(t);
                if (position.HasValue) { t.position = position.Value; t.rotation = rotation ?? Quaternion.identity; }
                else if (worldSpace) {
                    t.position = src.position; t.rotation = src.rotation;
                    Vector3 ws = src.lossyScale, ps = parent.lossyScale;
                    t.m_LocalScale = new Vector3(ps.x == 0 ? 0 : ws.x / ps.x, ps.y == 0 ? 0 : ws.y / ps.y, ps.z == 0 ? 0 : ws.z / ps.z);
                }
            } else if (position.HasValue) { t.m_LocalPosition = position.Value; t.m_LocalRotation = rotation ?? Quaternion.identity; }
            else { t.m_LocalPosition = src.position; t.m_LocalRotation = src.rotation; }
            if (cloneRoot.activeInHierarchy) Activate(cloneRoot);
            return map[original];
        }
        static GameObject CloneTree(GameObject source, Dictionary<Object, Object> map, List<(Component, Component)> pairs) {
            var go = new GameObject(source.name, source.m_Transform.GetType(), true) {
                layer = source.layer, tag = source.tag, isStatic = source.isStatic
            };
            go.m_ActiveSelf = source.m_ActiveSelf;
            map[source] = go;
            var st = source.m_Transform; var t = go.m_Transform;
            t.m_LocalPosition = st.m_LocalPosition; t.m_LocalRotation = st.m_LocalRotation; t.m_LocalScale = st.m_LocalScale;
            map[st] = t;
            pairs.Add((st, t));
            foreach (var c in source.m_Components) {
                if (c is Transform || c.m_Destroyed) continue;
                var copy = (Component)Activator.CreateInstance(c.GetType(), true);
                Attach(go, copy);
                map[c] = copy;
                pairs.Add((c, copy));
            }
            foreach (var child in st.m_Children.ToArray()) {
                if (child.m_Destroyed) continue;
                var cc = CloneTree(child.m_GameObject, map, pairs);
                cc.m_Transform.m_Parent = t;
                t.m_Children.Add(cc.m_Transform);
            }
            return go;
        }
        static Object CloneAsset(Object original) {
            var copy = (Object)original.MemberwiseCloneInternal();
            copy.m_Destroyed = false;
            copy.ResetIdentity();
            foreach (var f in AllFields(copy.GetType(), typeof(Object))) {
                var v = f.GetValue(copy);
                if (v is Array arr) f.SetValue(copy, arr.Clone());
                else if (v != null && v.GetType().IsGenericType && v.GetType().GetGenericTypeDefinition() == typeof(List<>))
                    f.SetValue(copy, Activator.CreateInstance(v.GetType(), v));
            }
            copy.name = original.name + "(Clone)";
            return copy;
        }

        static readonly Dictionary<Type, FieldInfo[]> s_AllFields = new Dictionary<Type, FieldInfo[]>();
        // Instance fields of type and its bases, stopping at (and excluding) stop and the core base classes.
        static FieldInfo[] AllFields(Type type, Type stop) {
            lock (s_AllFields) {
                if (s_AllFields.TryGetValue(type, out var found)) return found;
                var list = new List<FieldInfo>();
                for (var t = type; t != null && t != stop && t != typeof(object) && t != typeof(Object) && t != typeof(Component) && t != typeof(Behaviour) && t != typeof(MonoBehaviour) && t != typeof(Transform); t = t.BaseType)
                    list.AddRange(t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly));
                return s_AllFields[type] = list.ToArray();
            }
        }
        // Engine types keep all their state, like Unity's native copy; script types copy their serialized fields.
        static bool IsEngineType(Type t) {
            var ns = t.Namespace ?? "";
            return t.Assembly == typeof(Object).Assembly && (ns.StartsWith("UnityEngine") || ns.StartsWith("Unity.") || ns.StartsWith("TMPro"));
        }
        static bool Serialized(FieldInfo f) =>
            (f.IsPublic || f.IsDefined(typeof(SerializeField), true) || f.IsDefined(typeof(SerializeReference), true)) && !f.IsDefined(typeof(NonSerializedAttribute), false) && !f.IsInitOnly;
        // Clones do not inherit hideFlags (a hidden prefab's copies are ordinary scene objects).
        // ISerializationCallbackReceiver is told before and after, as Unity's copy does.
        static void CopyFields(Component from, Component to, Dictionary<Object, Object> map) {
            if (from is ISerializationCallbackReceiver before) Call(before, typeof(ISerializationCallbackReceiver).GetMethod("OnBeforeSerialize"));
            to.name = from.name;
            if (from is Behaviour fb && to is Behaviour tb) tb.m_EnabledRaw = fb.m_EnabledRaw;
            if (from is MonoBehaviour fm && to is MonoBehaviour tm) tm.useGUILayout = fm.useGUILayout;
            foreach (var f in AllFields(from.GetType(), null)) {
                bool engine = IsEngineType(f.DeclaringType);
                if (!engine && !Serialized(f)) continue;
                f.SetValue(to, CloneValue(f.GetValue(from), f.FieldType, map, engine, 0, out bool keep) is var v && keep ? v : f.GetValue(to));
            }
            if (to is ISerializationCallbackReceiver after) Call(after, typeof(ISerializationCallbackReceiver).GetMethod("OnAfterDeserialize"));
        }
        static object CloneValue(object v, Type declared, Dictionary<Object, Object> map, bool engine, int depth, out bool keep) {
            keep = true;
            if (v == null) return null;
            if (v is Object o) return map.TryGetValue(o, out var m) ? m : o;
            var type = v.GetType();
            if (type.IsValueType || v is string) return v;
            if (v is Array arr) {
                var copy = (Array)arr.Clone();
                for (int i = 0; i < copy.Length; i++) { var e = CloneValue(copy.GetValue(i), type.GetElementType(), map, engine, depth + 1, out bool k); if (k) copy.SetValue(e, i); }
                return copy;
            }
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>)) {
                var list = (IList)Activator.CreateInstance(type);
                foreach (var item in (IList)v) { var e = CloneValue(item, type.GetGenericArguments()[0], map, engine, depth + 1, out bool k); list.Add(k ? e : item); }
                return list;
            }
            if (v is Events.UnityEventBase) {
                try { return Activator.CreateInstance(type, true); } catch { return v; }
            }
            if (v is Delegate) { keep = engine; return v; }
            if (!engine && type.IsDefined(typeof(SerializableAttribute), false) && depth < 8 && !typeof(IEnumerable).IsAssignableFrom(type)) {
                object copy;
                try { copy = Activator.CreateInstance(type, true); } catch { return v; }
                foreach (var f in AllFields(type, null))
                    if (Serialized(f)) { var e = CloneValue(f.GetValue(v), f.FieldType, map, false, depth + 1, out bool k); if (k) f.SetValue(copy, e); }
                return copy;
            }
            keep = engine;
            return v;
        }
    }
}
