using UnityEngine;
using Xunit;

namespace VikingColonies.Tests
{
    /// <summary>
    /// The game's network store and messages as the mod relies on them: what a package holds comes back in order,
    /// a ZDO key set by name is read by its hash, and a routed call reaches the handler its object registered.
    /// </summary>
    public class GameStubTests2
    {
        [Fact]
        public void PackageReadsBackWhatWasWritten()
        {
            var inner = new ZPackage();
            inner.Write("inner");
            var pkg = new ZPackage();
            pkg.Write(7);
            pkg.Write(123456789012L);
            pkg.Write("Ragnar");
            pkg.Write(new Vector3(1f, 2f, 3f));
            pkg.Write(new ZDOID(42L, 9u));
            pkg.Write(true);
            pkg.Write(inner);

            var read = new ZPackage(pkg.GetArray());
            Assert.Equal(7, read.ReadInt());
            Assert.Equal(123456789012L, read.ReadLong());
            Assert.Equal("Ragnar", read.ReadString());
            Assert.Equal(new Vector3(1f, 2f, 3f), read.ReadVector3());
            Assert.Equal(new ZDOID(42L, 9u), read.ReadZDOID());
            Assert.True(read.ReadBool());
            Assert.Equal("inner", read.ReadPackage().ReadString());
            Assert.Throws<System.IO.EndOfStreamException>(() => read.ReadInt());
        }

        [Fact]
        public void ZdoKeyByNameIsTheKeyByHash()
        {
            var zdo = new ZDO(new ZDOID(1L, 1u), Vector3.zero);
            zdo.Set("text", "hello");
            zdo.Set(ZDOVars.s_health, 12.5f);
            zdo.Set("vc_by", new ZDOID(5L, 6u));

            Assert.Equal("hello", zdo.GetString(ZDOVars.s_text));
            Assert.Equal(12.5f, zdo.GetFloat("health"));
            Assert.Equal("fallback", zdo.GetString("missing", "fallback"));
            Assert.Equal(new ZDOID(5L, 6u), zdo.GetZDOID("vc_by"));

            var pkg = new ZPackage();
            zdo.Serialize(pkg);
            var copy = new ZDO();
            copy.Deserialize(new ZPackage(pkg.GetArray()));
            Assert.Equal("hello", copy.GetString("text"));
        }

        [Fact]
        public void RoutedCallReachesTheObjectsHandler()
        {
            // The world's own singletons (when a world is loaded) come back after this test's.
            ZNet wasNet = ZNet.instance;
            ZNetScene wasScene = ZNetScene.instance;
            ZRoutedRpc wasRpc = ZRoutedRpc.instance;
            ZDOMan wasZdos = ZDOMan.instance;
            var root = new GameObject("net");
            root.AddComponent<ZNet>();
            root.AddComponent<ZNetScene>();
            var thing = new GameObject("Thing");
            ZNetView view = thing.AddComponent<ZNetView>();
            string got = null;
            int count = 0;
            long from = -1;
            view.Register<string, int>("RPC_Tell", (sender, text, n) => { got = text; count = n; from = sender; });

            view.InvokeRPC("RPC_Tell", "wood", 3);

            Assert.True(view.IsValid() && view.IsOwner());
            Assert.Equal("wood", got);
            Assert.Equal(3, count);
            Assert.Equal(ZNet.GetUID(), from);
            Object.DestroyImmediate(thing);
            Object.DestroyImmediate(root);
            ZNet.instance = wasNet;
            ZNetScene.instance = wasScene;
            ZRoutedRpc.instance = wasRpc;
            ZDOMan.instance = wasZdos;
        }
    }
}
