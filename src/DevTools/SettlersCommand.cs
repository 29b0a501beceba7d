/*
 * Test-world command for settlers of the nearest valid Town Hall within 100 m. "forget" takes
 * missing settlers off that hall's roster. "sizes" prints every loaded settler's level and scale
 * and needs no hall. "add <n>" spawns n settlers in a ring around the hall. "remove" destroys
 * either up to n jobless settlers without a home or the nearest settler with a given name.
 * Subcommands are checked in that order, and the argument check for add and remove runs only after
 * forget and sizes.
 */
using System;
using System.Linq;
using VikingColonies.Buildings;
using VikingColonies.Citizens;
using VikingColonies.Construction;
using Jotunn.Entities;
using UnityEngine;


namespace VikingColonies.DevTools
{
    /// <summary>
    /// Test-world utilities: 'vc_settlers add <n>' spawns that many jobless settlers
    /// next to the nearest Town Hall; 'vc_settlers remove <n>' removes up to that
    /// many of its jobless settlers without a bed; 'vc_settlers sizes' prints each
    /// loaded settler's level and size.
    /// </summary>
    internal sealed class SettlersCommand : ConsoleCommand
    {
        public override string Name => "vc_settlers";
        public override string Help =>
            "VikingColonies (test worlds): 'vc_settlers add <1-50>' spawns that " +
            "many jobless settlers into the colony of the nearest Town Hall " +
            "(within 100 m); 'vc_settlers remove <1-50>' removes up to that many " +
            "of its jobless settlers without a bed, 'vc_settlers remove <name>' the " +
            "settler of that name (the one nearest you if several share it); " +
            "'vc_settlers forget' takes the settlers marked missing off its Town " +
            "Hall's roster; 'vc_settlers sizes' prints each loaded settler's level " +
            "(another mod's stars) and size";
        public override bool IsCheat => true;

