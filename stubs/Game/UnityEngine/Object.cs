// Stand-in for UnityEngine.Object: a named engine object; Destroy, Instantiate and FindObjectsOfType over live objects.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Object
    {
        private static int nextInstanceId;

        private readonly int instanceId = --nextInstanceId;
        private string objectName = "";

        internal bool destroyed;

        /// <summary>Loaded objects that are neither GameObjects nor components (meshes, materials, textures...).</summary>
        private static readonly List<WeakReference<Object>> assets = new List<WeakReference<Object>>();

        public Object()
        {
            if (!(this is GameObject) && !(this is Component)) assets.Add(new WeakReference<Object>(this));
        }

        internal static List<Object> LiveAssets()
        {
            var result = new List<Object>();
            assets.RemoveAll(w => !w.TryGetTarget(out var o) || o.destroyed);
            foreach (var w in assets)
                if (w.TryGetTarget(out var o)) result.Add(o);
            return result;
        }

        public virtual string name
        {
            get => objectName;
            set => objectName = value;
        }

        public HideFlags hideFlags { get; set; }

        public int GetInstanceID() => instanceId;

        public override int GetHashCode() => instanceId;

        public override bool Equals(object other) => ReferenceEquals(this, other) || (other == null && destroyed);

        public override string ToString() => name + " (" + GetType().FullName + ")";

        private static bool IsNull(Object o) => o is null || o.destroyed;

        public static bool operator ==(Object x, Object y)
        {
            var xNull = IsNull(x);
            var yNull = IsNull(y);
            if (xNull || yNull) return xNull && yNull;
            return ReferenceEquals(x, y);
        }

        public static bool operator !=(Object x, Object y) => !(x == y);

        public static implicit operator bool(Object exists) => !IsNull(exists);

        // ---- Destroy ----

        public static void Destroy(Object obj) => Destroy(obj, 0f);

        public static void Destroy(Object obj, float t)
        {
            if (IsNull(obj)) return;
            HostLoop.ScheduleDestroy(obj, t);
        }

        public static void DestroyImmediate(Object obj) => DestroyImmediate(obj, false);

        /// <summary>
        /// allowDestroyingAssets is ignored and any live object is torn down. Unity refuses to
        /// destroy an asset unless this is true.
        /// </summary>
        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets)
        {
            if (IsNull(obj)) return;
            obj.DestroyNow();
        }

        /// <summary>Tears the object down now (OnDisable/OnDestroy for scripts, children with a GameObject).</summary>
        internal virtual void DestroyNow()
        {
            destroyed = true;
        }

        /// <summary>
        /// Empty body, so the target is left as it is. Unity moves the object to a scene that
        /// survives scene loads.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) { }

        // ---- Instantiate ----

        public static Object Instantiate(Object original) => CloneObject(original, null, false, null, null);

        public static Object Instantiate(Object original, Transform parent) => CloneObject(original, parent, false, null, null);

        public static Object Instantiate(Object original, Transform parent, bool instantiateInWorldSpace) =>
            CloneObject(original, parent, instantiateInWorldSpace, null, null);

        public static Object Instantiate(Object original, Vector3 position, Quaternion rotation) =>
            CloneObject(original, null, true, position, rotation);

        public static Object Instantiate(Object original, Vector3 position, Quaternion rotation, Transform parent) =>
            CloneObject(original, parent, true, position, rotation);

        public static T Instantiate<T>(T original) where T : Object => (T)CloneObject(original, null, false, null, null);

        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)CloneObject(original, parent, false, null, null);

        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object =>
            (T)CloneObject(original, parent, worldPositionStays, null, null);

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object =>
            (T)CloneObject(original, null, true, position, rotation);

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object =>
            (T)CloneObject(original, parent, true, position, rotation);

        private static Object CloneObject(Object original, Transform parent, bool worldPositionStays, Vector3? position, Quaternion? rotation)
        {
            if (IsNull(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject source = original as GameObject ?? (original as Component)?.gameObject;
            if (source == null)
            {
                var copy = original.CloneAsset();
                copy.name = original.name + "(Clone)";
                return copy;
            }
            var map = new Dictionary<Object, Object>(ReferenceEqualityComparer.Instance);
            var clone = GameObjectCloner.Clone(source, map);
            clone.name = source.name + "(Clone)";
            var t = clone.transform;
            var st = source.transform;
            if (position.HasValue)
            {
                t.SetParentRaw(parent);
                t.position = position.Value;
                t.rotation = rotation.Value;
            }
            else if (parent == null || worldPositionStays)
            {
                t.SetParentRaw(parent);
                t.position = st.position;
                t.rotation = st.rotation;
            }
            else
            {
                t.SetParentRaw(parent);
            }
            GameObjectCloner.Activate(clone);
            if (original is Component c) return map.TryGetValue(c, out var mapped) ? mapped : null;
            return clone;
        }

        /// <summary>Copy of an object that is no GameObject or Component (a material, a scriptable object...).</summary>
        internal virtual Object CloneAsset()
        {
            // MemberwiseClone is shallow, so arrays, lists and other reference fields are shared
            // between the original and the copy. Unity's Instantiate gives the copy its own
            // serialized data.
            var copy = (Object)MemberwiseClone();
            typeof(Object).GetField("instanceId", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)
                .SetValue(copy, --nextInstanceId);
            assets.Add(new WeakReference<Object>(copy));
            return copy;
        }

        // ---- Find ----

        public static T[] FindObjectsOfType<T>() where T : Object => Find<T>(false).ToArray();

        public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object => Find<T>(includeInactive).ToArray();

        public static Object[] FindObjectsOfType(Type type) => FindOfType(type, false).ToArray();

        public static Object[] FindObjectsOfType(Type type, bool includeInactive) => FindOfType(type, includeInactive).ToArray();

        /// <summary>
        /// sortMode is ignored, and results come in the order GameObject.LiveObjects yields them.
        /// Unity sorts them by instance ID when that mode is asked for.
        /// </summary>
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object => Find<T>(false).ToArray();

        public static T[] FindObjectsByType<T>(FindObjectsInactive findObjectsInactive, FindObjectsSortMode sortMode) where T : Object =>
            Find<T>(findObjectsInactive == FindObjectsInactive.Include).ToArray();

        public static Object[] FindObjectsByType(Type type, FindObjectsSortMode sortMode) => FindOfType(type, false).ToArray();

        public static Object[] FindObjectsByType(Type type, FindObjectsInactive findObjectsInactive, FindObjectsSortMode sortMode) =>
            FindOfType(type, findObjectsInactive == FindObjectsInactive.Include).ToArray();

        public static T FindObjectOfType<T>() where T : Object => First(Find<T>(false));

        public static T FindObjectOfType<T>(bool includeInactive) where T : Object => First(Find<T>(includeInactive));

        public static Object FindObjectOfType(Type type) => First(FindOfType(type, false));

        public static T FindAnyObjectByType<T>() where T : Object => First(Find<T>(false));

        public static T FindAnyObjectByType<T>(FindObjectsInactive findObjectsInactive) where T : Object =>
            First(Find<T>(findObjectsInactive == FindObjectsInactive.Include));

        public static T FindFirstObjectByType<T>() where T : Object => First(Find<T>(false));

        public static T FindFirstObjectByType<T>(FindObjectsInactive findObjectsInactive) where T : Object =>
            First(Find<T>(findObjectsInactive == FindObjectsInactive.Include));

        public static Object FindAnyObjectByType(Type type) => First(FindOfType(type, false));

        public static Object FindFirstObjectByType(Type type) => First(FindOfType(type, false));

        private static T First<T>(List<T> list) where T : class => list.Count > 0 ? list[0] : null;

        private static List<T> Find<T>(bool includeInactive) where T : Object
        {
            var result = new List<T>();
            foreach (var o in FindOfType(typeof(T), includeInactive)) result.Add((T)o);
            return result;
        }

        private static List<Object> FindOfType(Type type, bool includeInactive)
        {
            var result = new List<Object>();
            foreach (var go in GameObject.LiveObjects())
            {
                if (go.building || (!includeInactive && !go.activeInHierarchy)) continue;
                if (type.IsInstanceOfType(go)) result.Add(go);
                foreach (var c in go.components)
                    if (!c.destroyed && type.IsInstanceOfType(c)) result.Add(c);
            }
            return result;
        }
    }
}
