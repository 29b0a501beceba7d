/*
 * Maps a hut type and level to a design, preferring a blueprint file in the user config folder
 * over one embedded in the assembly, and caches each result per file name together with where it
 * came from. For is the entry point. LoadUser and LoadBuiltIn both pass what they parse through
 * Usable, which rejects a design lacking the hut's chest line and warns once per unknown piece
 * name. Save writes into the same folder For reads from but leaves the cache alone, so a caller
 * that saves must call Forget before For will see the new file.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Jotunn.Managers;
using VikingColonies.Buildings;
using VikingColonies.Core;
using UnityEngine;

namespace VikingColonies.Construction
{
    /// <summary>
    /// Building designs by hut and level: a user blueprint in the config folder wins over the
    /// built-in one (For is the single loader); also reading, writing and costing designs.
    /// </summary>
    internal static class BlueprintLibrary
    {
        public static string UserFolder =>
            System.IO.Path.Combine(BepInEx.Paths.ConfigPath, "VikingColonies", "blueprints");

        public static BlueprintFile For(BuildingType type, out string source) => For(type, 1, out source);

        public static BlueprintFile For(BuildingType type, int level, out string source)
        {
            string file = BlueprintNames.FileName(type.Id, level);
            // A failed lookup is cached too: when both loaders return null, null is stored, and
            // later calls return null without rereading anything until Forget removes the entry.
            if (!s_cache.TryGetValue(file, out BlueprintFile blueprint))
            {
                // The user file wins. When it is missing, unreadable or unusable, the built-in
                // design is used, and LoadBuiltIn overwrites origin with "built-in" even if it
                // also returns null.
                blueprint = LoadUser(type, file, out string origin) ?? LoadBuiltIn(type, file, out origin);
                s_cache[file] = blueprint;
                s_sources[file] = origin;
            }
            s_sources.TryGetValue(file, out source);
            return blueprint;
        }

        /// <summary>
        /// Returns one PieceCost per blueprint piece whose prefab is known and has a Piece
        /// component, in blueprint order. A repeated piece adds repeated entries, and a piece with
        /// no crafting station gets an empty station name.
        /// </summary>
        public static List<PieceCost> CostsOf(BlueprintFile blueprint)
        {
            var costs = new List<PieceCost>();
            foreach (BlueprintPiece piece in blueprint.Pieces)
            {
                if (piece.Name.StartsWith("vc_"))
                {
                    continue;
                }
                GameObject prefab = PrefabManager.Instance.GetPrefab(piece.Name);
                Piece component = prefab != null ? prefab.GetComponent<Piece>() : null;
                if (component == null)
                {
                    continue;
                }
                string station = component.m_craftingStation != null ? Utils.GetPrefabName(component.m_craftingStation.gameObject) : "";
                // Null requirements count as none, and requirements without an item are dropped.
                var mats = (component.m_resources ?? new Piece.Requirement[0])
                    .Where(r => r.m_resItem != null).Select(r => Utils.GetPrefabName(r.m_resItem.gameObject));
                costs.Add(new PieceCost(station, mats));
            }
            return costs;
        }

        public static void Forget(string file)
        {
            // Both maps are cleared together so the cached design and its source can't disagree.
            s_cache.Remove(file);
            s_sources.Remove(file);
        }

        /// <summary>Writes a blueprint to the user folder, overwriting previous saves of the same name.</summary>
        public static string Save(string name, BlueprintFile blueprint)
        {
            // Only plain names reach the path, so the file always lands directly in UserFolder.
            if (!BlueprintNames.IsPlainName(name))
            {
                throw new ArgumentException("'" + name + "' isn't a plain design name");
            }
            System.IO.Directory.CreateDirectory(UserFolder);
            string path = System.IO.Path.Combine(UserFolder, name + ".blueprint");
            // Overwrites any earlier file of the same name without asking.
            System.IO.File.WriteAllLines(path, blueprint.ToLines().ToArray());
            return path;
        }

        private static BlueprintFile LoadUser(BuildingType type, string file, out string source)
        {
            source = null;
            string path = System.IO.Path.Combine(UserFolder, file + ".blueprint");
            if (!System.IO.File.Exists(path))
            {
                return null;
            }
            BlueprintFile blueprint;
            // Only IOException is caught here, so any other exception thrown while reading or
            // parsing propagates out of For.
            try
            {
                blueprint = BlueprintFile.Parse(System.IO.File.ReadAllLines(path));
            }
            catch (System.IO.IOException e)
            {
                Log.Warn($"Couldn't read {path} ({e.Message}); using the built-in {file} blueprint.");
                return null;
            }
            if (!Usable(type, blueprint, path))
            {
                return null;
            }
            source = path;
            return blueprint;
        }

        private static BlueprintFile LoadBuiltIn(BuildingType type, string file, out string source)
        {
            source = "built-in";
            string resource = "VikingColonies.Blueprints." + file + ".blueprint";
            // A missing resource gives a null stream, so the level simply has no built-in design.
            using (System.IO.Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resource))
            {
                if (stream == null)
                {
                    return null;
                }
                var lines = new List<string>();
                using (var reader = new System.IO.StreamReader(stream))
                {
                    string line;
                    while ((line = reader.ReadLine()) != null)
                    {
                        lines.Add(line);
                    }
                }
                BlueprintFile blueprint = BlueprintFile.Parse(lines);
                return Usable(type, blueprint, resource) ? blueprint : null;
            }
        }

        public static void LogPlaceholderShapes()
        {
            // Checks every level from 1 to 5 straight from the embedded resources, bypassing the
            // cache and user files, and logs each distinct known piece's bounds. Pieces named
            // "vc_…" and the townhall are skipped.
            foreach (BuildingType type in BuildingTypes.All.Where(t => t.Id != "townhall"))
            {
                for (int level = 1; level <= 5; level++)
                {
                    BlueprintFile blueprint = LoadBuiltIn(type, BlueprintNames.FileName(type.Id, level), out _);
                    if (blueprint == null)
                    {
                        Log.Warn($"No usable built-in blueprint for {type.Id} level {level}");
                        continue;
                    }
                    foreach (string name in blueprint.Pieces.Select(p => p.Name)
                                                     .Where(n => !n.StartsWith("vc_")).Distinct())
                    {
                        UnityEngine.GameObject prefab = PrefabManager.Instance.GetPrefab(name);
                        if (prefab == null)
                        {
                            continue;
                        }
                        Bounds bounds = PieceShape.Of(prefab).Extents;
                        Log.Info($"Piece shape {name}: from {bounds.min:F2} to {bounds.max:F2}");
                    }
                }
            }
        }

        /// <summary>
        /// Shared by all designs for the whole session, so a name already warned about for one
        /// design is not warned about again for another.
        /// </summary>
        private static readonly HashSet<string> s_unknownWarned = new HashSet<string>();
        private static readonly Dictionary<string, BlueprintFile> s_cache = new Dictionary<string, BlueprintFile>();
        private static readonly Dictionary<string, string> s_sources = new Dictionary<string, string>();

        private static bool Usable(BuildingType type, BlueprintFile blueprint, string where)
        {
            // Parse problems are only logged; they do not make the design unusable.
            foreach (string problem in blueprint.Problems)
            {
                Log.Warn($"{where}: {problem} (skipped)");
            }
            // The chest line is the one hard requirement. Without a piece named after the hut's
            // prefab, the design is rejected and the caller falls back or gets null.
            if (!blueprint.Pieces.Any(p => p.Name == type.PrefabName))
            {
                Log.Warn($"{where} has no {type.PrefabName} line marking where the chest goes; it can't be used for a {type.Id}.");
                return false;
            }
            // Unknown piece names are only warned about, and the design is still accepted.
            foreach (string name in blueprint.Pieces.Select(p => p.Name)
                                             .Where(n => !n.StartsWith("vc_")).Distinct())
            {
                // Distinct: a name may repeat; each unknown name is warned about only once.
                if (PrefabManager.Instance.GetPrefab(name) == null && s_unknownWarned.Add(name))
                {
                    Log.Warn($"{where}: the game has no piece called '{name}' (from a mod that isn't installed?); it will be skipped.");
                }
            }
            return true;
        }
    }
}
