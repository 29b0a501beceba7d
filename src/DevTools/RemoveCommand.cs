/*
 * Handles the vc_remove command. After the test-world guard, the first argument is read either as
 * a building word or as a prefab name. The command then finds the closest match within range of
 * the local player and destroys it through the network scene. A word that DevHelpers.TypeByWord
 * resolves to a building type is always searched among colony buildings and never as a prefab.
 */
using System;
using System.Globalization;
using System.Linq;
using UnityEngine;
using Jotunn.Entities;
using VikingColonies.Buildings;
using VikingColonies.Construction;

namespace VikingColonies.DevTools
{
    /// <summary>
    /// Dev removal: 'vc_remove Birch1' pulls out the nearest world object of that prefab; 'vc_remove townhall | builder | lumberjack | longhouse | forager'
    /// removes the nearest such building here (within 30 m unless a range is given). Refused outside the test worlds.
    /// </summary>
    internal sealed class RemoveCommand : ConsoleCommand
    {
        public override string Name => "vc_remove";

        public override string Help =>
            "VikingColonies (test worlds): 'vc_remove townhall|builder|lumberjack|longhouse|forager' removes the nearest such building " +
            "(within 30 m); 'vc_remove <prefab> [metres]' removes the nearest world object of that prefab (e.g. Birch1)";

        public override bool IsCheat => true;

        public override void Run(string[] args)
        {
            if (DevHelpers.RefuseOutsideTestWorld(Name)) return;
            var player = Player.m_localPlayer;
            if (player == null || args == null || args.Length < 1) { BuildCommand.Print("vc_remove: say what"); return; }
            // An optional second argument is parsed with the invariant culture, so '12.5' works on
            // every machine; if it does not parse, the range falls back to 30 m.
            float range = args.Length > 1 && float.TryParse(args[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var r) ? r : 30f;
            Vector3 me = player.transform.position;

            var type = DevHelpers.TypeByWord(args[0]);
            // Buildings match on type id and validity, and world objects on their exact prefab
            // name, case-sensitive. In both cases the nearest one within range wins, and equal
            // distances keep the order they were found in.
            GameObject target = type != null
                ? ColonyBuilding.All.Where(b => b != null && b.IsValid && b.TypeId == type.Id && Vector3.Distance(b.transform.position, me) <= range)
                    .OrderBy(b => Vector3.Distance(b.transform.position, me)).Select(b => b.gameObject).FirstOrDefault()
                : UnityEngine.Object.FindObjectsByType<ZNetView>(FindObjectsSortMode.None)
                    .Where(v => v != null && v.IsValid() && Utils.GetPrefabName(v.gameObject) == args[0]
                                && Vector3.Distance(v.transform.position, me) <= range)
                    .OrderBy(v => Vector3.Distance(v.transform.position, me)).Select(v => v.gameObject).FirstOrDefault();
            if (target == null) { BuildCommand.Print($"vc_remove: no {args[0]} within {range:0} m"); return; }

            // The position is kept before destruction so the message can still report where the
            // object stood.
            Vector3 where = target.transform.position;
            // Ownership is claimed first so this peer owns the networked object when ZNetScene
            // destroys it.
            target.GetComponent<ZNetView>().ClaimOwnership();
            ZNetScene.instance.Destroy(target);
            BuildCommand.Print($"vc_remove: removed the {args[0]} at ({where.x:0.0}, {where.z:0.0})");
        }
    }
}
