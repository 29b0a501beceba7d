using UnityEngine;
using Xunit;

namespace VikingColonies.Tests
{
    /// <summary>
    /// The game's behaviour the mod's rules rest on: chests that stack, fill up and refuse what doesn't fit; texts
    /// looked up by their "$key"; the day and night worked out from the game time; and things that only the right
    /// tool breaks.
    /// </summary>
    public class GameStubTests
    {
        private static ItemDrop.ItemData Wood(int stack)
        {
            var item = new ItemDrop.ItemData { m_stack = stack };
            item.m_shared.m_name = "$item_wood";
            item.m_shared.m_maxStackSize = 50;
            return item;
        }

        [Fact]
        public void InventoryStacksFillsSlotsAndRefusesWhatDoesNotFit()
        {
            var chest = new Inventory("chest", null, 2, 1);

            Assert.True(chest.AddItem(Wood(30)));
            Assert.True(chest.AddItem(Wood(30)));
            Assert.Equal(60, chest.CountItems("$item_wood"));
            Assert.Equal(2, chest.NrOfItems());
            Assert.False(chest.HaveEmptySlot());

            // 40 more would fit, 41 would not: a refused item leaves the chest as it was.
            Assert.False(chest.AddItem(Wood(41)));
            Assert.Equal(60, chest.CountItems("$item_wood"));

            chest.RemoveItem("$item_wood", 45);
            Assert.Equal(15, chest.CountItems("$item_wood"));
            Assert.Equal(1, chest.NrOfItems());
        }

        [Fact]
        public void LocalizeReplacesEachKeyWithItsText()
        {
            var words = Localization.instance;
            words.AddWord("vc_test_hall", "mead hall");
            words.AddWord("vc_test_count", "$1 settlers");

            Assert.Equal("The mead hall is [vc_test_none]", words.Localize("The $vc_test_hall is $vc_test_none"));
            Assert.Equal("3 settlers", words.Localize("$vc_test_count", "3"));
            Assert.Equal("no key here", words.Localize("no key here"));
        }

        [Fact]
        public void DayAndNightFollowTheGameTime()
        {
            // The world's own singletons (when a world is loaded) come back after this test's.
            ZNet wasNet = ZNet.instance;
            EnvMan wasEnv = EnvMan.instance;
            ZRoutedRpc wasRpc = ZRoutedRpc.instance;
            ZDOMan wasZdos = ZDOMan.instance;
            var root = new GameObject("world");
            ZNet net = root.AddComponent<ZNet>();
            EnvMan env = root.AddComponent<EnvMan>();
            try
            {
                net.SetNetTime(env.m_dayLengthSec * 2.5);
                Assert.Equal(2, env.GetDay());
                Assert.Equal(0.5f, env.GetDayFraction(), 3);
                Assert.True(EnvMan.IsDay());

                net.SetNetTime(env.m_dayLengthSec * 2.9);
                Assert.True(EnvMan.IsNight());
                net.SetNetTime(env.m_dayLengthSec * 3.1);
                Assert.True(EnvMan.IsNight());
                Assert.Equal(3, env.GetDay());
            }
            finally
            {
                Object.DestroyImmediate(env);
                Object.DestroyImmediate(net);
                Object.DestroyImmediate(root);
                ZNet.instance = wasNet;
                EnvMan.instance = wasEnv;
                ZRoutedRpc.instance = wasRpc;
                ZDOMan.instance = wasZdos;
            }
        }

        [Fact]
        public void BrainWalksItsCharacterStraightToThePointAtItsSpeed()
        {
            // Away from the started world's buildings (when a world is loaded), on its ground.
            var start = new Vector3(-400f, 0f, 0f);
            start.y = ZoneSystem.instance != null ? ZoneSystem.instance.GetGroundHeight(start) : 0f;
            var go = new GameObject("walker");
            go.transform.position = start;
            var body = go.AddComponent<Character>();
            body.m_speed = 4f;
            var brain = go.AddComponent<BaseAI>();
            var target = start + new Vector3(0f, 0f, 20f);

            // 20 m at 4 m/s: on the way after 3 s, there after 6 s.
            bool there = false;
            for (float t = 0f; t < 3f; t += HostLoop.FrameStep)
            {
                there = brain.MoveTo(HostLoop.FrameStep, target, 0.5f, false);
                HostLoop.Frame();
            }
            Assert.False(there);
            Assert.InRange(go.transform.position.z, 11f, 13f);
            Assert.Equal(start.x, go.transform.position.x, 3);
            for (float t = 0f; t < 3f && !there; t += HostLoop.FrameStep)
            {
                there = brain.MoveTo(HostLoop.FrameStep, target, 0.5f, false);
                HostLoop.Frame();
            }
            Assert.True(there);
            Assert.True(Vector3.Distance(go.transform.position, target) <= 0.6f);
            Object.DestroyImmediate(go);
        }

        [Fact]
        public void ThingsBreakOnlyUnderTheirToolTier()
        {
            var stone = new GameObject("rock").AddComponent<Destructible>();
            stone.m_health = 10f;
            stone.m_minToolTier = 2;

            var weak = new HitData { m_toolTier = 1 };
            weak.m_damage.m_pickaxe = 50f;
            stone.Damage(weak);
            Assert.Equal(10f, stone.GetHealth());

            var strong = new HitData { m_toolTier = 2 };
            strong.m_damage.m_pickaxe = 6f;
            stone.Damage(strong);
            Assert.Equal(4f, stone.GetHealth());
            stone.Damage(strong);
            Assert.True(stone.GetHealth() <= 0f);
        }
    }
}
