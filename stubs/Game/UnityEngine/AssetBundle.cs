// Stand-in for UnityEngine.AssetBundle: bundles are not read here; loading gives an empty bundle holding no assets.
using System;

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

        public T LoadAsset<T>(string name) where T : Object => null;

        public Object LoadAsset(string name) => null;

        public Object LoadAsset(string name, Type type) => null;

        public T[] LoadAllAssets<T>() where T : Object => new T[0];

        public Object[] LoadAllAssets() => new Object[0];

        public void Unload(bool unloadAllLoadedObjects) => destroyed = true;
    }
}
