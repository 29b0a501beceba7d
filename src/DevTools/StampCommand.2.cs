/*
 * A test-world console command that builds a chosen level of a building's design in one go at
 * given ground coordinates, without any colony, and records each stamp for later checks. Run
 * dispatches on the first word: 'stands' reports which planned pieces of each recorded stamp have
 * no standing piece, and 'mend' lays those again. Any other word is parsed as hut, level, x, z and
 * an optional turn, and is passed to Put. Put lays every valid planned piece through Lay, paints
 * the earth when the ground shaper is ready, records the stamp in a static list and sets down a
 * chest holding the level's cost. Stands and Mend both match plan entries against the pieces Near
 * finds around each stamp.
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
using VikingColonies.Stats;

namespace VikingColonies.DevTools;

internal sealed class StampCommand : ConsoleCommand
{
    private sealed class Stamp
    {
        public string Label;

        public Vector3 Origin;

        public Quaternion Rotation;

        public List<PlannedPiece> Plan;
    }

    /// <summary>
    /// Every recorded stamp, in order. Stands and Mend walk all of them, so earlier stamps are
    /// checked again on each call.
    /// </summary>
    private static readonly List<Stamp> s_stamps = new List<Stamp>();

    public override string Name => "vc_stamp";

    public override string Help => "VikingColonies (test worlds): 'vc_stamp <hut> <level> <x> <z> [turn]' puts that level of the hut's design up at once round x z (its chest's spot, on the ground; turn 0 = its front to the north) without the chest: no colony, settlers or build order; its fires lit, and a black metal chest of what that level cost the builder with a sign beyond its front right corner. 'vc_stamp stands' lists, for each design stamped since the game started, its pieces that don't stand; 'vc_stamp mend' puts them back up";

    public override bool IsCheat => true;

    public override void Run(string[] args)
    {
        // The body runs only when RefuseOutsideTestWorld returns false.
        if (!DevHelpers.RefuseOutsideTestWorld(Name))
        {
            // A null argument array is treated as empty, so the bare command falls through to the
            // usage message.
            args = args ?? new string[0];
            string text = ((args.Length != 0) ? args[0].ToLowerInvariant() : "");
            if (text == "stands")
            {
                Stands();
                return;
            }
            if (text == "mend")
            {
                BuildCommand.Print($"vc_stamp: put {Mend()} missing pieces back up");
                return;
            }
            BuildingType buildingType = ((args.Length != 0) ? DevHelpers.TypeByWord(args[0]) : null);
            // Needs a known building word, an integer level and two numbers for x and z. For
            // example '<hut> 2 100 -50.5' gives level 2 at x 100, z -50.5, with turn 0.
            if (buildingType == null || args.Length < 4 || !int.TryParse(args[1], out var result) || !Number(args[2], out var value) || !Number(args[3], out var value2))
            {
                BuildCommand.Print("vc_stamp: 'vc_stamp <hut> <level> <x> <z> [turn]', 'vc_stamp stands' or 'vc_stamp mend'");
                return;
            }
            // An unparsable turn is taken as 0 rather than rejected.
            float value3 = ((args.Length > 4 && Number(args[4], out var value4)) ? value4 : 0f);
            BuildCommand.Print(Put(buildingType, result, value, value2, value3));
        }
    }

    private static bool Number(string word, out float value)
    {
        // Invariant culture makes '12.5' parse the same on any locale; NumberStyles.Float also
        // allows a sign and an exponent.
        return float.TryParse(word, NumberStyles.Float, CultureInfo.InvariantCulture, out value);
    }
    
    private static string Put(BuildingType type, int level, float x, float z, float turn)
    {
        Vector3 vector = new Vector3(x, 0f, z);
        // The scene, the area and the heightmap under the point must all be ready before the
        // ground height is read.
        if ((UnityEngine.Object)ZNetScene.instance == (UnityEngine.Object)null || !ZNetScene.instance.IsAreaReady(vector) || (UnityEngine.Object)Heightmap.FindHeightmap(vector) == (UnityEngine.Object)null)
        {
            return string.Format("vc_stamp: the ground at ({0:0.#}, {1:0.#}) isn't loaded: go nearer first (a stamp there stood at height 0)", x, z);
        }
        // The stamp's origin sits on the ground at x, z, and every planned piece is placed
        // relative to it.
        vector.y = ZoneSystem.instance.GetGroundHeight(vector);
        // turn is in degrees about the vertical axis; 90 turns the design a quarter round,
        // clockwise as seen from above.
        Quaternion quaternion = Quaternion.Euler(0f, turn, 0f);
        BlueprintFile blueprintFile = BlueprintLibrary.For(type, level, out var _);
        // With no design for that level, or one that fails to place, the call returns before
        // anything is laid or recorded.
        if (blueprintFile == null || !BlueprintPlan.TryPlace(blueprintFile, type.PrefabName, CoreVectors.V(vector), CoreVectors.Q(quaternion), out var plan, out var _))
        {
            return $"vc_stamp: {type.Id} has no usable design for level {level}";
        }
        int num = 0;
        // Only valid planned pieces are laid. num counts those actually placed, which is fewer
        // when a prefab name isn't found.
        foreach (PlannedPiece item in plan.Where((PlannedPiece p) => p.IsValid))
        {
            GameObject gameObject2 = PiecePlacer.Prefab(item.Prefab);
            if ((UnityEngine.Object)gameObject2 == (UnityEngine.Object)null)
            {
                BuildCommand.Print("vc_stamp: the game has no piece called " + item.Prefab);
            }
            else
            {
                Lay(gameObject2, item);
                num++;
            }
        }
        // num2 is 0 when the ground shaper isn't ready; otherwise it is whatever PaintEarth
        // returns, which the result text reads as -1 for unloaded ground.
        int num2 = (GroundShaper.Ready ? ConstructionModule.PaintEarth(plan, vector, quaternion) : 0);
        string text = Localization.instance.Localize(type.NameToken);
        // The town hall's label adds 'camp'. The label also becomes the chest's sign text and the
        // name used in stands reports.
        string text2 = ((type.Id == "townhall") ? string.Format("{0} camp, level {1}", text, level) : $"{text}, level {level}");
        // The stamp is recorded even when some pieces failed to place, so Stands reports them and
        // Mend retries them.
        s_stamps.Add(new Stamp
        {
            Label = text2,
            Origin = vector,
            Rotation = quaternion,
            Plan = plan
        });
        // PlanReach yields startX and startZ, which CostChestAt uses with the origin and rotation
        // to place the cost chest.
        ConstructionModule.PlanReach(plan, vector, quaternion, out var startX, out var startZ);
        string text3 = BuildCommand.CostChestAt(vector, quaternion, startX, startZ, ConstructionModule.LevelCost(type, level, plan, vector, quaternion), text2, "vc_stamp costchest");
        return string.Format(CultureInfo.InvariantCulture, "vc_stamp: {0}: {1} of {2} pieces put up round ({3:0.#}, {4:0.#}), its earth painted at {5} spots (-1: its ground not loaded)\n{6}", text2, num, plan.Count((PlannedPiece p) => p.IsValid), x, z, num2, text3);
    }

    private static void Lay(GameObject prefab, PlannedPiece piece)
    {
        GameObject gameObject = PiecePlacer.Place(prefab, CoreVectors.U(piece.Position), CoreVectors.U(piece.Rotation), "", 0L);
        BuildCommand.MarkCostChest(gameObject);
        Fireplace component = gameObject.GetComponent<Fireplace>();
        ZNetView component2 = gameObject.GetComponent<ZNetView>();
        // Fuel is filled only for fireplaces that burn fuel and have a valid network object, so
        // the fire starts at its maximum fuel.
        if ((UnityEngine.Object)component != (UnityEngine.Object)null && !component.m_infiniteFuel && (UnityEngine.Object)component2 != (UnityEngine.Object)null && component2.IsValid())
        {
            component2.GetZDO().Set(ZDOVars.s_fuel, component.m_maxFuel);
        }
    }

    private static List<Piece> Near(Stamp s)
    {
        // The radius starts at 1 and grows to the farthest valid piece's distance from the origin
        // plus 1. For example, pieces at 3 and 7.5 units away give 8.5.
        float num = 1f;
        foreach (PlannedPiece item in s.Plan)
        {
            if (item.IsValid)
            {
                num = Mathf.Max(num, Vector3.Distance(CoreVectors.U(item.Position), s.Origin) + 1f);
            }
        }
        List<Piece> list = new List<Piece>();
        // Gathers the pieces within that radius in one query per stamp, and FindStanding then
        // searches only this list.
        Piece.GetAllPiecesInRadius(s.Origin, num, list);
        return list;
    }

    private static void Stands()
    {
        if (s_stamps.Count == 0)
        {
            BuildCommand.Print("vc_stamp stands: nothing stamped since the game started");
            return;
        }
        foreach (Stamp s_stamp in s_stamps)
        {
            List<Piece> near = Near(s_stamp);
            // The inverse rotation turns a world offset back into the design's own axes, so
            // reported positions read the same whatever turn was used.
            Quaternion quaternion = Quaternion.Inverse(s_stamp.Rotation);
            int num = 0;
            int num2 = 0;
            List<string> list = new List<string>();
            foreach (PlannedPiece item in s_stamp.Plan.Where((PlannedPiece p) => p.IsValid))
            {
                num++;
                if ((UnityEngine.Object)PiecePlacer.FindStanding(item, near) != (UnityEngine.Object)null)
                {
                    num2++;
                    continue;
                }
                Vector3 vector = quaternion * (CoreVectors.U(item.Position) - s_stamp.Origin);
                list.Add(string.Format(CultureInfo.InvariantCulture, "{0} at ({1:0.##}, {2:0.##}, {3:0.##})", item.Prefab, vector.x, vector.y, vector.z));
            }
            BuildCommand.Print($"vc_stamp stands: {s_stamp.Label}: {num2} of {num} pieces stand");
            foreach (string item2 in list)
            {
                BuildCommand.Print("vc_stamp stands: missing " + item2 + " (" + s_stamp.Label + ")");
            }
        }
    }

    private static int Mend()
    {
        int num = 0;
        foreach (Stamp s_stamp in s_stamps)
        {
            List<Piece> near = Near(s_stamp);
            // Pieces that still stand are skipped. A prefab the game lacks is skipped silently and
            // not counted.
            foreach (PlannedPiece item in s_stamp.Plan.Where((PlannedPiece p) => p.IsValid && (UnityEngine.Object)PiecePlacer.FindStanding(p, near) == (UnityEngine.Object)null))
            {
                GameObject gameObject = PiecePlacer.Prefab(item.Prefab);
                if (!((UnityEngine.Object)gameObject == (UnityEngine.Object)null))
                {
                    Lay(gameObject, item);
                    num++;
                }
            }
        }
        // The count of pieces laid by this call, across all stamps.
        return num;
    }
}
