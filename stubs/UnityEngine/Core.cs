// Stand-in for the Unity engine's object model (UnityEngine): Object, GameObject, Component, Behaviour,
// MonoBehaviour, Transform, coroutines. Plain: only what src/ calls.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public class Object
    {
        internal static readonly List<Object> live = new();
        static int nextId;
        string objectName = "";
        int id = ++nextId;
        internal bool destroyed;

        public Object() { live.Add(this); }

        public string name
        {
            get => this is Component c ? c.gameObject.name : objectName;
            set { if (this is Component c) c.gameObject.name = value; else objectName = value; }
        }
        public int GetInstanceID() => id;
        public override string ToString() => name + " (" + GetType().FullName + ")";
        public override bool Equals(object o) => o is Object x ? ReferenceEquals(this, x) : o == null && destroyed;
        public override int GetHashCode() => id;

        public static bool operator ==(Object a, Object b)
        {
            bool aNull = !a, bNull = !b;
            return aNull || bNull ? aNull && bNull : ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => o is not null && !o.destroyed;

        /// <summary>
        /// Disposes at once and silently skips a Transform. Unity defers destruction until after
        /// the current Update loop, so the object still tests non-null until then, and it logs an
        /// error for a Transform.
        /// </summary>
        public static void Destroy(Object o) { if (o && o is not Transform) o.Dispose(); }
        public static void Destroy(Object o, float t) { if (t <= 0) Destroy(o); else EngineLoop.DestroyLater(o, Time.time + t); }
        public static void DestroyImmediate(Object o) => Destroy(o);
        internal virtual void Dispose() { destroyed = true; live.Remove(this); }

        public static void DontDestroyOnLoad(Object o)
        {
            var go = o as GameObject ?? (o as Component)?.gameObject;
            if (go) go.transform.root.gameObject.home = SceneManager.persistent;
        }

        public static T Instantiate<T>(T original) where T : Object => Instantiate(original, null, true);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
            => Clone(original, (t, s) =>
            {
                if (worldPositionStays) (t.localPosition, t.localRotation, t.localScale) = (s.position, s.rotation, s.lossyScale);
                t.SetParent(parent, worldPositionStays);
            });
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
            => Clone(original, (t, s) => (t.localPosition, t.localRotation) = (position, rotation));

        static T Clone<T>(T original, Action<Transform, Transform> place) where T : Object
        {
            var source = original as GameObject ?? (original as Component)?.gameObject;
            if (!source)
            {
                var copy = original.Copy();
                copy.name = original.name + "(Clone)";
                return (T)copy;
            }
            var map = new Dictionary<Object, Object>();
            var root = CloneTree(source, map);
            root.name = source.name + "(Clone)";
            foreach (var c in map.Values.OfType<Component>()) c.Remap(map);
            place(root.transform, source.transform);
            if (root.activeInHierarchy) GameObject.Activate(root);
            return (T)map[original];
        }

        static GameObject CloneTree(GameObject source, Dictionary<Object, Object> map)
        {
            var copy = new GameObject(source, map);
            foreach (Transform child in source.transform)
                CloneTree(child.gameObject, map).transform.SetParent(copy.transform, false);
            return copy;
        }

        internal virtual Object Copy()
        {
            // MemberwiseClone copies every field, including private and non-serialized ones.
            // Unity's Instantiate copies through serialization and leaves those fields at their
            // defaults.
            var o = (Object)MemberwiseClone();
            o.id = ++nextId;
            live.Add(o);
            return o;
        }

        public static T FindObjectOfType<T>() where T : Object => FindObjectsOfType<T>().FirstOrDefault();
        public static Object FindObjectOfType(Type type) => FindObjectsOfType(type).FirstOrDefault();
        public static T[] FindObjectsOfType<T>() where T : Object => FindObjectsOfType(typeof(T)).Cast<T>().ToArray();
        public static Object[] FindObjectsOfType(Type type) => live.Where(o => type.IsInstanceOfType(o)
            && ((o as GameObject)?.activeInHierarchy ?? (o as Component)?.gameObject.activeInHierarchy ?? true)).ToArray();
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => FindObjectsOfTypeAll(typeof(T)).Cast<T>().ToArray();
        public static Object[] FindObjectsOfTypeAll(Type type) => Object.live.Where(type.IsInstanceOfType).ToArray();
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new();
        internal Scene home = SceneManager.active;
        bool active = true;

        public GameObject(string name, params Type[] types)
        {
            this.name = name;
            transform = new Transform();
            Attach(transform);
            foreach (var type in types) AddComponent(type);
        }
        internal GameObject(GameObject source, Dictionary<Object, Object> map)
        {
            name = source.name;
            layer = source.layer;
            tag = source.tag;
            active = source.active;
            foreach (var c in source.components)
            {
                var copy = (Component)c.Copy();
                map[c] = copy;
                if (copy is Transform t) transform = t;
                Attach(copy);
            }
            map[source] = this;
        }

        public static GameObject Find(string path)
        {
            var parts = path.Split('/', 2);
            var root = live.OfType<GameObject>().FirstOrDefault(g => g.activeInHierarchy && g.name == parts[0] && (parts.Length == 1 || !g.transform.parent));
            var found = parts.Length == 1 || !root ? root : root.transform.Find(parts[1])?.gameObject;
            return found && found.activeInHierarchy ? found : null;
        }

        public Transform transform { get; private set; }
        public int layer { get; set; }
        public string tag { get; set; } = "Untagged";
        public Scene scene => transform.root.gameObject.home;
        public bool activeSelf => active;
        public bool activeInHierarchy => active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (active == value) return;
            bool was = activeInHierarchy;
            active = value;
            if (was == activeInHierarchy) return;
            if (value) Activate(this); else Deactivate(this);
        }

        internal static void Activate(GameObject g)
        {
            foreach (var c in g.components.ToList()) if (g.activeInHierarchy && c) c.Activated();
            foreach (var t in g.transform.children.ToList()) if (t && t.gameObject.active) Activate(t.gameObject);
        }
        internal static void Deactivate(GameObject g)
        {
            foreach (var c in g.components.ToList()) if (c) c.Deactivated();
            foreach (var t in g.transform.children.ToList()) if (t && t.gameObject.active) Deactivate(t.gameObject);
        }

        internal override void Dispose()
        {
            if (destroyed) return;
            foreach (var t in transform.children.ToList()) t.gameObject.Dispose();
            foreach (var c in components.ToList()) if (c is not Transform) c.Dispose();
            transform.Detach();
            transform.Dispose();
            base.Dispose();
        }

        void Attach(Component c)
        {
            c.gameObject = this;
            components.Add(c);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            if (typeof(Transform).IsAssignableFrom(type))
            {
                if (type == typeof(RectTransform) && transform is not RectTransform) UseRectTransform();
                return transform;
            }
            var c = (Component)Activator.CreateInstance(type, true);
            if (c is UIBehaviour or Canvas && transform is not RectTransform) UseRectTransform();
            Attach(c);
            if (activeInHierarchy) c.Activated();
            return c;
        }

        void UseRectTransform()
        {
            var old = transform;
            var rect = new RectTransform();
            rect.Take(old);
            transform = rect;
            components[components.IndexOf(old)] = rect;
            rect.gameObject = this;
            old.Dispose();
        }

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
        public Component GetComponent(Type type) => components.FirstOrDefault(c => type.IsInstanceOfType(c) && c);
        public T[] GetComponents<T>() => components.Where(c => c is T && c).Cast<T>().ToArray();
        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => transform.GetComponentsInChildren<T>(includeInactive);
    }

    public class Component : Object
    {
        internal bool awoken;
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;

        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public Component GetComponent(Type type) => gameObject.GetComponent(type);
        public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            Collect(transform, includeInactive, found);
            return found.ToArray();
        }
        static void Collect<T>(Transform t, bool includeInactive, List<T> found)
        {
            if (!includeInactive && !t.gameObject.activeInHierarchy) return;
            found.AddRange(t.gameObject.components.Where(c => c is T && c).Cast<T>());
            foreach (var child in t.children) Collect(child, includeInactive, found);
        }

        internal virtual void Activated()
        {
            if (awoken) return;
            awoken = true;
            Message("Awake");
        }
        internal virtual void Deactivated() { }

        internal override void Dispose()
        {
            if (destroyed) return;
            if (gameObject.activeInHierarchy) Deactivated();
            if (awoken) Message("OnDestroy");
            gameObject.components.Remove(this);
            base.Dispose();
        }

        internal override Object Copy()
        {
            var c = (Component)base.Copy();
            c.awoken = false;
            c.Cloned();
            return c;
        }
        internal virtual void Cloned() { }

        internal void Remap(Dictionary<Object, Object> map)
        {
            object Swap(object v) => v is Object o && map.TryGetValue(o, out var copy) ? copy : v;
            for (var type = GetType(); type != typeof(Component); type = type.BaseType)
                foreach (var f in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    var v = f.GetValue(this);
                    if (v is Array a)
                    {
                        var c = (Array)a.Clone();
                        for (int i = 0; i < c.Length; i++) c.SetValue(Swap(c.GetValue(i)), i);
                        v = c;
                    }
                    else if (v is IList l && v.GetType().IsGenericType)
                    {
                        var c = (IList)Activator.CreateInstance(v.GetType());
                        foreach (var e in l) c.Add(Swap(e));
                        v = c;
                    }
                    else if (v is IDictionary d && v.GetType().IsGenericType) v = Activator.CreateInstance(v.GetType(), d);
                    f.SetValue(this, Swap(v));
                }
        }

        static readonly Dictionary<(Type, string), MethodInfo> messages = new();
        internal void Message(string method)
        {
            if (this is not MonoBehaviour) return;
            var key = (GetType(), method);
            if (!messages.TryGetValue(key, out var m))
            {
                for (var type = GetType(); m == null && type != typeof(MonoBehaviour); type = type.BaseType)
                    m = type.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                messages[key] = m;
            }
            if (m == null) return;
            try { m.Invoke(this, null); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
        }
    }

    public class Behaviour : Component
    {
        bool on = true;
        public bool enabled
        {
            get => on;
            set
            {
                if (on == value) return;
                on = value;
                if (gameObject.activeInHierarchy) Message(value ? "OnEnable" : "OnDisable");
            }
        }
        internal bool isActiveAndEnabled => on && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool started;
        internal List<Coroutine> coroutines = new();

        internal override void Activated()
        {
            base.Activated();
            if (enabled && this) Message("OnEnable");
        }
        internal override void Deactivated()
        {
            if (enabled && awoken) Message("OnDisable");
            coroutines.Clear();
        }
        internal override Object Copy()
        {
            var m = (MonoBehaviour)base.Copy();
            m.started = false;
            m.coroutines = new List<Coroutine>();
            return m;
        }

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            // Starts even on an inactive GameObject, whereas Unity logs an error and does not
            // start a coroutine there.
            var c = new Coroutine(routine);
            if (c.Step()) coroutines.Add(c);
            return c;
        }

        internal void StepCoroutines()
        {
            foreach (var c in coroutines.ToList())
                if (this && gameObject.activeInHierarchy && coroutines.Contains(c) && c.frame != Time.frameCount && !c.Step()) coroutines.Remove(c);
        }
    }

    public sealed class Coroutine
    {
        readonly Stack<IEnumerator> stack = new();
        internal readonly int frame = Time.frameCount;
        internal Coroutine(IEnumerator routine) { stack.Push(routine); }

        internal bool Step()
        {
            while (stack.Count > 0)
            {
                var top = stack.Peek();
                if (!top.MoveNext()) { stack.Pop(); continue; }
                // A nested enumerator runs in place. Any other yielded value, including a
                // Coroutine, only waits until the next StepCoroutines call, whereas Unity waits
                // for a yielded Coroutine to finish.
                if (top.Current is IEnumerator nested) { stack.Push(nested); continue; }
                return true;
            }
            return false;
        }
    }

    public class Transform : Component, IEnumerable
    {
        internal List<Transform> children = new();
        Transform up;
        public virtual Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;

        internal void Take(Transform old)
        {
            up = old.up;
            if (up) up.children[up.children.IndexOf(old)] = this;
            localPosition = old.localPosition; localRotation = old.localRotation; localScale = old.localScale;
            foreach (var c in old.children) { c.up = this; children.Add(c); }
            old.children.Clear();
            old.up = null;
        }

        internal override Object Copy()
        {
            var t = (Transform)base.Copy();
            t.children = new List<Transform>();
            t.up = null;
            return t;
        }

        internal void Detach() { up?.children.Remove(this); up = null; }
        public Transform parent { get => up; set => SetParent(value); }
        public Transform root => up ? up.root : this;
        public int childCount => children.Count;
        public Transform GetChild(int index) => children[index];
        public IEnumerator GetEnumerator() => children.ToList().GetEnumerator();
        public Transform Find(string n)
        {
            var t = this;
            foreach (var part in n.Split('/')) if ((t = t.children.FirstOrDefault(c => c.name == part)) == null) return null;
            return t;
        }

        public void SetParent(Transform p) => SetParent(p, true);
        public void SetParent(Transform p, bool worldPositionStays)
        {
            var (pos, rot, scale) = (position, rotation, lossyScale);
            bool was = gameObject.activeInHierarchy;
            up?.children.Remove(this);
            up = p;
            up?.children.Add(this);
            if (worldPositionStays)
            {
                position = pos;
                rotation = rot;
                var ps = up ? up.lossyScale : Vector3.one;
                localScale = new Vector3(scale.x / ps.x, scale.y / ps.y, scale.z / ps.z);
            }
            if (was == gameObject.activeInHierarchy) return;
            if (was) GameObject.Deactivate(gameObject); else GameObject.Activate(gameObject);
        }

        public Vector3 position
        {
            get => up ? up.TransformPoint(localPosition) : localPosition;
            set => localPosition = up ? up.InverseTransformPoint(value) : value;
        }
        public Quaternion rotation
        {
            get => up ? up.rotation * localRotation : localRotation;
            set => localRotation = up ? Quaternion.Inverse(up.rotation) * value : value;
        }
        public Vector3 lossyScale => up ? Vector3.Scale(up.lossyScale, localScale) : localScale;
        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 right => rotation * Vector3.right;

        public Vector3 TransformPoint(Vector3 p) => position + rotation * Vector3.Scale(lossyScale, p);
        public Vector3 InverseTransformPoint(Vector3 p)
        {
            var v = Quaternion.Inverse(rotation) * (p - position);
            var s = lossyScale;
            return new Vector3(v.x / s.x, v.y / s.y, v.z / s.z);
        }
        public void SetPositionAndRotation(Vector3 p, Quaternion r) { position = p; rotation = r; }

        public int GetSiblingIndex() => up ? up.children.IndexOf(this) : 0;
        public void SetSiblingIndex(int index)
        {
            if (!up) return;
            up.children.Remove(this);
            up.children.Insert(Math.Clamp(index, 0, up.children.Count), this);
        }
        public void SetAsFirstSibling() => SetSiblingIndex(0);
        public void SetAsLastSibling() => SetSiblingIndex(int.MaxValue);
    }
}
