/*
 * Registers a cheat console command that, only on a test world with a local player present, reads
 * an optional keep flag and starts the life test as a coroutine on the plugin's MonoBehaviour.
 */
using Jotunn.Entities;
using VikingColonies.Construction;

namespace VikingColonies.DevTools
{
    /// <summary>
    /// Console command 'vc_lifetest' (test worlds only): places a Town Hall at the player's position and checks the settlers' free time - a seat, a fire, a chat, greetings and small talk, recall and the setting. About three minutes. Removes what it made when it is done; 'vc_lifetest keep' leaves it.
    /// </summary>
    internal sealed class LifeTestCommand : ConsoleCommand
    {
        public override string Name => "vc_lifetest";

        public override string Help =>
            "VikingColonies (test worlds): place a Town Hall here and check the settlers' free time: a seat, a fire, a chat, greetings " +
            "and small talk, recall and the setting (~3 minutes). Removes what it made; 'vc_lifetest keep' leaves it.";

        public override bool IsCheat => true;

        public override void Run(string[] args)
        {
            Player local = Player.m_localPlayer;
            // The null check on ZNet.instance must come before GetWorldName; short-circuit
            // evaluation keeps that call from running when networking is absent.
            if (local == null || ZNet.instance == null || !Core.TestWorlds.IsTestWorld(ZNet.instance.GetWorldName()))
            {
                BuildCommand.Print("vc_lifetest: test worlds only");
                return;
            }
            // The match is exact and case-sensitive, so "keep" sets the flag but "Keep" does not;
            // null or empty args leave it false.
            bool keep = args != null && System.Linq.Enumerable.Any(args, a => a == "keep");
            UnityEngine.MonoBehaviour host = Plugin.Instance;
            // Run returns at once while the test advances over frames on the plugin object, so
            // that object going away ends the test.
            host.StartCoroutine(DevTools.LifeTest.Guarded(DevTools.LifeTest.Run(local, keep)));
        }
    }
}
