using System.IO;
using System.Linq;
using BepInEx;
using Jotunn.Managers;
using UnityEngine;
using VikingColonies.Buildings;
using Xunit;

namespace VikingColonies.Tests
{
    public class WindowWordsTests
    {
        // The plug-in started as the host starts it, a Town Hall placed in a test world, and its
        // window opened as the mod opens it: every text it shows is English (no "$vc_" key, no
        // "[vc_" unknown key, no unfilled "{0}").
        [Fact]
        public void TownHallWindowShowsEnglishWords()
        {
            Directory.CreateDirectory(Paths.ConfigPath);
            var go = new GameObject(Plugin.PluginGuid);
            try
            {
                go.AddComponent<Plugin>();
                Host.GameStart.LoadWorld("VCTestFlat");
                HostLoop.Run(2 * HostLoop.FrameStep);

                Assert.True(CommandManager.Instance.TryRun("vc_place townhall"));
                HostLoop.Frame();
                var hall = ColonyBuilding.All.First(b => b != null && b.IsTownHall);
                Gui.Windows.TownHall.Open(hall);
                HostLoop.Frame();

                string shown = Gui.Windows.TownHall.TextForTest();
                Assert.Contains("Chieftain's Camp", shown);
                Assert.DoesNotContain("$vc_", shown);
                Assert.DoesNotContain("[vc_", shown);
                Assert.DoesNotContain("{0}", shown);
            }
            finally
            {
                Gui.Windows.TownHall.Close();
                UnityEngine.Object.DestroyImmediate(go);
            }
        }
    }
}
