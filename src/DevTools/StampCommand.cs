/*
 * Builds one level of a hut design at once from its blueprint, with no colony behind it, and
 * remembers each build for later checks. Run parses the words and sends a build to Put. Put reads
 * the ground height, asks the blueprint for the placed pieces, lays each through Lay, paints the
 * earth and records a Stamp in the static list before making the cost chest. Stands and Mend both
 * walk that list, find the game's pieces near each record with Near, and match every planned piece
 * against them; Stands reports the ones not found, and Mend lays them again.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Jotunn.Entities;
using UnityEngine;
using VikingColonies.Buildings;
using VikingColonies.Construction;
using VikingColonies.Core;
using static ZDOVars;

namespace VikingColonies.DevTools
{
    internal sealed class StampCommand : ConsoleCommand
    {
        public override string Name => "vc_stamp";
        public override string Help =>
            "VikingColonies (test worlds): 'vc_stamp <hut> <level> <x> <z> [turn]' puts that level of the hut's " +
            "design up at once round x z (its chest's spot, on the ground; turn 0 = its front to the north) without " +
            "the chest: no colony, settlers or build order; its fires lit, and a black metal chest of what that " +
            "level cost the builder with a sign beyond its front right corner. 'vc_stamp stands' lists, for each " +
            "design stamped since the game started, its pieces that don't stand; 'vc_stamp mend' puts them back up";
        public override bool IsCheat => true;
        /// <summary>What each stamp put down, for <c>vc_stamp stands</c> and its <c>mend</c>.</summary>
        private static readonly List<Stamp> s_stamps = new List<Stamp>();

        public override void Run(string[] args)
        {
            if (DevHelpers.RefuseOutsideTestWorld(Name)) return;
            // A null argument array is treated as empty, so a bare vc_stamp falls through to the
            // usage message.
            args = args ?? new string[0];
            // Only this keyword check lowercases; the hut word reaches TypeByWord as typed.
            string what = args.Length != 0 ? args[0].ToLowerInvariant() : "";
            if (what == "stands") { Stands(); return; }
            if (what == "mend") { BuildCommand.Print($"vc_stamp: put {Mend()} missing pieces back up"); return; }

            BuildingType type = args.Length != 0 ? DevHelpers.TypeByWord(args[0]) : null;
            // The usage line prints if the hut is unknown, fewer than four words were given, or
            // the level, x or z will not parse.
            if (type == null || args.Length < 4 || !int.TryParse(args[1], out int level)
                || !Number(args[2], out float x) || !Number(args[3], out float z))
            {
                BuildCommand.Print("vc_stamp: 'vc_stamp <hut> <level> <x> <z> [turn]', 'vc_stamp stands' or 'vc_stamp mend'");
                return;
            }
            // A missing or unreadable turn counts as 0, which the help text calls front to the
            // north.
            float turn = args.Length > 4 && Number(args[4], out float t) ? t : 0f;
            BuildCommand.Print(Put(type, level, x, z, turn));
        }

        /// <summary>
        /// Numbers parse with the invariant culture, so 12.5 works on any locale and 12,5 does not.
        /// </summary>
        private static bool Number(string word, out float value) =>
            float.TryParse(word, NumberStyles.Float, CultureInfo.InvariantCulture, out value);

        /// <summary>Puts the level up round x z, on the ground's height there; refuses where that ground
        /// isn't loaded.</summary>
        private static string Put(BuildingType type, int level, float x, float z, float turn)
        {
            var corner = new Vector3(x, 0f, z);
            // Without a ready area and a heightmap, the ground height read below would come out as
            // 0.
            if (ZNetScene.instance == null || !ZNetScene.instance.IsAreaReady(corner)
                || Heightmap.FindHeightmap(corner) == null)
                return $"vc_stamp: the ground at ({x:0.#}, {z:0.#}) isn't loaded: go nearer first " +
                       "(a stamp there stood at height 0)";
            corner.y = ZoneSystem.instance.GetGroundHeight(corner);
            // The turn is in degrees about the vertical: 90 turns the front from north to east.
            var rotation = Quaternion.Euler(0f, turn, 0f);
            var plan = BlueprintLibrary.For(type, level, out string label);
            if (plan == null ||
                !BlueprintPlan.TryPlace(plan, type.PrefabName, CoreVectors.V(corner), CoreVectors.Q(rotation),
                                        out List<PlannedPiece> pieces, out _))
                return $"vc_stamp: {type.Id} has no usable design for level {level}";

            int placed = 0;
            // Invalid planned pieces are skipped without notice; a valid one whose prefab the game
            // lacks is reported and not counted, so placed can fall short of the plan's count.
            foreach (var piece in pieces.Where(p => p.IsValid))
            {
                GameObject prefab = PiecePlacer.Prefab(piece.Prefab);
                if (prefab == null) { BuildCommand.Print($"vc_stamp: the game has no piece called {piece.Prefab}"); continue; }
                Lay(prefab, piece);
                placed++;
            }
            // shaped is 0 when GroundShaper isn't ready; otherwise PaintEarth's own result is
            // passed through, where -1 means its ground wasn't loaded.
            int shaped = GroundShaper.Ready ? ConstructionModule.PaintEarth(pieces, corner, rotation) : 0;
            string name = Localization.instance.Localize(type.NameToken);
            // Only townhall is labelled a camp.
            string builtLabel = type.Id == "townhall" ? $"{name} camp, level {level}" : $"{name}, level {level}";
            // The record keeps the whole plan list, invalid pieces included; Stands and Mend
            // filter to the valid ones each time.
            s_stamps.Add(new Stamp { Label = builtLabel, Origin = corner, Rotation = rotation,
                                     Plan = pieces });

            // after the pieces and the earth, what the level cost, in a chest beside the design
            ConstructionModule.PlanReach(pieces, corner, rotation, out float reach, out float margin);
            // The cost is worked out from the placed plan at its corner and turn, once the pieces
            // and the earth are down.
            var cost = ConstructionModule.LevelCost(type, level, pieces, corner, rotation);
            string chest = BuildCommand.CostChestAt(corner, rotation, reach, margin, cost, builtLabel, "vc_stamp costchest");
            return string.Format(CultureInfo.InvariantCulture,
                "vc_stamp: {0}: {1} of {2} pieces put up round ({3:0.#}, {4:0.#}), its earth painted at {5} spots " +
                "(-1: its ground not loaded)\n{6}",
                builtLabel, placed, pieces.Count(p => p.IsValid), x, z, shaped, chest);
        }

        /// <summary>Places one piece, hands it to <see cref="BuildCommand.MarkCostChest"/>, and fills a fire's
        /// fuel to the full.</summary>
        private static void Lay(GameObject prefab, PlannedPiece piece)
        {
            GameObject made = PiecePlacer.Place(prefab, CoreVectors.U(piece.Position),
                                                CoreVectors.U(piece.Rotation), "", 0L);
            BuildCommand.MarkCostChest(made);
            var fire = made.GetComponent<Fireplace>();
            var view = made.GetComponent<ZNetView>();
            // Only fires that burn fuel and have a valid network view are filled; infinite-fuel
            // fires are left as they are.
            if (fire != null && !fire.m_infiniteFuel && view != null && view.IsValid())
                view.GetZDO().Set(s_fuel, fire.m_maxFuel);
        }

        /// <summary>The pieces the game holds near one stamped design: all within the plan's reach from its
        /// origin, plus a metre.</summary>
        private static List<Piece> Near(Stamp s)
        {
            // reach starts at 1 m and grows to the farthest valid piece plus 1 m: pieces at 3 m
            // and 7.5 m from the origin give 8.5 m.
            float reach = 1f;
            foreach (var p in s.Plan)
                if (p.IsValid) reach = Mathf.Max(reach, Vector3.Distance(CoreVectors.U(p.Position), s.Origin) + 1f);
            var near = new List<Piece>();
            // One search per stamp; both Stands and Mend match against this list, and Mend does
            // not refresh it while it lays pieces.
            Piece.GetAllPiecesInRadius(s.Origin, reach, near);
            return near;
        }

        /// <summary>Per stamped design, what its plan made of it that the game no longer holds, where it should be.</summary>
        private static void Stands()
        {
            if (s_stamps.Count == 0) { BuildCommand.Print("vc_stamp stands: nothing stamped since the game started"); return; }
            foreach (var s in s_stamps)
            {
                var near = Near(s);
                // The inverse of the stamp's turn takes world offsets back into the hut's own
                // frame: with turn 90, a missing piece 3 m east of the origin reports as (0, 0,
                // 3), straight ahead.
                var back = Quaternion.Inverse(s.Rotation);
                int total = 0, kept = 0;
                var broken = new List<string>();
                foreach (var p in s.Plan.Where(p => p.IsValid))
                {
                    total++;
                    // A planned piece counts as standing when FindStanding matches it among the
                    // nearby pieces.
                    if (PiecePlacer.FindStanding(p, near) != null) { kept++; continue; }
                    Vector3 at = back * (CoreVectors.U(p.Position) - s.Origin);   // where it was, in the hut's own frame
                    broken.Add(string.Format(CultureInfo.InvariantCulture, "{0} at ({1:0.##}, {2:0.##}, {3:0.##})",
                                             p.Prefab, at.x, at.y, at.z));
                }
                // One summary line per stamp even when every piece stands, then one line for each
                // missing piece.
                BuildCommand.Print($"vc_stamp stands: {s.Label}: {kept} of {total} pieces stand");
                foreach (var what in broken) BuildCommand.Print($"vc_stamp stands: missing {what} ({s.Label})");
            }
        }

        /// <summary>Puts back up each stamped design's pieces that no longer stand. Returns the count.</summary>
        private static int Mend()
        {
            int mended = 0;
            foreach (var s in s_stamps)
            {
                var near = Near(s);
                foreach (var p in s.Plan.Where(p => p.IsValid)
                    .Where(p => PiecePlacer.FindStanding(p, near) == null))
                {
                    GameObject prefab = PiecePlacer.Prefab(p.Prefab);
                    // A prefab the game lacks is skipped silently here, unlike in Put, and is not
                    // counted.
                    if (prefab == null) continue;
                    Lay(prefab, p);
                    mended++;
                }
            }
            return mended;
        }

        /// <summary>
        /// Origin and Rotation are the ground-height corner and the turn that Put used.
        /// </summary>
        private sealed class Stamp
        {
            public string Label;
            public Vector3 Origin;
            public Quaternion Rotation;
            public List<PlannedPiece> Plan;
        }
    }
}
