// Stand-in for UnityEngine.Resources: no asset files; FindObjectsOfTypeAll answers the live objects, inactive ones too.
using System;

namespace UnityEngine
{
    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.FindObjectsOfType<T>(true);

        public static Object[] FindObjectsOfTypeAll(Type type) => Object.FindObjectsOfType(type, true);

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
