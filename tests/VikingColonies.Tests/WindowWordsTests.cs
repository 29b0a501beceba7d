using System.IO;
using System.Linq;
using BepInEx;
using Jotunn.Managers;
using UnityEngine;
using VikingColonies.Buildings;
using Xunit;

namespace VikingColonies.Tests
{
    [Collection("World")]
    public class WindowWordsTests
    {
        public WindowWordsTests(StartedWorld world)
        {
        }

        // The plug-in started as the host starts it (the started world), a Town Hall placed in it, and its
        // window opened as the mod opens it: every text it shows is English (no "$vc_" key, no
        // "[vc_" unknown key, no unfilled "{0}").
        [Fact]
        public void TownHallWindowShowsEnglishWords()
        {
            // Placed away from the other tests' colonies in the started world, the player walked up to it.
            Transform player = Player.m_localPlayer.transform;
            Vector3 was = player.position;
            try
            {
                Assert.True(CommandManager.Instance.TryRun("vc_place townhall 0 -200 30"));
                HostLoop.Frame();
                var hall = ColonyBuilding.All.First(b => b != null && b.IsTownHall && b.transform.position.x < -100f);
                player.position = hall.transform.position + new Vector3(0f, 0f, -8f);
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
                player.position = was;
            }
        }
    }
}
