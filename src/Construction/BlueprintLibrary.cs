/*
 * Resolves a building design for each building type and level by trying a player's file in the
 * config folder first and a resource embedded in the assembly second. It caches whichever design
 * wins, together with where it came from. Both loaders pass their result through a usability check
 * that logs parse problems, rejects a design lacking the building's chest piece, and warns once
 * per unknown piece name. CostsOf turns a design into crafting-station and resource-name lists
 * through the game's prefab registry. Save writes through a backup helper over a disk-backed
 * folder adapter but leaves the cache alone, so Forget must follow a change for For to reread the
 * file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Jotunn.Managers;
using UnityEngine;
using VikingColonies.Buildings;
using VikingColonies.Core;

namespace VikingColonies.Construction
{
    /// <summary>
    /// Where building designs come from, and where they are read from and written to disk.
    ///
    /// For each building: BepInEx/config/VikingColonies/blueprints/&lt;file&gt;.blueprint, then the one compiled into the DLL.
    ///
    /// A file that can't be used is skipped with a warning, falling back to the next source. Loaded designs are cached
    /// until <see cref="Forget"/> drops them.
    /// </summary>
    internal static class BlueprintLibrary
    {
        /// <summary>The user folder.</summary>
        public static string UserFolder => Path.Combine(BepInEx.Paths.ConfigPath, Path.Combine("VikingColonies", "blueprints"));

        // --- access ---------------------------------------------------------------------------------

        /// <summary>The level-1 design for a building. <paramref name="source"/> is where it came from (the file path, or "built-in").</summary>
        public static BlueprintFile For(BuildingType type, out string source)
        {
            // Delegates to the levelled overload, so level 1 shares its cache entry with a direct
            // call for level 1.
            return For(type, 1, out source);
        }

        /// <summary>The design for a building at <paramref name="level"/>. <paramref name="source"/> is where it came from (the file path, or "built-in").</summary>
        public static BlueprintFile For(BuildingType type, int level, out string source)
        {
            // This name is the key for both s_cache and s_sources, and it is the name Forget must
            // be given to drop the entry.
            string file = BlueprintNames.FileName(type.Id, level);
            if (!s_cache.TryGetValue(file, out var blueprint))
            {
                string where;
                // The built-in loader runs only when the user loader returns null. When both fail,
                // null is cached, so a missing design is not looked for again until Forget.
                blueprint = LoadUser(type, file, out where) ?? LoadBuiltIn(type, file, out where);
                s_cache[file] = blueprint;
                s_sources[file] = where;
            }
            // Reading from s_sources lets a cache hit report the same source as the first load. A
            // design found nowhere still reports "built-in", because LoadBuiltIn sets that before
            // looking.
            s_sources.TryGetValue(file, out source);
            return blueprint;
        }

        /// <summary>The blueprint's pieces as costs.</summary>
        public static List<PieceCost> CostsOf(BlueprintFile blueprint)
        {
            var costs = new List<PieceCost>();
            foreach (BlueprintPiece piece in blueprint.Pieces)
            {
                // Names starting with "vc_" produce no cost entry at all, so the result can hold
                // fewer entries than Pieces, and its indices don't line up with them.
                if (piece.Name.StartsWith("vc_"))
                    continue; // a structure, not an item
                GameObject prefab = PrefabManager.Instance.GetPrefab(piece.Name);
                // Pieces whose prefab is missing or lacks a Piece component are also dropped
                // without a warning.
                Piece definition = prefab != null ? prefab.GetComponent<Piece>() : null;
                if (definition == null)
                    continue;
                // An empty string stands for a piece with no crafting station.
                string station = definition.m_craftingStation != null ? Utils.GetPrefabName(definition.m_craftingStation.gameObject) : "";
                // A null requirement array counts as empty, and requirements without an item are
                // skipped. Only item prefab names are collected, not amounts.
                IEnumerable<string> items = (definition.m_resources ?? new Piece.Requirement[0])
                    .Where(r => r.m_resItem != null)
                    .Select(r => Utils.GetPrefabName(r.m_resItem.gameObject));
                costs.Add(new PieceCost(station, items));
            }
            return costs;
        }

        /// <summary>Drops cached copies so a changed file is reread on the next build.</summary>
        public static void Forget(string file)
        {
            s_cache.Remove(file);
            s_sources.Remove(file);
        }

        /// <summary>Saves a design under <paramref name="name"/> ("chapel", or "chapel_L2"), no ".blueprint" extension. See <see cref="UserFolder"/>.</summary>
        /// <returns>the path written, or null if nothing could be written; <paramref name="kept"/> is the earlier copy that was kept (null if there wasn't one); <paramref name="problem"/> is why the named file wasn't written otherwise (and null when it was)</returns>
        public static string Save(string name, BlueprintFile blueprint, out string kept, out string problem)
        {
            // The name is checked before any disk work, so a rejected name throws and leaves the
            // folder untouched.
            if (!BlueprintNames.IsPlainName(name))
                throw new ArgumentException("'" + name + "' isn't a plain design name");
            kept = null;
            problem = null;
            try
            {
                // Succeeds without change when the folder already exists.
                Directory.CreateDirectory(UserFolder);
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                problem = "the folder " + UserFolder + " couldn't be made (" + e.Message + "), so nothing was saved";
                return null;
            }
            // The backup helper decides what is kept and whether the named file is written; its
            // Kept and Problem values are passed out unchanged.
            var save = BlueprintBackups.Save(new DiskFolder(UserFolder), name + ".blueprint", blueprint.ToLines().ToList());
            kept = save.Kept;
            problem = save.Problem;
            // The returned path is rebuilt here from the folder and name. A null result means the
            // helper reported the file as not saved.
            return save.Saved ? Path.Combine(UserFolder, name + ".blueprint") : null;
        }

        // --- loading --------------------------------------------------------------------------------

        // A .blueprint in the user folder, or null if there isn't one (or it's unusable).
        private static BlueprintFile LoadUser(BuildingType type, string file, out string source)
        {
            source = null;
            string path = Path.Combine(UserFolder, file + ".blueprint");
            // A missing user file is the normal case and falls through to the built-in design
            // without a warning.
            if (!File.Exists(path))
                return null;
            BlueprintFile blueprint;
            try
            {
                // Only an IOException while reading is caught here and turned into a fallback with
                // a warning.
                blueprint = BlueprintFile.Parse(File.ReadAllLines(path));
            }
            catch (IOException e)
            {
                Log.Warn("Couldn't read " + path + " (" + e.Message + "); using the built-in " + file + " blueprint.");
                return null;
            }
            if (!Usable(type, blueprint, path))
                return null;
            source = path;
            return blueprint;
        }

        // The blueprint compiled into this DLL, or null if there isn't one (or it's unusable).
        private static BlueprintFile LoadBuiltIn(BuildingType type, string file, out string source)
        {
            // Set before the resource lookup, so even a failed built-in load reports "built-in".
            source = "built-in";
            // For a file name "chapel_L2" this looks up
            // "VikingColonies.Blueprints.chapel_L2.blueprint".
            string resource = "VikingColonies.Blueprints." + file + ".blueprint";
            using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resource))
            {
                // An absent resource returns null without a warning; For then caches that null.
                if (stream == null)
                    return null;
                var lines = new List<string>();
                using (var reader = new StreamReader(stream))
                    for (string line = reader.ReadLine(); line != null; line = reader.ReadLine())
                        lines.Add(line);
                // Lines are read with StreamReader's default encoding handling and parsed in the
                // same way as a user file.
                BlueprintFile blueprint = BlueprintFile.Parse(lines);
                return Usable(type, blueprint, resource) ? blueprint : null;
            }
        }

        // A blueprint with no chest in it can't stand in for this building.
        private static bool Usable(BuildingType type, BlueprintFile blueprint, string where)
        {
            // Parse problems are only logged; they never make a design unusable on their own.
            foreach (string problem in blueprint.Problems)
                Log.Warn(where + ": " + problem + " (skipped)");
            // The chest's position is marked by a piece whose name equals the building type's
            // prefab name; without one, the design is rejected.
            if (!blueprint.Pieces.Any(p => p.Name == type.PrefabName))
            {
                Log.Warn(where + " has no " + type.PrefabName + " line marking where the chest goes; it can't be used for a " + type.Id + ".");
                return false;
            }
            // A piece the game doesn't know (from a mod that isn't installed, or a typo): skipping it is the right call, but say so once, not on every build.
            foreach (string name in blueprint.Pieces.Select(p => p.Name).Where(n => !n.StartsWith("vc_")).Distinct())
                if (PrefabManager.Instance.GetPrefab(name) == null && s_unknownWarned.Add(name))
                    Log.Warn(where + ": the game has no piece called '" + name + "' (from a mod that isn't installed?); it will be skipped.");
            // Unknown pieces never make a design unusable; the missing chest is the only reason
            // for rejection.
            return true;
        }

        /// <summary>
        /// Logs the measured extent of every piece in the built-in library, so the authored sizes
        /// can be checked against what the loaded game actually contains.
        /// </summary>
        public static void LogPlaceholderShapes()
        {
            // The town hall is left out, and levels are fixed at 1 to 5, whatever a type actually
            // has.
            foreach (BuildingType type in BuildingTypes.All.Where(t => t.Id != "townhall"))
                for (int level = 1; level <= 5; level++)
                {
                    // Reads the embedded resource directly, bypassing the cache and the user
                    // folder. Usable still runs, so parse problems are logged again, while
                    // unknown-piece warnings stay deduplicated.
                    BlueprintFile blueprint = LoadBuiltIn(type, BlueprintNames.FileName(type.Id, level), out _);
                    if (blueprint == null)
                    {
                        Log.Warn($"No usable built-in blueprint for {type.Id} level {level}");
                        continue;
                    }
                    foreach (string name in blueprint.Pieces.Select(p => p.Name).Where(n => !n.StartsWith("vc_")).Distinct())
                    {
                        GameObject prefab = PrefabManager.Instance.GetPrefab(name);
                        if (prefab == null)
                            continue;
                        UnityEngine.Bounds extents = PieceShape.Of(prefab).Extents;
                        // Vectors are printed with two decimals, for example "from (-1.00, 0.00,
                        // -1.00) to (1.00, 2.00, 1.00)".
                        Log.Info($"Piece shape {name}: from {extents.min:F2} to {extents.max:F2}");
                    }
                }
        }

        // --- members --------------------------------------------------------------------------------

        private static readonly Dictionary<string, BlueprintFile> s_cache = new Dictionary<string, BlueprintFile>();
        /// <summary>
        /// Uses the same keys as s_cache; the two dictionaries are always filled and emptied
        /// together.
        /// </summary>
        private static readonly Dictionary<string, string> s_sources = new Dictionary<string, string>();
        /// <summary>
        /// Names already warned about for the whole process; Forget does not clear it, so a
        /// reloaded design won't repeat the warning.
        /// </summary>
        private static readonly HashSet<string> s_unknownWarned = new HashSet<string>();

        /// <summary>One real folder as an <see cref="IDesignFolder"/>.</summary>
        private sealed class DiskFolder : IDesignFolder
        {
            /// <summary>
            /// Every name passed to this class is a file name relative to this folder.
            /// </summary>
            private readonly string _folder;

            public DiskFolder(string folder)
            {
                _folder = folder;
            }

            private string PathOf(string name)
            {
                return Path.Combine(_folder, name);
            }

            public IEnumerable<string> Names()
            {
                // Returns bare file names of files directly in the folder, not their paths and not
                // subfolders.
                return Directory.GetFiles(_folder).Select(Path.GetFileName);
            }

            public bool Exists(string name)
            {
                return File.Exists(PathOf(name));
            }

            public IList<string> ReadLines(string name)
            {
                return File.ReadAllLines(PathOf(name));
            }

            public void WriteLines(string name, IList<string> lines)
            {
                // Replaces any existing file of that name.
                File.WriteAllLines(PathOf(name), lines.ToArray());
            }

            public void Copy(string from, string to)
            {
                // File.Copy without the overwrite flag throws if the target already exists.
                File.Copy(PathOf(from), PathOf(to));
            }

            public void Delete(string name)
            {
                File.Delete(PathOf(name));
            }

            public void Move(string from, string to)
            {
                // File.Move throws if the target already exists.
                File.Move(PathOf(from), PathOf(to));
            }
        }
    }
}
