// Stand-in for UnityEngine.AssetBundle: bundles are not read here; a loaded bundle answers each name asked of it with a blank asset of that name (missing art is a blank placeholder).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public class AssetBundle : Object
    {
        public static AssetBundle LoadFromMemory(byte[] binary) => binary == null ? null : new AssetBundle { name = "bundle" };

        public static AssetBundle LoadFromMemory(byte[] binary, uint crc) => LoadFromMemory(binary);

        public static AssetBundle LoadFromFile(string path) => System.IO.File.Exists(path) ? new AssetBundle { name = System.IO.Path.GetFileName(path) } : null;

        public bool isStreamedSceneAssetBundle => false;

        public string[] GetAllAssetNames() => new string[0];

        public bool Contains(string name) => false;

        public T LoadAsset<T>(string name) where T : Object => (T)LoadAsset(name, typeof(T));

        public Object LoadAsset(string name) => LoadAsset(name, typeof(GameObject));

        // A blank asset named as asked, made once per name and type and kept while the bundle is loaded: a prefab is an
        // empty object held under an inactive holder (as a prefab stays out of the scene), anything else a new empty one.
        public Object LoadAsset(string name, Type type)
        {
            if (destroyed || string.IsNullOrEmpty(name) || type == null) return null;
            var key = (name, type);
            if (_loaded.TryGetValue(key, out var had) && had != null) return had;
            Object asset;
            if (type == typeof(GameObject) || type == typeof(Object))
                asset = Blank(name);
            else if (typeof(Component).IsAssignableFrom(type))
                asset = Blank(name).AddComponent(type);
            else
                asset = (Object)Activator.CreateInstance(type, true);
            asset.name = name;
            _loaded[key] = asset;
            return asset;
        }

        private readonly Dictionary<(string, Type), Object> _loaded = new Dictionary<(string, Type), Object>();
        private GameObject _holder;

        private GameObject Blank(string name)
        {
            if (_holder == null)
            {
                _holder = new GameObject(this.name + " assets");
                _holder.SetActive(false);
            }
            var go = new GameObject(name);
            go.transform.SetParent(_holder.transform, false);
            return go;
        }

        public T[] LoadAllAssets<T>() where T : Object => new T[0];

        public Object[] LoadAllAssets() => new Object[0];

        public void Unload(bool unloadAllLoadedObjects)
        {
            destroyed = true;
            if (unloadAllLoadedObjects)
                foreach (var asset in _loaded.Values) DestroyImmediate(asset);
            _loaded.Clear();
        }
    }
}
