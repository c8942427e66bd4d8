// Stands in for the Unity engine: objects, game objects, components, behaviours and the transform hierarchy.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    [Flags] public enum HideFlags { None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8, DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61 }
    public enum FindObjectsSortMode { None, InstanceID }
    public enum FindObjectsInactive { Exclude, Include }
    public enum Space { World, Self }

    public readonly struct EntityId : IEquatable<EntityId>
    {
        readonly int id;
        internal EntityId(int id) { this.id = id; }
        public bool Equals(EntityId o) => id == o.id;
        public override bool Equals(object o) => o is EntityId e && e.id == id;
        public override int GetHashCode() => id;
        public static bool operator ==(EntityId a, EntityId b) => a.id == b.id;
        public static bool operator !=(EntityId a, EntityId b) => a.id != b.id;
        public override string ToString() => id.ToString();
    }

    public class Object
    {
        static int lastId;
        int id = System.Threading.Interlocked.Increment(ref lastId);
        internal bool destroyed;
        string objectName;
        public virtual string name { get => objectName ?? ""; set => objectName = value; }
        public HideFlags hideFlags { get; set; }
        public EntityId GetEntityId() => new EntityId(id);
        public override string ToString() => $"{name} ({GetType().Name})";
        public override bool Equals(object o) => o is Object other ? this == other : o == null && destroyed;
        public override int GetHashCode() => id;

        static bool Gone(Object o) => ReferenceEquals(o, null) || o.destroyed;
        public static bool operator ==(Object a, Object b) { bool ga = Gone(a), gb = Gone(b); return ga || gb ? ga && gb : ReferenceEquals(a, b); }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !Gone(o);

        // The engine destroys at the end of the frame; DestroyImmediate at once.
        public static void Destroy(Object o) => Destroy(o, 0);
        public static void Destroy(Object o, float t) { if (!Gone(o)) PlayerLoop.QueueDestroy(o, t); }
        public static void DestroyImmediate(Object o) => DestroyImmediate(o, false);
        /// <summary>
        /// The allowDestroyingAssets flag is ignored and any live object is destroyed at once in
        /// this stub, whereas Unity refuses to destroy an asset unless the flag is true.
        /// </summary>
        public static void DestroyImmediate(Object o, bool allowDestroyingAssets) { if (!Gone(o)) o.DestroyNow(); }
        internal virtual void DestroyNow() => destroyed = true;
        public static void DontDestroyOnLoad(Object o)
        {
            var go = o as GameObject ?? (o as Component)?.gameObject;
            if (go == null) return;
            go.transform.root.gameObject.MoveToScene(SceneManager.DontDestroyScene);
        }

        public static T Instantiate<T>(T original) where T : Object => (T)Instantiate((Object)original, null, false);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Instantiate((Object)original, parent, false);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object => (T)Instantiate((Object)original, parent, worldPositionStays);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => Instantiate(original, position, rotation, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object
        {
            var copy = Instantiate(original, parent);
            var t = copy is GameObject g ? g.transform : (copy as Component)?.transform;
            if (t != null) t.SetPositionAndRotation(position, rotation);
            return copy;
        }
        public static Object Instantiate(Object original) => Instantiate(original, null, false);
        /// <summary>
        /// In this stub, worldPositionStays is ignored: a cloned hierarchy always keeps its local
        /// position, rotation and scale under the new parent. Unity, when it is true, keeps the
        /// world pose.
        /// </summary>
        public static Object Instantiate(Object original, Transform parent, bool worldPositionStays)
        {
            if (original is GameObject go) return Cloning.CloneGameObject(go, parent);
            if (original is Component c)
            {
                var g = Cloning.CloneGameObject(c.gameObject, parent);
                return g.GetComponent(c.GetType());
            }
            // A non-hierarchy object, such as a ScriptableObject, gets only a shallow member copy
            // here, so its lists and nested objects are shared with the original. Unity copies its
            // serialized data deeply and sends Awake and OnEnable to the copy.
            var copy = (Object)original.MemberwiseClone();
            copy.Renew(original);
            copy.name = original.name + "(Clone)";
            return copy;
        }
        internal Object Renew(Object from)
        {
            id = System.Threading.Interlocked.Increment(ref lastId);
            destroyed = false; return this;
        }
        internal Object ShallowCopy() => (Object)MemberwiseClone();

        public static T FindObjectOfType<T>() where T : Object => FindFirstObjectByType<T>();
        public static T FindObjectOfType<T>(bool includeInactive) where T : Object => Live<T>(includeInactive).FirstOrDefault();
        public static T FindFirstObjectByType<T>() where T : Object => Live<T>(false).FirstOrDefault();
        public static T FindFirstObjectByType<T>(FindObjectsInactive inactive) where T : Object => Live<T>(inactive == FindObjectsInactive.Include).FirstOrDefault();
        public static T FindAnyObjectByType<T>() where T : Object => FindFirstObjectByType<T>();
        public static T FindAnyObjectByType<T>(FindObjectsInactive inactive) where T : Object => FindFirstObjectByType<T>(inactive);
        public static T[] FindObjectsOfType<T>() where T : Object => Live<T>(false).ToArray();
        /// <summary>
        /// The sort mode is ignored in this stub, so results come back in creation order. Unity
        /// sorts them by instance ID when InstanceID is asked for.
        /// </summary>
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sort) where T : Object => Live<T>(false).ToArray();
        public static T[] FindObjectsByType<T>(FindObjectsInactive inactive, FindObjectsSortMode sort) where T : Object => Live<T>(inactive == FindObjectsInactive.Include).ToArray();
        static IEnumerable<T> Live<T>(bool inactive) where T : Object
        {
            foreach (var go in GameObject.All.ToArray())
            {
                if (go.destroyed || (!inactive && !go.activeInHierarchy)) continue;
                if (go is T t) yield return t;
                foreach (var c in go.components.ToArray()) if (c is T tc && !c.destroyed) yield return tc;
            }
        }
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> All = new List<GameObject>();
        internal readonly List<Component> components = new List<Component>();
        internal Scene sceneOf;
        bool active = true;
        public Transform transform { get; }
        /// <summary>
        /// Any integer is accepted here, while Unity logs an error for a layer outside 0 to 31.
        /// </summary>
        public int layer { get; set; }
        /// <summary>
        /// Any string is stored as the tag in this stub, while Unity throws when the tag is not
        /// defined in the project.
        /// </summary>
        public string tag { get; set; } = "Untagged";
        public GameObject() : this("New Game Object") { }
        public GameObject(string name) : this(name, new Type[0]) { }
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            transform = new Transform { gameObject = this };
            this.components.Add(transform);
            sceneOf = SceneManager.Receiving;
            All.Add(this);
            foreach (var t in components) AddComponent(t);
        }
        public GameObject gameObject => this;
        public Scene scene => sceneOf;
        public bool activeSelf => active;
        public bool activeInHierarchy => active && !destroyed && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        public void SetActive(bool value)
        {
            if (value == active) return;
            var before = Descendants().Where(g => g.activeInHierarchy).ToList();
            active = value;
            if (value) foreach (var g in Descendants()) { if (g.activeInHierarchy) g.Woke(); }
            else foreach (var g in before) g.WentAsleep();
        }
        internal IEnumerable<GameObject> Descendants()
        {
            yield return this;
            foreach (var child in transform.children.ToArray()) foreach (var d in child.gameObject.Descendants()) yield return d;
        }
        internal void Woke() { foreach (var c in components.ToArray()) if (c is Behaviour b) PlayerLoop.Activate(b); }
        internal void WentAsleep() { foreach (var c in components.ToArray()) if (c is Behaviour b) PlayerLoop.Deactivate(b); }
        internal void MoveToScene(Scene s) { foreach (var g in Descendants()) g.sceneOf = s; }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            if (type == typeof(Transform)) return transform;
            var c = (Component)Activator.CreateInstance(type, true);
            c.gameObject = this;
            c.name = name;
            components.Add(c);
            foreach (var req in type.GetCustomAttributes<RequireComponent>(true))
                foreach (var r in new[] { req.m_Type0, req.m_Type1, req.m_Type2 })
                    if (r != null && GetComponent(r) == null) AddComponent(r);
            if (c is Behaviour b && activeInHierarchy) PlayerLoop.Activate(b);
            return c;
        }
        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
        public Component GetComponent(Type t) => components.FirstOrDefault(c => !c.destroyed && t.IsInstanceOfType(c));
        public bool TryGetComponent<T>(out T c) { c = GetComponent<T>(); return c != null; }
        public T[] GetComponents<T>() => components.Where(c => !c.destroyed && c is T).Cast<T>().ToArray();
        public void GetComponents<T>(List<T> into) { into.Clear(); into.AddRange(GetComponents<T>()); }
        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) =>
            Descendants().Where(g => includeInactive || g.activeInHierarchy).SelectMany(g => g.GetComponents<T>()).ToArray();
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> into) { into.Clear(); into.AddRange(GetComponentsInChildren<T>(includeInactive)); }
        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool includeInactive)
        {
            for (var t = transform; t != null; t = t.parent)
                if (includeInactive || t.gameObject.activeInHierarchy) { var c = t.gameObject.GetComponent<T>(); if (c != null) return c; }
            return default;
        }
        public T[] GetComponentsInParent<T>(bool includeInactive = false)
        {
            var list = new List<T>();
            for (var t = transform; t != null; t = t.parent) if (includeInactive || t.gameObject.activeInHierarchy) list.AddRange(t.gameObject.GetComponents<T>());
            return list.ToArray();
        }
        public bool CompareTag(string t) => tag == t;
        /// <summary>
        /// Only a plain name is matched against each object here, so a path such as "a/b" finds
        /// nothing. Unity's GameObject.Find follows slash-separated paths through the hierarchy.
        /// </summary>
        public static GameObject Find(string name) => All.FirstOrDefault(g => !g.destroyed && g.activeInHierarchy && g.name == name);

        internal override void DestroyNow()
        {
            if (destroyed) return;
            foreach (var child in transform.children.ToArray()) child.gameObject.DestroyNow();
            var wasActive = activeInHierarchy;
            foreach (var c in components.ToArray()) c.DestroyComponent(wasActive);
            transform.SetParent(null, false);
            destroyed = true;
            All.Remove(this);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject?.transform;
        public override string name { get => gameObject != null ? gameObject.name : base.name; set { if (gameObject != null) gameObject.name = value; else base.name = value; } }
        public string tag { get => gameObject.tag; set => gameObject.tag = value; }
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public Component GetComponent(Type t) => gameObject.GetComponent(t);
        public bool TryGetComponent<T>(out T c) => gameObject.TryGetComponent(out c);
        public T[] GetComponents<T>() => gameObject.GetComponents<T>();
        public T GetComponentInChildren<T>() => gameObject.GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>() => gameObject.GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => gameObject.GetComponentsInChildren<T>(includeInactive);
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> into) => gameObject.GetComponentsInChildren(includeInactive, into);
        public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool includeInactive) => gameObject.GetComponentInParent<T>(includeInactive);
        public T[] GetComponentsInParent<T>(bool includeInactive = false) => gameObject.GetComponentsInParent<T>(includeInactive);
        public bool CompareTag(string t) => gameObject.CompareTag(t);
        internal override void DestroyNow()
        {
            if (this is Transform) { gameObject.DestroyNow(); return; }
            DestroyComponent(gameObject != null && gameObject.activeInHierarchy);
        }
        internal void DestroyComponent(bool wasActive)
        {
            if (destroyed) return;
            if (this is Behaviour b) PlayerLoop.Retire(b, wasActive);
            destroyed = true;
            gameObject?.components.Remove(this);
        }
    }

    public class Behaviour : Component
    {
        bool on = true;
        internal bool awoken, started, enabledCalled;
        public bool enabled
        {
            get => on;
            set
            {
                if (on == value) return;
                on = value;
                if (gameObject == null || !gameObject.activeInHierarchy) return;
                if (value) PlayerLoop.Activate(this); else PlayerLoop.Deactivate(this);
            }
        }
        public bool isActiveAndEnabled => on && gameObject != null && gameObject.activeInHierarchy && !destroyed;
    }

    public class MonoBehaviour : Behaviour
    {
        public Coroutine StartCoroutine(IEnumerator routine) => PlayerLoop.Start(this, routine);
        public void StopCoroutine(Coroutine c) => PlayerLoop.Stop(this, c);
        public void StopCoroutine(IEnumerator routine) => PlayerLoop.Stop(this, routine);
        public static void print(object message) => Debug.Log(message);
    }

    public sealed class Coroutine : YieldInstruction
    {
        internal MonoBehaviour owner;
        internal readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal object wait;
        internal float since;
        internal int resumedFrame = -1;
        internal bool done;
    }
    public sealed class WaitForSeconds : YieldInstruction { internal readonly float seconds; public WaitForSeconds(float seconds) { this.seconds = seconds; } }
    public sealed class WaitForEndOfFrame : YieldInstruction { }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));
        public static ScriptableObject CreateInstance(Type t)
        {
            var o = (ScriptableObject)Activator.CreateInstance(t, true);
            PlayerLoop.Message(o, "Awake"); PlayerLoop.Message(o, "OnEnable");
            return o;
        }
    }

    public class Transform : Component, IEnumerable
    {
        internal readonly List<Transform> children = new List<Transform>();
        Transform parentOf;
        Vector3 lp, ls = Vector3.one;
        Quaternion lr = Quaternion.identity;
        public bool hasChanged { get; set; }
        public Transform parent { get => parentOf; set => SetParent(value, true); }
        public Transform root { get { var t = this; while (t.parentOf != null) t = t.parentOf; return t; } }
        public int childCount => children.Count;
        public IEnumerator GetEnumerator() => children.ToList().GetEnumerator();
        /// <summary>
        /// A root transform is left unchanged in this stub, while Unity reorders root objects
        /// within their scene.
        /// </summary>
        public void SetSiblingIndex(int i) { if (parentOf == null) return; var l = parentOf.children; l.Remove(this); l.Insert(Mathf.Clamp(i, 0, l.Count), this); }
        public bool IsChildOf(Transform p) { for (var t = this; t != null; t = t.parentOf) if (t == p) return true; return false; }
        public Transform Find(string path)
        {
            var t = this;
            foreach (var part in path.Split('/')) { t = t.children.FirstOrDefault(c => c.name == part); if (t == null) return null; }
            return t;
        }
        public void SetParent(Transform p) => SetParent(p, true);
        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (p == parentOf) return;
            var wasActive = gameObject.activeInHierarchy;
            Vector3 wp = position, wsc = lossyScale; var wr = rotation;
            parentOf?.children.Remove(this);
            parentOf = p;
            if (p != null) { p.children.Add(this); gameObject.MoveToScene(p.gameObject.sceneOf); }
            if (worldPositionStays)
            {
                position = wp; rotation = wr;
                var ps = p != null ? p.lossyScale : Vector3.one;
                ls = new Vector3(ps.x != 0 ? wsc.x / ps.x : 0, ps.y != 0 ? wsc.y / ps.y : 0, ps.z != 0 ? wsc.z / ps.z : 0);
            }
            var nowActive = gameObject.activeInHierarchy;
            if (wasActive != nowActive) foreach (var g in gameObject.Descendants()) { if (nowActive) { if (g.activeInHierarchy) g.Woke(); } else g.WentAsleep(); }
            hasChanged = true;
        }

        public Vector3 localPosition { get => lp; set { lp = value; hasChanged = true; } }
        public Quaternion localRotation { get => lr; set { lr = value.normalized; hasChanged = true; } }
        public Vector3 localScale { get => ls; set { ls = value; hasChanged = true; } }
        public Matrix4x4 localToWorldMatrix => parentOf != null ? parentOf.localToWorldMatrix * Matrix4x4.TRS(lp, lr, ls) : Matrix4x4.TRS(lp, lr, ls);
        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;
        public Vector3 position
        {
            get => parentOf != null ? parentOf.localToWorldMatrix.MultiplyPoint3x4(lp) : lp;
            set => localPosition = parentOf != null ? parentOf.worldToLocalMatrix.MultiplyPoint3x4(value) : value;
        }
        public Quaternion rotation
        {
            get => parentOf != null ? parentOf.rotation * lr : lr;
            set => localRotation = parentOf != null ? Quaternion.Inverse(parentOf.rotation) * value : value;
        }
        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
        public Vector3 lossyScale => parentOf != null ? Vector3.Scale(parentOf.lossyScale, ls) : ls;
        public Vector3 forward { get => rotation * Vector3.forward; set => rotation = Quaternion.LookRotation(value); }
        public Vector3 up { get => rotation * Vector3.up; set => rotation = Quaternion.FromToRotation(Vector3.up, value); }
        public Vector3 right { get => rotation * Vector3.right; set => rotation = Quaternion.FromToRotation(Vector3.right, value); }
        public void SetPositionAndRotation(Vector3 p, Quaternion r) { position = p; rotation = r; }
        public Vector3 TransformPoint(Vector3 p) => localToWorldMatrix.MultiplyPoint3x4(p);
        public Vector3 TransformPoint(float x, float y, float z) => TransformPoint(new Vector3(x, y, z));
        public Vector3 InverseTransformPoint(Vector3 p) => worldToLocalMatrix.MultiplyPoint3x4(p);
        public Vector3 InverseTransformDirection(Vector3 d) => Quaternion.Inverse(rotation) * d;
        public Vector3 TransformVector(Vector3 v) => localToWorldMatrix.MultiplyVector(v);
        /// <summary>
        /// In this stub, the step is turned by the local rotation alone and then passes through the
        /// parent's matrix, so parent scale stretches it. Unity's Translate in Self space moves by
        /// the world rotation times the step, unaffected by scale.
        /// </summary>
        public void Translate(Vector3 d) => localPosition += lr * d;
        public void Rotate(Vector3 euler) => localRotation = lr * Quaternion.Euler(euler);
        public void Rotate(Vector3 axis, float angle) => localRotation = lr * Quaternion.AngleAxis(angle, axis);
        public void LookAt(Vector3 target) => rotation = Quaternion.LookRotation(target - position);
        public void LookAt(Transform target) => LookAt(target.position);
    }

    static class Cloning
    {
        // Copies a hierarchy as the engine does through serialization: new objects, fresh components
        // with their serialized fields copied (lists and arrays copied, references into the copied
        // hierarchy pointed at the copies); then the copies wake.
        internal static GameObject CloneGameObject(GameObject original, Transform parent)
        {
            var map = new Dictionary<Object, Object>();
            var made = new List<(Component from, Component to)>();
            var all = new List<GameObject>();
            var outer = PlayerLoop.deferred; PlayerLoop.deferred = new List<Behaviour>();
            GameObject root;
            try
            {
                GameObject Copy(GameObject src, Transform into)
                {
                    var g = new GameObject(src.name) { layer = src.layer, tag = src.tag, hideFlags = src.hideFlags & ~HideFlags.HideInHierarchy };
                    map[src] = g; map[src.transform] = g.transform;
                    g.SetActiveQuiet(src.activeSelf);
                    g.transform.SetParent(into, false);
                    g.transform.localPosition = src.transform.localPosition; g.transform.localRotation = src.transform.localRotation; g.transform.localScale = src.transform.localScale;
                    all.Add(g);
                    foreach (var c in src.components) if (!(c is Transform))
                    {
                        var k = (Component)Activator.CreateInstance(c.GetType(), true);
                        k.gameObject = g; g.components.Add(k); map[c] = k; made.Add((c, k));
                    }
                    foreach (Transform child in src.transform) Copy(child.gameObject, g.transform);
                    return g;
                }
                root = Copy(original, parent);
                root.name = original.name + "(Clone)";
                foreach (var (from, to) in made) CopyFields(from, to, map);
            }
            finally { PlayerLoop.deferred = outer; }
            foreach (var g in all) if (g.activeInHierarchy) g.Woke();
            return root;
        }
        static bool Serialized(FieldInfo f) => !f.IsStatic && !f.IsInitOnly && !f.IsNotSerialized && (f.IsPublic || f.GetCustomAttribute<SerializeField>() != null);
        static void CopyFields(object from, object to, Dictionary<Object, Object> map)
        {
            for (var t = from.GetType(); t != null && t != typeof(MonoBehaviour) && t != typeof(Behaviour) && t != typeof(Component); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (Serialized(f) || (t.Assembly == typeof(Object).Assembly && !f.IsNotSerialized && !f.IsInitOnly)) f.SetValue(to, CopyValue(f.GetValue(from), map));
            if (from is Behaviour b && to is Behaviour k) k.enabled = b.enabled;
        }
        static object CopyValue(object v, Dictionary<Object, Object> map)
        {
            switch (v)
            {
                case null: return null;
                case Object o: return map.TryGetValue(o, out var n) ? n : o;
                case string _: return v;
                case Array a: { var c = Array.CreateInstance(a.GetType().GetElementType(), a.Length); for (int i = 0; i < a.Length; i++) c.SetValue(CopyValue(a.GetValue(i), map), i); return c; }
                case IList l when v.GetType().IsGenericType && v.GetType().GetGenericTypeDefinition() == typeof(List<>):
                    { var c = (IList)Activator.CreateInstance(v.GetType()); foreach (var x in l) c.Add(CopyValue(x, map)); return c; }
                // Instances of plain serializable classes and structs holding references are
                // returned as they are, so a clone shares class instances with its original. Unity
                // deep-copies serializable class fields.
                default: return v;
            }
        }
        internal static void SetActiveQuiet(this GameObject g, bool a) => typeof(GameObject).GetField("active", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(g, a);
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class RequireComponent : Attribute
    {
        public Type m_Type0, m_Type1, m_Type2;
        public RequireComponent(Type t) { m_Type0 = t; }
        public RequireComponent(Type t, Type t1) { m_Type0 = t; m_Type1 = t1; }
        public RequireComponent(Type t, Type t1, Type t2) { m_Type0 = t; m_Type1 = t1; m_Type2 = t2; }
    }
    [AttributeUsage(AttributeTargets.Field)] public sealed class SerializeField : Attribute { }
    [AttributeUsage(AttributeTargets.Field)] public sealed class HideInInspector : Attribute { }
    [AttributeUsage(AttributeTargets.Field, AllowMultiple = true)] public sealed class HeaderAttribute : Attribute { public HeaderAttribute(string header) { } }
    [AttributeUsage(AttributeTargets.Field, AllowMultiple = true)] public sealed class SpaceAttribute : Attribute { public SpaceAttribute() { } public SpaceAttribute(float h) { } }
    [AttributeUsage(AttributeTargets.Field)] public sealed class RangeAttribute : Attribute { public RangeAttribute(float min, float max) { } }
    [AttributeUsage(AttributeTargets.Field)] public sealed class MinAttribute : Attribute { public MinAttribute(float min) { } }
    [AttributeUsage(AttributeTargets.Field)] public sealed class ColorUsageAttribute : Attribute { public ColorUsageAttribute(bool showAlpha) { } public ColorUsageAttribute(bool showAlpha, bool hdr) { } }
    [AttributeUsage(AttributeTargets.Class)] public sealed class AddComponentMenu : Attribute { public AddComponentMenu(string menu) { } public AddComponentMenu(string menu, int order) { } }
    [AttributeUsage(AttributeTargets.Class)] public sealed class CreateAssetMenuAttribute : Attribute { public string fileName { get; set; } public string menuName { get; set; } public int order { get; set; } }
    [AttributeUsage(AttributeTargets.Class)] public sealed class ExecuteAlways : Attribute { }
    [AttributeUsage(AttributeTargets.Class)] public sealed class DefaultExecutionOrder : Attribute { public int order { get; } public DefaultExecutionOrder(int order) { this.order = order; } }

    public enum RuntimeInitializeLoadType { AfterSceneLoad, BeforeSceneLoad, AfterAssembliesLoaded, BeforeSplashScreen, SubsystemRegistration }
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class RuntimeInitializeOnLoadMethodAttribute : Attribute
    {
        public RuntimeInitializeLoadType loadType { get; set; }
        public RuntimeInitializeOnLoadMethodAttribute() { loadType = RuntimeInitializeLoadType.AfterSceneLoad; }
        public RuntimeInitializeOnLoadMethodAttribute(RuntimeInitializeLoadType t) { loadType = t; }
    }
}
