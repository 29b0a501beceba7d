using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Jotunn.Entities;
using Jotunn.Utils;
using VikingColonies.Buildings;
using VikingColonies.Core;
using UnityEngine;

namespace VikingColonies.Construction
{
    /// <summary>
    /// "vc_blueprint save &lt;hut&gt; [level] [radius]": captures what's built within radius
    /// (metres, default 10) of the hut chest you look at, relative to that chest, and saves it
    /// as the design for that level in the user blueprint folder. If the name matches a hut
    /// type, the level's materials are checked and any warning printed; an unfinished hut
    /// is then marked as built.
    /// </summary>
    internal sealed class BlueprintCommand : ConsoleCommand
    {
        private const float DefaultRadius = 10f;

        public override string Name => "vc_blueprint";

        public override string Help =>
            "VikingColonies (devcommands): 'vc_blueprint save <hut> [level] [radius]' " +
            "saves what's built around the hut chest you look at as that hut's design for a level (1-5" +
            ", default 1), e.g. vc_blueprint save lumberjack_hut 3; another name saves a free blueprint";

        public override bool IsCheat => true;

        public override void Run(string[] args)
        {
            if (args == null || args.Length < 2 || !string.Equals(args[0], "save", StringComparison.OrdinalIgnoreCase))
            {
                BuildCommand.Print("Usage: vc_blueprint save <name> [level] [radius]");
                return;
            }

            // Characters other than letters, digits, _ and - are dropped rather than rejected, so
            // "lumber jack!" is saved as "lumberjack".
            string name = new string(args[1].Where(c => char.IsLetterOrDigit(c) || c == '_' || c == '-').ToArray());
            if (name.Length == 0)
            {
                BuildCommand.Print("vc_blueprint: use letters, digits, _ or - in the name.");
                return;
            }

            int levelNumber = 1;
            // TryParse writes 0 into levelNumber on failure, so the parse result itself must be
            // checked before the range test.
            if (args.Length > 2
                && (!int.TryParse(args[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out levelNumber)
                    || levelNumber < 1 || levelNumber > 5))
            {
                BuildCommand.Print("vc_blueprint: the level must be 1 to 5.");
                return;
            }

            // A radius that doesn't parse falls back to 10 m; a parsed one is held to 2..30 m, so
            // 50 becomes 30 and 0.5 becomes 2.
            float radius = args.Length > 3
                && float.TryParse(args[3], NumberStyles.Float, CultureInfo.InvariantCulture, out float given)
                    ? Mathf.Clamp(given, 2f, 30f)
                    : DefaultRadius;

            ConstructionModule target = BuildCommand.Target(Player.m_localPlayer, 5f);
            if (target == null)
            {
                BuildCommand.Print("vc_blueprint: look at a hut's chest, or stand within 5 m of one.");
                return;
            }

            string problem = BlueprintNames.SaveProblem(name, target.Building.TypeId, BuildingTypes.All.Select(t => t.Id));
            if (problem != null)
            {
                BuildCommand.Print("vc_blueprint: " + problem);
                return;
            }

            BlueprintFile blueprint = Capture(target.Building, radius, out List<string> fragile);
            // Piece 0 is the chest line, which the blueprint needs for every hut.
            string empty = BlueprintNames.EmptyProblem(blueprint.Pieces.Count - 1, radius);
            if (empty != null)
            {
                BuildCommand.Print("vc_blueprint: " + empty);
                return;
            }

            string file = BlueprintNames.FileName(name, levelNumber);
            blueprint.Name = file;
            string path = BlueprintLibrary.Save(file, blueprint);
            // The cache is keyed by file name, so dropping the entry makes the next For call read
            // the file just written instead of the earlier design.
            BlueprintLibrary.Forget(file);

            BuildCommand.Print(
                $"vc_blueprint: saved {blueprint.Pieces.Count - 1} pieces around the {target.Building.TypeId} to {path} (level {levelNumber})");

            // Era warnings apply only to names of hut types; a free blueprint is saved without
            // them.
            if (BuildingTypes.Get(name) != null)
            {
                string warning = EraTable.Warning(levelNumber, BlueprintLibrary.CostsOf(blueprint));
                if (warning != null)
                {
                    BuildCommand.Print("vc_blueprint: note: " + warning);
                }
            }

            BuildOrderRecord order = target.Order;
            // Only an unfinished order is marked built; a hut with no order or one already done is
            // left as it is.
            if (order != null && order.State != BuildState.Done)
            {
                target.RequestMarkBuilt(false);
                BuildCommand.Print("vc_blueprint: this " + target.Building.TypeId + " now counts as built.");
            }

            if (fragile.Count > 0)
            {
                BuildCommand.Print(
                    "vc_blueprint: these barely hold (support under 1.5 x their minimum): " + string.Join(", ", fragile));
            }
        }

        /// <summary>
        /// Freezes the pieces around the hut into a blueprint, positions and rotations measured
        /// relative to the hut's chest (chest at 0 0 0, turned with it), in the format the mod reads.
        /// Pieces of another site, and unmarked pieces not placed by a player, are left out.
        /// </summary>
        private static BlueprintFile Capture(ColonyBuilding hut, float radius, out List<string> fragile)
        {
            fragile = new List<string>();
            Vector3 origin = hut.transform.position;
            Quaternion inverse = Quaternion.Inverse(hut.transform.rotation);

            var blueprint = new BlueprintFile
            {
                Creator = Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerName() : "",
                Description = $"Saved with vc_blueprint save around a {hut.TypeId}",
                Category = "VikingColonies",
            };

            // Chest first: the file format wants a piece named for the hut's chest.
            string chestName = hut.Type != null ? hut.Type.PrefabName : global::Utils.GetPrefabName(hut.gameObject);
            blueprint.Pieces.Add(new BlueprintPiece(chestName, "Misc",
                Vec3.Zero, Quat.Identity, new Vec3(1f, 1f, 1f), ""));

            var nearby = new List<Piece>();
            Piece.GetAllPiecesInRadius(origin, radius, nearby);
            // Ordering by height writes lower pieces first, so supports come before what rests on
            // them.
            foreach (Piece piece in nearby.Where(p => p != null).OrderBy(p => p.transform.position.y))
            {
                if (piece.GetComponent<ColonyBuilding>() != null)
                {
                    continue; // huts themselves
                }
                string site = PiecePlacer.SiteOf(piece.gameObject);
                // A piece tagged with a site belongs to this hut only if the tag is this hut's id;
                // an untagged piece counts only when a player placed it.
                bool their = site.Length > 0 ? site != hut.Id : !piece.IsPlacedByPlayer();
                if (their)
                {
                    continue;
                }

                string name = global::Utils.GetPrefabName(piece.gameObject);
                // Rotating the offset by the inverse chest rotation makes positions
                // chest-relative: a piece 2 m ahead of a chest facing east is stored as 2 m ahead
                // along the chest's own axis.
                Vec3 position = CoreVectors.V(inverse * (piece.transform.position - origin));
                blueprint.Pieces.Add(new BlueprintPiece(name, "Building",
                    position, CoreVectors.Q(inverse * piece.transform.rotation), new Vec3(1f, 1f, 1f), ""));

                WearNTear wear = piece.GetComponent<WearNTear>();
                if (wear != null)
                {
                    var material = SupportProbe.MaterialOf(wear);
                    // A piece whose support is below 1.5 times its material minimum is listed but
                    // still saved; with a minimum of 10, anything under 15 is reported.
                    if (SupportProbe.SupportOf(wear) < material.MinSupport * 1.5f)
                    {
                        fragile.Add($"{name} at {position}");
                    }
                }
            }

            return blueprint;
        }
    }
}
