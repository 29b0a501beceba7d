/*
 * Checks the words and starts one of three fire tests from StandFireTest as a coroutine on the
 * plugin, returning at once. Every path first needs a local player in a test world. The tame path
 * takes no further words, and the post path needs a site within 60 m whose building carries a
 * WatchtowerModule. Any other first word names a construction site within 60 m.
 */
using Jotunn.Entities;
using UnityEngine;
using VikingColonies.Buildings;
using VikingColonies.Construction;
using VikingColonies.Core;

namespace VikingColonies.DevTools
{
    /// <summary>
    /// Starts the fire tests in test worlds (<c>vc_standfire</c>): <c>vc_standfire &lt;hut&gt;</c> — a fire pit
    /// beside a site within 60 m, watched while that site is built; <c>vc_standfire tame</c> — a tame Boar in front
    /// of the hero with a fire pit beside it, petted by a settler; <c>vc_standfire post &lt;tower&gt;</c> — a
    /// Watchtower's guard holding a post with a fire pit beside it.
    /// </summary>
    internal sealed class StandFireCommand : ConsoleCommand
    {
        public override string Name => "vc_standfire";
        public override string Help =>
            "VikingColonies (test worlds): vc_standfire <hut word>: a fire pit 1 m outside the corner of that " +
            "hut's site, then until the site is built checks that its builder never stands still inside the " +
            "fire's reach. 'vc_standfire tame': a tame Boar in front of you with a fire pit beside it, petted by " +
            "a settler of the nearest colony. 'vc_standfire post <tower word>': that Watchtower's guard holding " +
            "a post in front of it, then a fire pit by the post. Takes what it made away after.";
        public override bool IsCheat => true;

        public override void Run(string[] args)
        {
            Player player = Player.m_localPlayer;
            if (player == null || ZNet.instance == null || !TestWorlds.IsTestWorld(ZNet.instance.GetWorldName()))
            { BuildCommand.Print("vc_standfire: test worlds only"); return; }
            // The keywords are matched exactly, case included, and before any site lookup, so tame
            // and post are never read as hut words.
            if (args.Length > 0 && args[0] == "tame")
            {
                Plugin.Instance.StartCoroutine(StandFireTest.Tame(player));
                return;
            }
            // The word post with no tower word falls to the site lookup below, which then looks
            // for a site named post.
            if (args.Length > 1 && args[0] == "post")
            {
                // the named site within 60 m, which must be a Watchtower
                ConstructionModule tower = BuildCommand.Named(player, args[1], 60f);
                // Checks that the site exists, that it has a building, and that the building
                // carries a WatchtowerModule; the test then runs on the building, not on the site.
                if (tower == null || tower.Building == null
                    || tower.Building.GetComponent<Buildings.WatchtowerModule>() == null)
                { BuildCommand.Print("vc_standfire: no such Watchtower within 60 m"); return; }
                Plugin.Instance.StartCoroutine(StandFireTest.Post(tower.Building));
                return;
            }
            // With no words at all, site stays null and the no-such-site message prints.
            ConstructionModule site = args.Length > 0 ? BuildCommand.Named(player, args[0], 60f) : null;
            if (site == null)
            {
                BuildCommand.Print("vc_standfire: no such site within 60 m");
                return;
            }
            Plugin.Instance.StartCoroutine(StandFireTest.Run(site));
        }
    }
}
