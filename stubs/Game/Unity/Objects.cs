// Stand-in for the Unity engine: objects, game objects, components, transforms and the frame loop that the host drives.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public enum HideFlags { None = 0, HideAndDontSave = 61 }

    public class Object
    {
        static int nextId;
        readonly int id = ++nextId;
        internal bool destroyed;
        string objectName = "";
        public virtual string name { get => objectName; set => objectName = value ?? ""; }
        public HideFlags hideFlags { get; set; }
        public int GetInstanceID() => id;
        public override string ToString() => name + " (" + GetType().Name + ")";
        public override bool Equals(object other) => ReferenceEquals(this, other);
        public override int GetHashCode() => id;

        // A destroyed object compares equal to null, as in the engine.
        static bool Alive(Object o) => !ReferenceEquals(o, null) && !o.destroyed;
        public static implicit operator bool(Object o) => Alive(o);
        public static bool operator ==(Object a, Object b)
        {
            if (!Alive(a)) return !Alive(b);
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);

        /// <summary>
        /// Destruction takes effect at once in this stub, unlike Unity, which defers it until after
        /// the current frame's update loop.
        /// </summary>
        public static void Destroy(Object o) { if (Alive(o)) Engine.Destroy(o); }
        /// <summary>
        /// The delay is ignored here and the object is destroyed at once, unlike Unity, which waits
        /// that many seconds.
        /// </summary>
        public static void Destroy(Object o, float delay) => Destroy(o);
        public static void DestroyImmediate(Object o) => Destroy(o);
        public static void DontDestroyOnLoad(Object o)
        {
            var go = o as GameObject ?? (o as Component)?.gameObject;
            if (go != null) go.persistent = true;
        }
        /// <summary>
        /// worldPositionStays is ignored because the clone is always parented keeping local values,
        /// and an original that is not a Component, such as a GameObject, is returned uncopied,
        /// unlike Unity, which clones it.
        /// </summary>
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
        {
            var source = original as Component;
            if (source == null) return original;
            var copy = source.gameObject.Clone(parent);
            return copy.GetComponent(original.GetType()) as T;
        }
        public static T Instantiate<T>(T original) where T : Object => Instantiate(original, null, false);
        /// <summary>
        /// Inactive objects and disabled behaviours are included in this stub, unlike Unity, which
        /// skips inactive objects by default.
        /// </summary>
        public static T[] FindObjectsOfType<T>() where T : Object => Engine.Live.OfType<T>().ToArray();
        public static T FindObjectOfType<T>() where T : Object => FindObjectsOfType<T>().FirstOrDefault();
    }

    public class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal bool persistent;
        bool active = true;
        public Transform transform { get; private set; }
        public GameObject gameObject => this;
        public string tag { get; set; } = "Untagged";
        public int layer { get; set; }

        public GameObject() : this("New Game Object") { }
        public GameObject(string name, params Type[] types)
        {
            this.name = name;
            Engine.Track(this);
            bool rect = types != null && types.Any(t => typeof(RectTransform).IsAssignableFrom(t));
            transform = (Transform)Attach(rect ? (Component)new RectTransform() : new Transform());
            foreach (var t in types ?? Type.EmptyTypes)
                if (!typeof(Transform).IsAssignableFrom(t)) AddComponent(t);
        }

        public bool activeSelf => active;
        public bool activeInHierarchy => active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        /// <summary>
        /// Deactivating sends no OnDisable here, and reactivating sends no OnEnable to behaviours
        /// already awoken, unlike Unity, which sends both.
        /// </summary>
        public void SetActive(bool value)
        {
            active = value;
            // Behaviours added while the object was inactive wake when it becomes active, as in the engine.
            if (value && activeInHierarchy)
                foreach (var mb in GetComponentsInChildren<MonoBehaviour>(false).Where(b => !b.awoken)) Engine.Awake(mb);
        }

        Component Attach(Component c)
        {
            c.gameObject = this;
            components.Add(c);
            Engine.Track(c);
            return c;
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            Attach(c);
            if (c is MonoBehaviour mb && activeInHierarchy) Engine.Awake(mb);
            return c;
        }

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
        public Component GetComponent(Type type) => components.FirstOrDefault(c => !c.destroyed && type.IsInstanceOfType(c));
        public Component[] GetComponents(Type type) => components.Where(c => !c.destroyed && type.IsInstanceOfType(c)).ToArray();
        public T[] GetComponents<T>() => components.Where(c => !c.destroyed).OfType<T>().ToArray();
        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            Collect(this, includeInactive, found);
            return found.ToArray();
        }
        static void Collect<T>(GameObject go, bool includeInactive, List<T> found)
        {
            if (!includeInactive && !go.activeSelf) return;
            found.AddRange(go.components.Where(c => !c.destroyed).OfType<T>());
            foreach (var child in go.transform.children.ToArray()) Collect(child.gameObject, includeInactive, found);
        }

        /// <summary>
        /// Every writable instance field is copied here, private ones included, unlike Unity, whose
        /// cloning copies only serialized fields.
        /// </summary>
        static void CopyFields(object from, object to, Type stop)
        {
            for (var t = from.GetType(); t != null && t != stop; t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (!f.IsInitOnly) f.SetValue(to, f.GetValue(from));
        }

        // Copies the object tree with fresh components whose public and private fields are copied.
        internal GameObject Clone(Transform parent)
        {
            var copy = new GameObject(name, transform is RectTransform ? new[] { typeof(RectTransform) } : Type.EmptyTypes);
            copy.active = active;
            CopyFields(transform, copy.transform, typeof(Transform));
            foreach (var c in components.Where(c => !(c is Transform) && !c.destroyed))
            {
                // AddComponent wakes the copy before its fields are copied, so Awake sees default
                // values, unlike Unity, where Awake runs after the clone's fields are set.
                CopyFields(c, copy.AddComponent(c.GetType()), typeof(Component));
            }
            foreach (var child in transform.children.ToArray()) child.gameObject.Clone(copy.transform);
            if (parent != null) copy.transform.SetParent(parent, false);
            return copy;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject?.transform;
        public override string name { get => gameObject?.name ?? base.name; set { if (gameObject != null) gameObject.name = value; else base.name = value; } }
        public string tag { get => gameObject.tag; set => gameObject.tag = value; }
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public Component GetComponent(Type type) => gameObject.GetComponent(type);
        public Component[] GetComponents(Type type) => gameObject.GetComponents(type);
        public T[] GetComponents<T>() => gameObject.GetComponents<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);
        public T GetComponentInChildren<T>() => gameObject.GetComponentInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>() => gameObject.GetComponentsInChildren<T>(false);
    }

    public class Behaviour : Component
    {
        /// <summary>
        /// Setting enabled sends no OnEnable or OnDisable in this stub, unlike Unity.
        /// </summary>
        public bool enabled { get; set; } = true;
        public bool isActiveAndEnabled => enabled && gameObject != null && gameObject.activeInHierarchy && !destroyed;
    }

    public class Coroutine
    {
        internal readonly Stack<IEnumerator> frames = new Stack<IEnumerator>();
        internal MonoBehaviour owner;
        internal double resumeAt;
        internal bool done;
    }
    public class YieldInstruction { }
    public sealed class WaitForEndOfFrame : YieldInstruction { }
    public sealed class WaitForFixedUpdate : YieldInstruction { }
    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool awoken, started;
        public bool useGUILayout { get; set; } = true;
        public Coroutine StartCoroutine(IEnumerator routine) => Engine.Start(this, routine);
        public void StopCoroutine(Coroutine routine) { if (routine != null) routine.done = true; }
        public void StopAllCoroutines() => Engine.StopAll(this);
        public static void print(object message) => Debug.Log(message);
    }

    public class Transform : Component, IEnumerable
    {
        internal readonly List<Transform> children = new List<Transform>();
        Transform parentTransform;
        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;

        public Transform parent { get => parentTransform; set => SetParent(value, true); }
        public Transform root => parentTransform == null ? this : parentTransform.root;
        public int childCount => children.Count;
        public Transform GetChild(int index) => children[index];
        public IEnumerator GetEnumerator() => children.ToList().GetEnumerator();

        public Vector3 position
        {
            get => parentTransform == null ? localPosition : parentTransform.TransformPoint(localPosition);
            set => localPosition = parentTransform == null ? value : parentTransform.InverseTransformPoint(value);
        }
        public Quaternion rotation
        {
            get => parentTransform == null ? localRotation : parentTransform.rotation * localRotation;
            set => localRotation = parentTransform == null ? value : Quaternion.Inverse(parentTransform.rotation) * value;
        }
        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 right => rotation * Vector3.right;
        public Vector3 up => rotation * Vector3.up;

        public Vector3 TransformDirection(Vector3 v) => rotation * v;
        public Vector3 InverseTransformDirection(Vector3 v) => Quaternion.Inverse(rotation) * v;
        /// <summary>
        /// Only this transform's own localScale is applied, not the scales of its parents, unlike
        /// Unity, which uses the full hierarchy's scale.
        /// </summary>
        public Vector3 TransformPoint(Vector3 v) => position + rotation * Vector3.Scale(localScale, v);
        public Vector3 InverseTransformPoint(Vector3 v)
        {
            var local = Quaternion.Inverse(rotation) * (v - position);
            return new Vector3(local.x / localScale.x, local.y / localScale.y, local.z / localScale.z);
        }

        public void SetParent(Transform newParent) => SetParent(newParent, true);
        /// <summary>
        /// Keeping the world pose restores position and rotation but leaves localScale unchanged,
        /// unlike Unity, which also adjusts the scale.
        /// </summary>
        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            Vector3 p = position; Quaternion r = rotation;
            parentTransform?.children.Remove(this);
            parentTransform = newParent;
            newParent?.children.Add(this);
            if (worldPositionStays) { position = p; rotation = r; }
        }
        /// <summary>
        /// A root transform gives 0 here, unlike Unity, which gives its index among the scene's
        /// root objects.
        /// </summary>
        public int GetSiblingIndex() => parentTransform?.children.IndexOf(this) ?? 0;
        public void SetSiblingIndex(int index)
        {
            // Root transforms are not reordered in this stub, unlike Unity.
            if (parentTransform == null) return;
            var list = parentTransform.children;
            list.Remove(this);
            list.Insert(Math.Max(0, Math.Min(index, list.Count)), this);
        }
        public void SetAsLastSibling() => SetSiblingIndex(int.MaxValue);
        public void SetAsFirstSibling() => SetSiblingIndex(0);

        // Finds a child by name, or by a path of names separated by '/'.
        public Transform Find(string path)
        {
            Transform current = this;
            foreach (var part in (path ?? "").Split('/'))
            {
                current = current.children.FirstOrDefault(c => c.name == part);
                if (current == null) return null;
            }
            return current;
        }
        // Depth-first search of the whole tree, as a model lookup does.
        public Transform FindDeep(string childName)
        {
            foreach (var c in children)
            {
                if (c.name == childName) return c;
                var found = c.FindDeep(childName);
                if (found != null) return found;
            }
            return null;
        }
    }

    /// <summary>
    /// The frame loop: tracks live objects and sends the engine's messages (Awake, Start, Update,
    /// FixedUpdate, LateUpdate, OnGUI, OnDestroy) to every active behaviour, as the host advances frames.
    /// </summary>
    public static class Engine
    {
        static readonly List<Object> live = new List<Object>();
        static readonly List<Coroutine> routines = new List<Coroutine>();
        static readonly Dictionary<(Type, string), MethodInfo> messages = new Dictionary<(Type, string), MethodInfo>();
        public static IEnumerable<Object> Live => live.Where(o => !o.destroyed).ToArray();
        public static event Action<Exception, MonoBehaviour, string> MessageFailed;

        internal static void Track(Object o) => live.Add(o);

        static MethodInfo Message(Type type, string name)
        {
            if (messages.TryGetValue((type, name), out var m)) return m;
            for (var t = type; t != null && m == null; t = t.BaseType)
                m = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
            return messages[(type, name)] = m;
        }

        public static void Send(MonoBehaviour mb, string name)
        {
            var m = Message(mb.GetType(), name);
            if (m == null) return;
            try
            {
                var r = m.Invoke(mb, null);
                if (r is IEnumerator routine) Start(mb, routine);
            }
            catch (TargetInvocationException e) { Report(e.InnerException, mb, name); }
        }

        static void Report(Exception e, MonoBehaviour mb, string name)
        {
            if (MessageFailed != null) MessageFailed(e, mb, name);
            else Debug.LogException(e);
        }

        internal static void Awake(MonoBehaviour mb)
        {
            if (mb.awoken) return;
            mb.awoken = true;
            Send(mb, "Awake");
            if (!mb.destroyed) Send(mb, "OnEnable");
        }

        static MonoBehaviour[] Active() =>
            live.OfType<MonoBehaviour>().Where(b => !b.destroyed && b.isActiveAndEnabled).ToArray();

        /// <summary>Runs one frame: Start for new behaviours, FixedUpdate, Update, coroutines, LateUpdate.</summary>
        public static void Frame(float deltaTime)
        {
            Time.Advance(deltaTime);
            foreach (var b in Active()) if (!b.started && !b.destroyed) { b.started = true; Send(b, "Start"); }
            // FixedUpdate is sent once per frame whatever deltaTime is, unlike Unity, which may
            // run it zero or several times to match its fixed timestep.
            foreach (var b in Active()) if (!b.destroyed) Send(b, "FixedUpdate");
            foreach (var b in Active()) if (!b.destroyed) Send(b, "Update");
            StepRoutines();
            foreach (var b in Active()) if (!b.destroyed) Send(b, "LateUpdate");
            Sweep();
        }

        /// <summary>Runs one GUI pass: OnGUI on every active behaviour.</summary>
        public static void Gui()
        {
            foreach (var b in Active()) if (!b.destroyed) Send(b, "OnGUI");
        }

        internal static Coroutine Start(MonoBehaviour owner, IEnumerator routine)
        {
            var c = new Coroutine { owner = owner };
            c.frames.Push(routine);
            routines.Add(c);
            Step(c);
            return c;
        }
        internal static void StopAll(MonoBehaviour owner) { foreach (var c in routines.Where(r => r.owner == owner)) c.done = true; }

        static void StepRoutines()
        {
            foreach (var c in routines.ToArray()) if (!c.done && Time.time >= c.resumeAt) Step(c);
            routines.RemoveAll(c => c.done);
        }

        static void Step(Coroutine c)
        {
            while (!c.done && c.frames.Count > 0)
            {
                if (c.owner == null || c.owner.destroyed) { c.done = true; return; }
                bool more;
                try { more = c.frames.Peek().MoveNext(); }
                catch (Exception e) { c.done = true; Report(e, c.owner, "coroutine"); return; }
                if (!more) { c.frames.Pop(); continue; }
                var y = c.frames.Peek().Current;
                if (y is IEnumerator nested) { c.frames.Push(nested); continue; }
                if (y is Coroutine inner) { if (!inner.done) { c.resumeAt = Time.time; return; } continue; }
                // WaitForEndOfFrame and WaitForFixedUpdate resume like a plain yield, in the next
                // frame's coroutine step after Update, unlike Unity, which resumes them at the end
                // of the frame or after FixedUpdate.
                c.resumeAt = y is WaitForSeconds w ? Time.time + w.seconds : Time.time;
                return;
            }
            c.done = true;
        }

        internal static void Destroy(Object o)
        {
            if (o.destroyed) return;
            if (o is GameObject go)
            {
                go.destroyed = true;
                foreach (var child in go.transform.children.ToArray()) Destroy(child.gameObject);
                foreach (var c in go.components.ToArray()) Destroy(c);
                go.transform.parent = null;
            }
            else if (o is MonoBehaviour mb)
            {
                if (mb.awoken) { Send(mb, "OnDisable"); Send(mb, "OnDestroy"); }
            }
            o.destroyed = true;
            if (o is Transform t && t.gameObject != null) Destroy(t.gameObject);
        }

        static void Sweep() => live.RemoveAll(o => o.destroyed);

        /// <summary>A scene change: destroys every object not kept with DontDestroyOnLoad.</summary>
        public static void UnloadScene()
        {
            foreach (var go in live.OfType<GameObject>().Where(g => !g.destroyed && !g.persistent && g.transform.parent == null).ToArray())
                if (!go.transform.GetComponentsInChildren<Component>(true).Any(c => c.gameObject.persistent)) Destroy(go);
            Sweep();
        }
    }
}
