/*
 * Console command that saves the pieces built around a hut as a BlueprintFile. It reads the name,
 * level and radius, finds the hut near the player, checks the name, and captures the pieces within
 * the radius relative to the hut, with the hut itself as the first piece. It then writes the file
 * through BlueprintLibrary and reports the kept earlier design, an era cost warning, the hut now
 * counting as built, and pieces with weak support.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
using VikingColonies.Buildings;
using VikingColonies.Core;

namespace VikingColonies.Construction
{
    using System.Globalization;
    // vc_blueprint save <name> [level] [radius]: saves what is built around the hut chest you
    // look at - as that hut's design for that level, when the name is one (level 1 when not given),
    // as a free blueprint when it is not.
    internal sealed class BlueprintCommand : ConsoleCommand
    {
        private const float DefaultRadius = 10f;

        public override string Name => "vc_blueprint";

        public override string Help => "VikingColonies (devcommands): 'vc_blueprint save <hut> [level] [radius]' "
            + "saves what's built around the hut chest you look at as that hut's design for a level "
            + "(1-5, default 1), e.g. vc_blueprint save lumberjack_hut 3; another name saves a free blueprint";

        public override bool IsCheat => true;

        public override void Run(string[] args)
        {
            if (args == null || args.Length < 2 || !string.Equals(args[0], "save", StringComparison.OrdinalIgnoreCase))
            {
                BuildCommand.Print("Usage: vc_blueprint save <name> [level] [radius]");
                return;
            }
            // Any character other than a letter, digit, _ or - is dropped, so "lumber jack!"
            // becomes "lumberjack"; a name with none of those is refused.
            var name = new string(args[1].Where(c => char.IsLetterOrDigit(c) || c == '_' || c == '-').ToArray());
            if (name.Length == 0)
            {
                BuildCommand.Print("vc_blueprint: use letters, digits, _ or - in the name.");
                return;
            }
            var level = 1;
            if (args.Length > 2)
            {
                // Integers only, read in the invariant culture: "3.5" or "7" is refused, and the
                // level stays 1 when it isn't given.
                if (!int.TryParse(args[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out level)
                    || level < 1 || level > 5)
                {
                    BuildCommand.Print(string.Format("vc_blueprint: the level must be 1 to {0}.", 5));
                    return;
                }
            }
            // A radius can only be given after a level. It is clamped to 2 to 30, so 50 becomes 30
            // and 0.5 becomes 2; a missing or unreadable value falls back to 10.
            var radius = args.Length > 3 && float.TryParse(args[3], NumberStyles.Float, CultureInfo.InvariantCulture, out var r)
                ? Mathf.Clamp(r, 2f, 30f) : DefaultRadius;
            var hut = BuildCommand.Target(Player.m_localPlayer, 5f);
            if (hut == null)
            {
                BuildCommand.Print("vc_blueprint: look at a hut's chest, or stand within 5 m of one.");
                return;
            }
            // Every building type id is passed, so SaveProblem can weigh the name against the
            // hut's type and the known types; a non-null answer stops the save.
            var problem = BlueprintNames.SaveProblem(name, hut.Building.TypeId,
                BuildingTypes.All.Select(t => t.Id));
            if (problem != null)
            {
                BuildCommand.Print("vc_blueprint: " + problem);
                return;
            }
            var file = Capture(hut.Building, radius, out var fragile);
            // Pieces[0] is the hut itself, so it isn't counted as built work.
            var empty = BlueprintNames.EmptyProblem(file.Pieces.Count - 1, radius);
            if (empty != null)
            {
                BuildCommand.Print("vc_blueprint: " + empty);
                return;
            }
            var fileName = BlueprintNames.FileName(name, level);
            file.Name = fileName;
            // Returns null on failure, with the reason in problem2; previous names the copy kept
            // of an earlier file with the same name.
            var path = BlueprintLibrary.Save(fileName, file, out var previous, out var problem2);
            if (path == null)
            {
                BuildCommand.Print("vc_blueprint: " + problem2 + ".");
                return;
            }
            BlueprintLibrary.Forget(fileName);
            BuildCommand.Print(string.Format("vc_blueprint: saved {0} pieces around the {1} to {2} (level {3})",
                file.Pieces.Count - 1, hut.Building.TypeId, path, level));
            if (previous != null)
            {
                BuildCommand.Print("vc_blueprint: the design saved before is kept as " + previous + "; to go back to it, "
                    + "move the new " + fileName + ".blueprint out of the folder, then rename the copy to " + fileName + ".blueprint");
            }

            // An over-sized hut for the era is a warning, not a refusal.
            if (BuildingTypes.Get(name) != null)
            {
                var check = EraTable.Warning(level, BlueprintLibrary.CostsOf(file));
                if (check != null)
                {
                    BuildCommand.Print("vc_blueprint: note: " + check);
                }
            }

            // A hut whose order isn't done yet counts as built from now on.
            var order = hut.Order;
            // Huts with no order or a finished one are left as they are.
            if (order != null && order.State != BuildState.Done)
            {
                hut.RequestMarkBuilt(false);
                BuildCommand.Print("vc_blueprint: this " + hut.Building.TypeId + " now counts as built.");
            }
            if (fragile.Count > 0)
            {
                BuildCommand.Print("vc_blueprint: these barely hold (support under 1.5 x their minimum): "
                    + string.Join(", ", fragile));
            }
        }

        /// <summary>
        /// Positions and rotations are turned into the hut's frame with the inverse of its
        /// rotation. For a hut at (100, 0, 50) turned 90 degrees around y, a piece at (100, 0, 52)
        /// has offset (0, 0, 2), which is stored as (-2, 0, 0).
        /// </summary>
        private static BlueprintFile Capture(ColonyBuilding hut, float radius, out List<string> fragile)
        {
            fragile = new List<string>();
            var origin = hut.transform.position;
            var back = Quaternion.Inverse(hut.transform.rotation);
            var file = new BlueprintFile
            {
                Creator = Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerName() : "",
                Description = "Saved with vc_blueprint save around a " + hut.TypeId,
                Category = "VikingColonies"
            };

            // The hut itself at the origin.
            var hutPrefab = hut.Type != null ? hut.Type.PrefabName : Utils.GetPrefabName(hut.gameObject);
            // The hut's own entry at the origin with no rotation, and the only one with the "Misc"
            // category.
            file.Pieces.Add(new BlueprintPiece(hutPrefab, "Misc", Vec3.Zero, Quat.Identity, new Vec3(1f, 1f, 1f), ""));

            // More than one hut close together: only the work of the one this design is for.
            var pieces = new List<Piece>();
            Piece.GetAllPiecesInRadius(origin, radius, pieces);
            // Sorting by height, then x, then z, then prefab name gives the same piece order each
            // time the same build is saved.
            foreach (var piece in pieces.Where(p => p != null).OrderBy(p => p.transform.position.y).ThenBy(p => p.transform.position.x)
                .ThenBy(p => p.transform.position.z).ThenBy(p => Utils.GetPrefabName(p.gameObject)))
            {
                // This also skips the hut itself, which was added above.
                if (piece.GetComponent<ColonyBuilding>() != null)
                {
                    continue; // another building
                }
                var site = PiecePlacer.SiteOf(piece.gameObject);
                // A piece with a site id is kept only if the id is this hut's; one without a site
                // id is kept only if a player placed it.
                if (site.Length > 0 ? site != hut.Id : !piece.IsPlacedByPlayer())
                {
                    continue; // server stuff, or another one's work
                }
                var prefabName = Utils.GetPrefabName(piece.gameObject);
                var position = CoreVectors.V(back * (piece.transform.position - origin));
                file.Pieces.Add(new BlueprintPiece(prefabName, "Building", position, CoreVectors.Q(back * piece.transform.rotation),
                    new Vec3(1f, 1f, 1f), ""));
                var wear = piece.GetComponent<WearNTear>();
                // A piece is listed when its support is under 1.5 times its material's minimum;
                // with a minimum of 10, support under 15 is listed, with its position in the hut's
                // frame.
                if (wear != null && SupportProbe.SupportOf(wear) < SupportProbe.MaterialOf(wear).MinSupport * 1.5f)
                {
                    fragile.Add(string.Format("{0} at {1}", prefabName, position));
                }
            }
            return file;
        }
    }
}
