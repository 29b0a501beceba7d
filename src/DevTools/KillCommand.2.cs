/*
 * Picks a settler run by this computer, by name or by nearness, optionally loads it with wood,
 * then spawns a Greydwarf beside it and lands one huge slash hit credited to that Greydwarf. The
 * wood is added and saved before the hit, so the death happens while the settler is carrying it.
 */
using System;
using System.Linq;
using Jotunn.Entities;
using UnityEngine;
using VikingColonies.Citizens;
using VikingColonies.Construction;

namespace VikingColonies.DevTools
{
    /// <summary>
    /// 'vc_kill' has a settler killed by the world itself - a Greydwarf - rather than
    /// removed from the colony: the event a real death produces. Aimed by hand, with
    /// what they are carrying first.
    /// </summary>
    internal sealed class KillCommand : ConsoleCommand
    {
        public override string Name => "vc_kill";

        public override string Help =>
            "VikingColonies (test worlds): 'vc_kill <settler|nearest> [wood]' has a Greydwarf kill that settler, carrying that much wood first";

        public override bool IsCheat => true;

        public override void Run(string[] args)
        {
            if (DevHelpers.RefuseOutsideTestWorld(Name)) return;

            Player player = Player.m_localPlayer;
            if (player == null || args == null || args.Length < 1) return;

            Vector3 me = player.transform.position;
            // 'nearest' takes the closest settler by straight-line distance from the player; any
            // other word matches a name, ignoring case, and the first match wins.
            Citizen citizen = args[0] == "nearest"
                ? Citizen.All.Where(c => c != null).OrderBy(c => Vector3.Distance(c.transform.position, me)).FirstOrDefault()
                : Citizen.All.FirstOrDefault(c => c != null && string.Equals(c.CitizenName, args[0], StringComparison.OrdinalIgnoreCase));
            if (citizen == null || !citizen.IsOwner)
            {
                BuildCommand.Print($"vc_kill: no settler '{args[0]}' run by this computer");
                return;
            }

            // A missing or non-numeric amount gives 0, and zero or negative amounts add nothing.
            int wood = args.Length > 1 && int.TryParse(args[1], out int carrying) ? carrying : 0;
            if (wood > 0)
            {
                citizen.Carry.Add("Wood", wood);
                citizen.SaveCarry();
            }

            // A Greydwarf close by gets the kill, so it reads as the world and not
            // the console.
            GameObject greydwarf = ZNetScene.instance.GetPrefab("Greydwarf");
            Vector3 at = citizen.transform.position + Vector3.right * 15f;
            // Ground height at a point 15 m east of the settler, so the Greydwarf stands on the
            // terrain.
            at.y = ZoneSystem.instance.GetGroundHeight(at);
            Character attacker = greydwarf != null
                ? UnityEngine.Object.Instantiate(greydwarf, at, Quaternion.identity).GetComponent<Character>()
                : null;

            HitData hit = new HitData();
            hit.m_damage.m_slash = 10000f;
            hit.m_hitType = HitData.HitType.EnemyHit;
            hit.m_point = citizen.transform.position;
            // If the Greydwarf prefab is not found, the same hit still lands, but with no attacker
            // set.
            if (attacker != null) hit.SetAttacker(attacker);

            // The name is read before the hit, so the message can still use it afterwards.
            string name = citizen.CitizenName;
            ((Character)citizen.Body).Damage(hit);

            BuildCommand.Print($"vc_kill: a Greydwarf killed {name}"
                + (wood > 0 ? $" (carrying {wood} wood)" : ""));
        }
    }
}
