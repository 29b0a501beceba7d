// Stand-in for UnityEngine.Resources: no asset files; FindObjectsOfTypeAll answers the live objects, inactive ones too,
// and the loaded meshes, materials, textures... made so far.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object
        {
            var list = new List<T>(Object.FindObjectsOfType<T>(true));
            foreach (var o in Object.LiveAssets())
                if (o is T t) list.Add(t);
            return list.ToArray();
        }

        public static Object[] FindObjectsOfTypeAll(Type type)
        {
            var list = new List<Object>(Object.FindObjectsOfType(type, true));
            foreach (var o in Object.LiveAssets())
                if (type.IsInstanceOfType(o)) list.Add(o);
            return list.ToArray();
        }

        /// <summary>Built-in assets are blank placeholders of the asked type (a font, a sprite...).</summary>
        public static T GetBuiltinResource<T>(string path) where T : Object
        {
            var made = (T)Activator.CreateInstance(typeof(T), true);
            made.name = System.IO.Path.GetFileNameWithoutExtension(path);
            return made;
        }

        public static T Load<T>(string path) where T : Object => null;

        public static Object Load(string path) => null;

        public static AsyncOperation UnloadUnusedAssets() => new AsyncOperation();
    }
}
