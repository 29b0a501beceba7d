/*
 * Handles vc_kill. It picks a settler run by this computer, ends their colony's first days unless
 * 'knock' is given, and optionally loads wood into their carry. It then spawns a Greydwarf 15 m
 * along the world x axis and lands one heavy slash hit on the settler, credited to that Greydwarf.
 * Both the first days and the carried wood are set before the hit, so the settler's death is
 * handled with them already in place.
 */
using System.Linq;
using UnityEngine;
using Jotunn.Entities;
using VikingColonies.Citizens;
using VikingColonies.Construction;

namespace VikingColonies.DevTools
{
    /// <summary>
    /// Dev killing: 'vc_kill NAME' has a Greydwarf kill that settler, 'vc_kill NAME WOOD' has them carry that much wood first, 'vc_kill nearest' takes whoever is
    /// closest. Their colony's first days are ended first unless 'knock' is given. Refused outside the test worlds.
    /// </summary>
    internal sealed class KillCommand : ConsoleCommand
    {
        public override string Name => "vc_kill";

        public override string Help =>
            "VikingColonies (test worlds): 'vc_kill <settler|nearest> [wood] [knock]' has a Greydwarf kill that settler, carrying that much wood first " +
            "(its colony's first days ended first, 1.8.0; with 'knock' they're kept, so a colony in its first days sees a knock-out)";

        public override bool IsCheat => true;

        public override void Run(string[] args)
        {
            if (DevHelpers.RefuseOutsideTestWorld(Name)) return;
            var player = Player.m_localPlayer;
            if (player == null || args == null || args.Length < 1) return;
            Vector3 me = player.transform.position;

            // With 'nearest', every settler is ordered by distance from the player. Otherwise the
            // first settler whose name matches, ignoring case, is taken, so duplicate names
            // resolve to whichever comes first in Citizen.All.
            Citizen who = args[0] == "nearest"
                ? Citizen.All.Where(c => c != null).OrderBy(c => Vector3.Distance(c.transform.position, me)).FirstOrDefault()
                : Citizen.All.FirstOrDefault(c => c != null && string.Equals(c.CitizenName, args[0], System.StringComparison.OrdinalIgnoreCase));
            // A settler that this peer does not own is reported as not found and left untouched.
            if (who == null || !who.IsOwner) { BuildCommand.Print($"vc_kill: no settler '{args[0]}' run by this computer"); return; }

            // A missing or unparsable wood count means none; a zero or negative count skips
            // carrying altogether.
            int wood = args.Length > 1 && int.TryParse(args[1], out var n) ? n : 0;
            // 'knock' can appear anywhere among the arguments, not only in third place.
            if (!args.Contains("knock")) DevHelpers.EndFirstDays(who.ColonyId);
            // The carry is saved straight away so the wood is stored before the hit lands.
            if (wood > 0) { who.Carry.Add("Wood", wood); who.SaveCarry(); }

            var grey = ZNetScene.instance.GetPrefab("Greydwarf");
            Vector3 from = who.transform.position + Vector3.right * 15f;
            // The spawn point is set to ground height so the Greydwarf stands on the terrain.
            from.y = ZoneSystem.instance.GetGroundHeight(from);
            Character attacker = grey != null ? UnityEngine.Object.Instantiate(grey, from, Quaternion.identity).GetComponent<Character>() : null;
            HitData hit = new HitData();
            hit.m_damage.m_slash = 10000f;
            hit.m_hitType = HitData.HitType.EnemyHit;
            // The hit lands where the settler is, not where the enemy was made.
            hit.m_point = who.transform.position;
            // If the Greydwarf prefab is not found, the hit still lands, just without an attacker.
            if (attacker != null) hit.SetAttacker(attacker);
            // The name is read before the damage, while the settler is still whole.
            string name = who.CitizenName;
            who.Body.Damage(hit);
            BuildCommand.Print($"vc_kill: a Greydwarf killed {name}{(wood > 0 ? $" (carrying {wood} wood)" : "")}");
        }
    }
}
