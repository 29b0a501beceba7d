// The engine stand-in's own helper (no Unity type): the copying behind Object.Instantiate - a new hierarchy with the
// same components, field values copied (all fields of the stand-ins' classes, the public ones of the mod's) and
// references inside the copied hierarchy pointing to the copies.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    internal static class GameObjectCloner
    {
        private const BindingFlags Flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;

        private static readonly Dictionary<Type, List<FieldInfo>> fieldCache = new Dictionary<Type, List<FieldInfo>>();

        /// <summary>Builds the copy (no script told yet); map gets original -> copy for every object and component.</summary>
        internal static GameObject Clone(GameObject source, Dictionary<Object, Object> map)
        {
            var clone = Build(source, null, map);
            foreach (var pair in new List<KeyValuePair<Object, Object>>(map))
                if (pair.Key is Component original && !(original is Transform)) CopyFields(original, (Component)pair.Value, map);
            return clone;
        }

        private static GameObject Build(GameObject source, Transform parent, Dictionary<Object, Object> map)
        {
            var go = new GameObject(source.name, true);
            go.SetActive(source.activeSelf);
            go.layer = source.layer;
            go.tag = source.tag;
            go.isStatic = source.isStatic;
            go.hideFlags = source.hideFlags;
            if (source.transform is RectTransform) go.AddComponent<RectTransform>();
            var t = go.transform;
            CopyFields(source.transform, t, map);
            t.localPosition = source.transform.localPosition;
            t.localRotation = source.transform.localRotation;
            t.localScale = source.transform.localScale;
            t.SetParentRaw(parent);
            map[source] = go;
            map[source.transform] = t;
            foreach (var c in source.components)
            {
                if (c.destroyed || c is Transform) continue;
                var copy = go.AddComponent(c.GetType());
                if (c is Behaviour b) ((Behaviour)copy).SetEnabledRaw(b.enabled);
                map[c] = copy;
            }
            foreach (var child in source.transform.children)
                if (!child.destroyed) Build(child.gameObject, t, map);
            return go;
        }

        /// <summary>Ends the building: scripts of the active part get Awake and OnEnable.</summary>
        internal static void Activate(GameObject root)
        {
            var all = new List<GameObject>();
            Collect(root.transform, all);
            foreach (var go in all) go.building = false;
            foreach (var go in all)
            {
                var active = go.activeInHierarchy;
                go.activeNotified = active;
                if (!active) continue;
                foreach (var c in go.components.ToArray())
                    if (c is MonoBehaviour mb && !mb.destroyed && !go.destroyed) mb.HierarchyActiveChanged(true);
            }
        }

        private static void Collect(Transform t, List<GameObject> all)
        {
            all.Add(t.gameObject);
            foreach (var child in t.children) Collect(child, all);
        }

        private static List<FieldInfo> FieldsOf(Type type)
        {
            if (fieldCache.TryGetValue(type, out var list)) return list;
            list = new List<FieldInfo>();
            for (var t = type; t != null && t != typeof(MonoBehaviour) && t != typeof(Behaviour) && t != typeof(Component) && t != typeof(Transform) && t != typeof(Object); t = t.BaseType)
            {
                // The stand-ins' own classes copy every field (their Awake sets up the running state again); the
                // mod's classes copy what the engine serializes: public fields, not [NonSerialized], not readonly.
                var standIn = t.Assembly == typeof(Object).Assembly;
                foreach (var f in t.GetFields(Flags))
                {
                    if (f.IsLiteral || f.IsInitOnly && f.FieldType.IsValueType) continue;
                    if (typeof(Delegate).IsAssignableFrom(f.FieldType)) continue;
                    // Private fields marked [SerializeField] are skipped here, though Unity's
                    // Instantiate copies them.
                    if (!standIn && (!f.IsPublic || f.IsDefined(typeof(NonSerializedAttribute), false) || f.IsInitOnly)) continue;
                    list.Add(f);
                }
            }
            fieldCache[type] = list;
            return list;
        }

        internal static void CopyFields(Component original, Component copy, Dictionary<Object, Object> map)
        {
            foreach (var f in FieldsOf(original.GetType()))
                f.SetValue(copy, CopyValue(f.GetValue(original), map));
        }

        private static readonly MethodInfo MemberwiseCopy = typeof(object).GetMethod("MemberwiseClone", BindingFlags.NonPublic | BindingFlags.Instance);

        private static bool IsSerializedClass(Type type) =>
            type != null && type.IsClass && !typeof(Object).IsAssignableFrom(type) && type.IsDefined(typeof(SerializableAttribute), false);

        private static object CopyValue(object value, Dictionary<Object, Object> map)
        {
            switch (value)
            {
                case null:
                    return null;
                case Object o:
                    return map.TryGetValue(o, out var mapped) ? mapped : o;
                case string _:
                    return value;
                case Array array:
                {
                    var copy = (Array)array.Clone();
                    if (typeof(Object).IsAssignableFrom(array.GetType().GetElementType()) || IsSerializedClass(array.GetType().GetElementType()))
                        for (var i = 0; i < copy.Length; i++) copy.SetValue(CopyValue(copy.GetValue(i), map), i);
                    return copy;
                }
            }
            var type = value.GetType();
            // A [Serializable] class held in a field is the engine's own copy in the clone, not shared with the original.
            if (IsSerializedClass(type))
            {
                var copy = MemberwiseCopy.Invoke(value, null);
                foreach (var f in type.GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance))
                    if (!f.IsInitOnly) f.SetValue(copy, CopyValue(f.GetValue(value), map));
                return copy;
            }
            if (!type.IsGenericType) return value;
            var definition = type.GetGenericTypeDefinition();
            if (definition == typeof(List<>))
            {
                var source = (IList)value;
                var copy = (IList)Activator.CreateInstance(type, source.Count);
                foreach (var item in source) copy.Add(CopyValue(item, map));
                return copy;
            }
            // Unity does not serialize dictionaries or hash sets, so its clone keeps the field's
            // initial value; here the entries are copied over, and their keys and values are not
            // mapped to the copies.
            if (definition == typeof(Dictionary<,>) || definition == typeof(HashSet<>))
            {
                try
                {
                    var copy = Activator.CreateInstance(type);
                    if (value is IDictionary dict)
                    {
                        var target = (IDictionary)copy;
                        foreach (DictionaryEntry e in dict) target[e.Key] = e.Value;
                    }
                    else
                    {
                        var add = type.GetMethod("Add");
                        foreach (var item in (IEnumerable)value) add.Invoke(copy, new[] { item });
                    }
                    return copy;
                }
                catch (Exception)
                {
                    return value;
                }
            }
            // Other values, such as instances of classes without [Serializable], are shared by
            // reference with the original here; Unity does not serialize those, so its clone keeps
            // the field's initial value.
            return value;
        }
    }
}
