// Stand-in for UnityEngine.GameObject: a named object holding components, with a transform, active flag, tag and layer.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class GameObject : Object
    {
        private static readonly List<GameObject> live = new List<GameObject>();

        internal readonly List<Component> components = new List<Component>();
        private Transform ownTransform;
        private bool active = true;
        /// <summary>activeInHierarchy as the scripts were last told (OnEnable/OnDisable).</summary>
        internal bool activeNotified;
        /// <summary>Set while a clone is being put together: no Awake until it is done.</summary>
        internal bool building;

        public GameObject() : this("New Game Object") { }

        public GameObject(string name) : this(name, Array.Empty<Type>()) { }

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            var rect = Array.IndexOf(components, typeof(RectTransform)) >= 0;
            ownTransform = rect ? new RectTransform() : new Transform();
            ownTransform.gameObject = this;
            ownTransform.name = name;
            this.components.Add(ownTransform);
            live.Add(this);
            activeNotified = true;
            foreach (var type in components)
                if (type != typeof(Transform) && type != typeof(RectTransform)) AddComponent(type);
        }

        internal GameObject(string name, bool building) : this(name)
        {
            this.building = building;
        }

        internal static List<GameObject> LiveObjects()
        {
            live.RemoveAll(g => g.destroyed);
            return new List<GameObject>(live);
        }

        public override string name
        {
            get => base.name;
            set => base.name = value;
        }

        public GameObject gameObject => this;

        public Transform transform => ownTransform;

        public int layer { get; set; }

        /// <summary>
        /// Any string is accepted here; Unity throws when this is set to a tag that is not defined.
        /// </summary>
        public string tag { get; set; } = "Untagged";

        public bool isStatic { get; set; }

        public bool activeSelf => active;

        public bool activeInHierarchy
        {
            get
            {
                for (var t = ownTransform; t != null; t = t.parent)
                    if (!t.gameObject.active) return false;
                return true;
            }
        }

        public void SetActive(bool value)
        {
            if (active == value) return;
            active = value;
            Physics.Touched(ownTransform);
            RefreshActive();
        }

        /// <summary>Tells the scripts under this object whose activeInHierarchy changed (Awake/OnEnable/OnDisable).</summary>
        internal void RefreshActive()
        {
            if (destroyed || building) return;
            var now = activeInHierarchy;
            if (now != activeNotified)
            {
                activeNotified = now;
                foreach (var c in components.ToArray())
                    if (c is MonoBehaviour mb && !mb.destroyed) mb.HierarchyActiveChanged(now);
            }
            foreach (var child in ownTransform.children.ToArray()) child.gameObject.RefreshActive();
        }

        /// <summary>
        /// Only the strings are compared here; Unity reports a tag that is not defined as an error.
        /// </summary>
        public bool CompareTag(string tag) => this.tag == tag;

        // ---- Components ----

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type componentType)
        {
            if (componentType == typeof(Transform)) return ownTransform;
            if (componentType == typeof(RectTransform))
            {
                if (!(ownTransform is RectTransform)) ReplaceTransform(new RectTransform());
                return ownTransform;
            }
            // A UI graphic requires a RectTransform: the object gets one with it.
            if (typeof(UnityEngine.UI.Graphic).IsAssignableFrom(componentType) && !(ownTransform is RectTransform))
                ReplaceTransform(new RectTransform());
            // [RequireComponent] on the type is not read here, so the components it names are not
            // added, as Unity would add them.
            var component = (Component)Activator.CreateInstance(componentType, true);
            component.gameObject = this;
            components.Add(component);
            if (component is Collider collider) Physics.Register(collider);
            if (component is MonoBehaviour mb)
            {
                HostLoop.Register(mb);
                if (!building && activeInHierarchy) mb.HierarchyActiveChanged(true);
            }
            return component;
        }

        /// <summary>Puts a transform of another kind (RectTransform) in place of the plain one.</summary>
        internal void ReplaceTransform(Transform replacement)
        {
            var old = ownTransform;
            replacement.gameObject = this;
            replacement.CopyHierarchyFrom(old);
            components[components.IndexOf(old)] = replacement;
            ownTransform = replacement;
            old.destroyed = true;
        }

        public T GetComponent<T>()
        {
            foreach (var c in components)
                if (!c.destroyed && c is T found) return found;
            return default;
        }

        public Component GetComponent(Type type)
        {
            foreach (var c in components)
                if (!c.destroyed && type.IsInstanceOfType(c)) return c;
            return null;
        }

        public Component GetComponent(string type)
        {
            foreach (var c in components)
                if (!c.destroyed && (c.GetType().Name == type || c.GetType().FullName == type)) return c;
            return null;
        }

        public bool TryGetComponent<T>(out T component)
        {
            component = GetComponent<T>();
            return component != null;
        }

        public bool TryGetComponent(Type type, out Component component)
        {
            component = GetComponent(type);
            return component != null;
        }

        public T[] GetComponents<T>()
        {
            var list = new List<T>();
            GetComponents(list);
            return list.ToArray();
        }

        public void GetComponents<T>(List<T> results)
        {
            results.Clear();
            foreach (var c in components)
                if (!c.destroyed && c is T found) results.Add(found);
        }

        public Component[] GetComponents(Type type)
        {
            var list = new List<Component>();
            foreach (var c in components)
                if (!c.destroyed && type.IsInstanceOfType(c)) list.Add(c);
            return list.ToArray();
        }

        public void GetComponents(Type type, List<Component> results)
        {
            results.Clear();
            results.AddRange(GetComponents(type));
        }

        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);

        public T GetComponentInChildren<T>(bool includeInactive)
        {
            var list = new List<T>();
            CollectInChildren(ownTransform, includeInactive, list, true);
            return list.Count > 0 ? list[0] : default;
        }

        public Component GetComponentInChildren(Type type) => GetComponentInChildren(type, false);

        public Component GetComponentInChildren(Type type, bool includeInactive)
        {
            foreach (var c in GetComponentsInChildren<Component>(includeInactive))
                if (type.IsInstanceOfType(c)) return c;
            return null;
        }

        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var list = new List<T>();
            CollectInChildren(ownTransform, includeInactive, list, false);
            return list.ToArray();
        }

        public void GetComponentsInChildren<T>(List<T> results) => GetComponentsInChildren(false, results);

        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results)
        {
            results.Clear();
            CollectInChildren(ownTransform, includeInactive, results, false);
        }

        public Component[] GetComponentsInChildren(Type type) => GetComponentsInChildren(type, false);

        public Component[] GetComponentsInChildren(Type type, bool includeInactive)
        {
            var list = new List<Component>();
            foreach (var c in GetComponentsInChildren<Component>(includeInactive))
                if (type.IsInstanceOfType(c)) list.Add(c);
            return list.ToArray();
        }

        // The object asked is searched even while it is itself switched off (a hidden button's face text is
        // found); below it, switched-off children are skipped unless includeInactive.
        private static bool CollectInChildren<T>(Transform t, bool includeInactive, List<T> results, bool firstOnly, bool root = true)
        {
            if (!includeInactive && !root && !t.gameObject.active) return false;
            foreach (var c in t.gameObject.components)
            {
                if (c.destroyed || !(c is T found)) continue;
                results.Add(found);
                if (firstOnly) return true;
            }
            foreach (var child in t.children)
                if (!child.gameObject.destroyed && CollectInChildren(child, includeInactive, results, firstOnly, false)) return true;
            return false;
        }

        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);

        public T GetComponentInParent<T>(bool includeInactive)
        {
            for (var t = ownTransform; t != null; t = t.parent)
            {
                if (!includeInactive && !t.gameObject.active) continue;
                var found = t.gameObject.GetComponent<T>();
                if (found != null) return found;
            }
            return default;
        }

        public Component GetComponentInParent(Type type) => GetComponentInParent(type, false);

        public Component GetComponentInParent(Type type, bool includeInactive)
        {
            for (var t = ownTransform; t != null; t = t.parent)
            {
                if (!includeInactive && !t.gameObject.active) continue;
                var found = t.gameObject.GetComponent(type);
                if (found != null) return found;
            }
            return null;
        }

        public T[] GetComponentsInParent<T>() => GetComponentsInParent<T>(false);

        public T[] GetComponentsInParent<T>(bool includeInactive)
        {
            var list = new List<T>();
            GetComponentsInParent(includeInactive, list);
            return list.ToArray();
        }

        public void GetComponentsInParent<T>(bool includeInactive, List<T> results)
        {
            results.Clear();
            for (var t = ownTransform; t != null; t = t.parent)
            {
                if (!includeInactive && !t.gameObject.active) continue;
                foreach (var c in t.gameObject.components)
                    if (!c.destroyed && c is T found) results.Add(found);
            }
        }

        // ---- Messages ----

        public void SendMessage(string methodName) => SendMessage(methodName, null, SendMessageOptions.RequireReceiver);

        public void SendMessage(string methodName, object value) => SendMessage(methodName, value, SendMessageOptions.RequireReceiver);

        public void SendMessage(string methodName, SendMessageOptions options) => SendMessage(methodName, null, options);

        /// <summary>
        /// options is not used here; with RequireReceiver, Unity reports an error when no script
        /// receives the message.
        /// </summary>
        public void SendMessage(string methodName, object value, SendMessageOptions options)
        {
            foreach (var c in components.ToArray())
                if (c is MonoBehaviour mb && !mb.destroyed) ScriptMessages.Send(mb, methodName, value);
        }

        public void BroadcastMessage(string methodName) => BroadcastMessage(methodName, null, SendMessageOptions.RequireReceiver);

        public void BroadcastMessage(string methodName, object parameter) => BroadcastMessage(methodName, parameter, SendMessageOptions.RequireReceiver);

        /// <summary>
        /// options is not used here either.
        /// </summary>
        public void BroadcastMessage(string methodName, object parameter, SendMessageOptions options)
        {
            foreach (var mb in GetComponentsInChildren<MonoBehaviour>()) ScriptMessages.Send(mb, methodName, parameter);
        }

        public void SendMessageUpwards(string methodName, object value = null, SendMessageOptions options = SendMessageOptions.RequireReceiver)
        {
            for (var t = ownTransform; t != null; t = t.parent) t.gameObject.SendMessage(methodName, value, options);
        }

        // ---- Finding ----

        public static GameObject Find(string name)
        {
            if (name == null) return null;
            if (name.Contains("/"))
            {
                var parts = name.TrimStart('/').Split(new[] { '/' }, 2);
                foreach (var go in LiveObjects())
                {
                    if (go.transform.parent != null || go.name != parts[0] || !go.activeInHierarchy) continue;
                    var found = go.transform.Find(parts[1]);
                    if (found != null && found.gameObject.activeInHierarchy) return found.gameObject;
                }
                return null;
            }
            foreach (var go in LiveObjects())
                if (go.name == name && go.activeInHierarchy) return go;
            return null;
        }

        public static GameObject FindWithTag(string tag) => FindGameObjectWithTag(tag);

        /// <summary>
        /// A tag that is not defined gives null here; Unity throws for it.
        /// </summary>
        public static GameObject FindGameObjectWithTag(string tag)
        {
            foreach (var go in LiveObjects())
                if (go.tag == tag && go.activeInHierarchy) return go;
            return null;
        }

        /// <summary>
        /// A tag that is not defined gives an empty array here; Unity throws for it.
        /// </summary>
        public static GameObject[] FindGameObjectsWithTag(string tag)
        {
            var list = new List<GameObject>();
            foreach (var go in LiveObjects())
                if (go.tag == tag && go.activeInHierarchy) list.Add(go);
            return list.ToArray();
        }

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            go.AddComponent<MeshFilter>();
            go.AddComponent<MeshRenderer>();
            switch (type)
            {
                case PrimitiveType.Sphere: go.AddComponent<SphereCollider>(); break;
                case PrimitiveType.Capsule: go.AddComponent<CapsuleCollider>(); break;
                case PrimitiveType.Cylinder: go.AddComponent<CapsuleCollider>(); break;
                // Plane and Quad also get a BoxCollider here; Unity gives them a MeshCollider.
                default: go.AddComponent<BoxCollider>(); break;
            }
            return go;
        }

        // ---- Destroying ----

        internal override void DestroyNow()
        {
            if (destroyed) return;
            Physics.Touched(ownTransform);
            var all = new List<GameObject>();
            Collect(ownTransform, all);
            foreach (var go in all)
                foreach (var c in go.components)
                    if (c is MonoBehaviour mb && !mb.destroyed) mb.NotifyDisabled();
            foreach (var go in all)
                foreach (var c in go.components.ToArray())
                    if (c is MonoBehaviour mb && !mb.destroyed) mb.NotifyDestroyed();
            ownTransform.SetParentRaw(null);
            foreach (var go in all)
            {
                foreach (var c in go.components) c.destroyed = true;
                go.destroyed = true;
            }
        }

        private static void Collect(Transform t, List<GameObject> all)
        {
            all.Add(t.gameObject);
            foreach (var child in t.children) Collect(child, all);
        }
    }
}
