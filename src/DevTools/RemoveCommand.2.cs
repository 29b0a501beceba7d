using System;
using System.Globalization;
using System.Linq;
using Jotunn.Entities;
using UnityEngine;
using VikingColonies.Buildings;
using VikingColonies.Construction;

namespace VikingColonies.DevTools
{
    /// <summary>
    /// 'vc_remove' takes down what stands nearby. It is aimed at a building by
    /// kind, and failing that by its prefab, for tidying away a tree or something
    /// else left beside one.
    /// </summary>
    internal sealed class RemoveCommand : ConsoleCommand
    {
        public override string Name => "vc_remove";

        public override string Help =>
            "VikingColonies (test worlds): 'vc_remove townhall|builder|lumberjack|longhouse|forager' removes the "
            + "nearest such building (within 30 m); 'vc_remove <prefab> [metres]' removes the nearest world object "
            + "of that prefab (e.g. Birch1)";

        public override bool IsCheat => true;

        public override void Run(string[] args)
        {
            if (DevHelpers.RefuseOutsideTestWorld(Name)) return;

            Player player = Player.m_localPlayer;
            if (player == null || args == null || args.Length < 1)
            {
                BuildCommand.Print("vc_remove: say what");
                return;
            }

            // A second argument that will not parse as a number falls back to 30 m as though none
            // were given; it is read with the invariant culture, so "12.5" means twelve and a half
            // metres whatever the machine's locale.
            float range = args.Length > 1
                && float.TryParse(args[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float reach)
                ? reach : 30f;
            Vector3 me = player.transform.position;

            // A word naming a building kind searches colony buildings; anything else is taken as a
            // prefab name and matched exactly, case and all, against every networked object in the
            // scene.
            BuildingType type = DevHelpers.TypeByWord(args[0]);
            // Of all candidates within range the closest wins, so with two matches at 8 m and 20 m
            // only the one at 8 m is removed; ties go to whichever comes first.
            GameObject target = type != null
                ? ColonyBuilding.All.Where(b => b != null && b.IsValid && b.TypeId == type.Id
                    && Vector3.Distance(b.transform.position, me) <= range)
                    .OrderBy(b => Vector3.Distance(b.transform.position, me))
                    .Select(b => b.gameObject).FirstOrDefault()
                : UnityEngine.Object.FindObjectsByType<ZNetView>(FindObjectsSortMode.None)
                    .Where(v => v != null && v.IsValid() && Utils.GetPrefabName(v.gameObject) == args[0]
                        && Vector3.Distance(v.transform.position, me) <= range)
                    .OrderBy(v => Vector3.Distance(v.transform.position, me))
                    .Select(v => v.gameObject).FirstOrDefault();

            if (target == null)
            {
                BuildCommand.Print($"vc_remove: no {args[0]} within {range:0} m");
                return;
            }

            // The position is read before the object is destroyed, because the message after needs
            // it and the object is gone by then.
            Vector3 where = target.transform.position;
            // You may only destroy what this computer owns, and what another host
            // placed is mostly theirs. Claiming it first lets this one do it.
            target.GetComponent<ZNetView>().ClaimOwnership();
            ZNetScene.instance.Destroy(target);

            BuildCommand.Print($"vc_remove: removed the {args[0]} at ({where.x:0.0}, {where.z:0.0})");
        }
    }
}