        public override void Run(string[] args)
        {
            // The test-world check comes before any subcommand.
            if (DevHelpers.RefuseOutsideTestWorld(Name)) return;
            var p = Player.m_localPlayer;
            var count = 0;
            // Without a local player "forget" falls through to the usage message.
            if (p != null && args != null && args.Length >= 1 && args[0] == "forget")
            {
                // Takes the settlers marked missing off the roster of the nearest Town Hall.
                var townHall = ColonyBuilding.TownHalls().Where(h => h != null && h.IsValid).OrderBy(h => Vector3.Distance(h.transform.position, p.transform.position)).FirstOrDefault();
                // The nearest valid hall is chosen first and only then held to the 100 m limit; a
                // hall without a TownHallModule gives the same message.
                var module = townHall != null && Vector3.Distance(townHall.transform.position, p.transform.position) <= 100f ? townHall.GetComponent<TownHallModule>() : null;
                // The value returned by ForgetForTest is printed as the count; the colony id must
                // be at least 8 characters long for Substring.
                BuildCommand.Print(module == null ? "vc_settlers: no Town Hall within 100 m" : $"vc_settlers: {module.ForgetForTest(null)} missing settlers taken off colony {townHall!.ColonyId.Substring(0, 8)}'s roster");
                return;
            }
            if (args != null && args.Length >= 1 && args[0] == "sizes")
            {
                // Covers loaded settlers of every colony that have a body.
                var all = VikingColonies.Citizens.Citizen.All.Where(c => c != null && c.Body != null).ToList();
                foreach (var c in all) BuildCommand.Print($"vc_settlers: {c.CitizenName} level {c.Body.GetLevel()}, size x{c.transform.localScale.x:0.00}");
                // "Not their own size" means the x scale differs from 1 by more than 0.01, so
                // 1.005 still counts as their own size.
                BuildCommand.Print($"vc_settlers: sizes of {all.Count} settlers, {all.Count(c => c.Body.GetLevel() > 1)} with stars, " +
                                $"{all.Count(c => Mathf.Abs(c.transform.localScale.x - 1f) > 0.01f)} not their own size");
                return;
            }
            // "remove" followed by something that isn't an integer removes by name, so a name made
            // only of digits is read as a count.
            var removingByName = args != null && args.Length >= 2 && args[0] == "remove" && !int.TryParse(args[1], out _);
            // Needs a player and two arguments, "add" or "remove", and a count of 1–50 unless
            // removing by name; "add 0" and "add x" both get the usage text.
            if (p == null || args == null || args.Length < 2 || (args[0] != "add" && args[0] != "remove" ||
                !removingByName && (!int.TryParse(args[1], out count) || count < 1 || count > 50)))
            {
                BuildCommand.Print("vc_settlers: say 'vc_settlers add <1-50>', 'vc_settlers remove <1-50>' or 'vc_settlers remove <name>'");
                return;
            }
            var hall = ColonyBuilding.TownHalls().Where(h => h != null && h.IsValid).OrderBy(h => Vector3.Distance(h.transform.position, p.transform.position)).FirstOrDefault();
            if (hall == null || Vector3.Distance(hall.transform.position, p.transform.position) > 100f)
            {
                BuildCommand.Print("vc_settlers: no Town Hall within 100 m");
                return;
            }
            if (args[0] == "remove")
            {
                // By name: exact matches in the hall's colony, nearest one only. By count: the
                // first jobless, homeless settlers of the colony in roster order.
                var gone = removingByName
                    ? VikingColonies.Citizens.Citizen.All.Where(c => c != null && c.Record.ColonyId == hall.ColonyId && c.CitizenName == args[1]).OrderBy(c => Vector3.Distance(c.transform.position, p.transform.position)).Take(1).ToList()
                    : VikingColonies.Citizens.Citizen.All.Where(c => c != null && c.Record.ColonyId == hall.ColonyId && !c.Record.IsEmployed && !c.Record.HasHome).Take(count).ToList();
                var module = hall.GetComponent<TownHallModule>();
                foreach (var c in gone)
                {
                    // The roster entry goes before the object; a hall without the module skips
                    // this step.
                    module?.ForgetForTest(c.Record.Id);
                    var view = c.GetComponent<ZNetView>();
                    // Claims ownership when another peer holds the object, so this peer can
                    // destroy it.
                    if (view != null && view.IsValid() && !view.IsOwner()) view.ClaimOwnership();
                    ZNetScene.instance.Destroy(c.gameObject);
                }
                BuildCommand.Print(removingByName
                    ? "vc_settlers: " + (gone.Count > 0 ? "removed " + args[1] : "no settler called " + args[1]) + " in colony " + hall.ColonyId.Substring(0, 8)
                    : $"vc_settlers: removed {gone.Count} jobless settlers without a bed from colony {hall.ColonyId.Substring(0, 8)}");
                return;
            }
            // One generator for the whole batch, so each new settler draws from the same sequence.
            var rng = new System.Random();
            for (var i = 0; i < count; i++)
            {
                // Evenly spaced angles with radii 3, 4, 5 in turn: for count 4, 0° at 3 m, 90° at
                // 4 m, 180° at 5 m, 270° at 3 m.
                var at = hall.transform.position + Quaternion.Euler(0f, i * 360f / count, 0f) * Vector3.forward * (3f + i % 3);
                // Placed half a metre above the ground height at that point.
                at.y = ZoneSystem.instance.GetGroundHeight(at) + 0.5f;
                var settler = CitizenPrefab.Spawn(at, Quaternion.identity);
                // A failed spawn stops the loop; settlers already spawned stay, and no summary is
                // printed.
                if (settler == null)
                {
                    BuildCommand.Print("vc_settlers: the settler body didn't load (see the errors at start-up)");
                    return;
                }
                settler.InitNew(hall.ColonyId, hall.transform.position, rng, null);
            }
            // The total counts loaded settlers of the colony, including the new ones.
            BuildCommand.Print($"vc_settlers: {count} settlers joined colony {hall.ColonyId.Substring(0, 8)}; " +
                            $"it has {VikingColonies.Citizens.Citizen.All.Count(c => c != null && c.Record.ColonyId == hall.ColonyId)} now");
        }
    }
}
