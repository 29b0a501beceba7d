/*
 * Registers vc_findrock, a test-world-only command that searches a sphere round the player for
 * large static colliders belonging to no network object and no terrain heightmap. It prints the
 * nearest few and whether SiteScanner.Unbreakable accepts each. The optional arguments are a
 * radius (default 120, parsed with the invariant culture) and a count (default 3, at least 1).
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using HarmonyLib;
using BepInEx;
using BepInEx.Bootstrap;
using Jotunn;
using Jotunn.Entities;
#pragma warning disable BepInEx002
using Jotunn.Extensions;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.SceneManagement;
using VikingColonies.Buildings;
using VikingColonies.Colony;
using VikingColonies.Construction;
using VikingColonies.Core;
using VikingColonies.DevTools.Peers;
using VikingColonies.Jobs;

namespace VikingColonies.DevTools
{
    // 'vc_findrock': lists the nearest solid things of real size without a network object (rocks, cliffs) and whether the site check reads each as a rock nothing breaks.
    internal sealed class FindRockCommand : ConsoleCommand
    {
        public override string Name => "vc_findrock";
        public override string Help => "VikingColonies (test worlds): 'vc_findrock [radius 120] [how many 3]' finds the game's solid things of real size with no network object (rocks, cliffs) round you and logs whether the site check reads each as a rock nothing breaks";
        public override bool IsCheat => true;

        /// <summary>
        /// A fixed buffer of 4096 entries; OverlapSphereNonAlloc leaves out any hits beyond it.
        /// </summary>
        private static readonly Collider[] s_hits = new Collider[4096];

        public override void Run(string[] args)
        {
            Player player = Player.m_localPlayer;
            if (player == null || ZNet.instance == null || !TestWorlds.IsTestWorld(ZNet.instance.GetWorldName()))
            {
                BuildCommand.Print("vc_findrock: test worlds only");
                return;
            }
            // A missing or unparsable argument falls back to its default.
            float radius = args != null && args.Length > 0 && float.TryParse(args[0], NumberStyles.Float, CultureInfo.InvariantCulture, out float r) ? r : 120f;
            int how = args != null && args.Length > 1 && int.TryParse(args[1], out int n) ? Mathf.Max(1, n) : 3;
            Vector3 me = player.transform.position;
            // Only the static_solid and Default layers are searched, and trigger colliders are
            // ignored.
            int hits = Physics.OverlapSphereNonAlloc(me, radius, s_hits,
                LayerMask.GetMask("static_solid", "Default"), QueryTriggerInteraction.Ignore);
            List<Collider> found = new List<Collider>();
            for (int i = 0; i < hits; i++)
            {
                Collider c = s_hits[i];
                // Disabled colliders, triggers and anything moved by a rigidbody are skipped.
                if (c == null || !c.enabled || c.isTrigger || c.attachedRigidbody != null) continue;
                // Anything under a network object or a terrain heightmap is skipped.
                if (c.GetComponentInParent<ZNetView>() != null || c.GetComponentInParent<Heightmap>() != null) continue;
                Bounds b = c.bounds;
                // The collider must be at least 2 m across in x or z.
                if (Mathf.Max(b.size.x, b.size.z) < 2f) continue;
                // The ground is probed from 1000 m up over the box's centre; a collider with no
                // ground found beneath it is skipped.
                if (!ZoneSystem.instance.GetGroundHeight(new Vector3(b.center.x, 1000f, b.center.z), out float g)) continue;
                if (b.max.y - g < 1f) continue; // stands less than 1 m above the ground
                found.Add(c);
            }
            if (found.Count == 0)
            {
                BuildCommand.Print($"vc_findrock: no solid thing of real size without a network object within {radius:0} m");
                return;
            }
            // Sorted by horizontal distance from the player, and only the first how are printed.
            foreach (Collider c in found.OrderBy(c => Utils.DistanceXZ(c.bounds.center, me)).Take(how))
            {
                Bounds b = c.bounds;
                Transform parent = c.transform.parent;
                // True when any child of the same parent holds a heightmap, counting inactive
                // ones.
                bool beside = parent != null && Enumerable.Range(0, parent.childCount)
                    .Any(i => parent.GetChild(i).GetComponentInChildren<Heightmap>(true) != null);
                bool passes = SiteScanner.Unbreakable(c);
                BuildCommand.Print($"vc_findrock: {(passes ? "PASS" : "FAIL")} '{c.name}' at ({b.center.x:0.0}, {b.center.z:0.0}), {Mathf.Max(b.size.x, b.size.z):0.0} m across, "
                    + $"layer {LayerMask.LayerToName(c.gameObject.layer)}, under '{(parent != null ? parent.name : "nothing")}'" + (beside ? " beside its zone's ground" : "")
                    + $": {(passes ? "a rock nothing breaks" : "NOT read as a rock nothing breaks")}");
            }
        }
    }
}
