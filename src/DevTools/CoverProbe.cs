/*
 * Measures the game's own cover and roof values and writes or logs them, only calling the game's
 * code and never changing how it computes cover. Report takes the crafting stations, beds and
 * pieces whose site id matches one building and samples Cover.GetCoverForPoint at each of them and
 * over a 3D grid in the building's local frame. It then writes one JSON file per building type and
 * level. The F, Vec, Str and Pair helpers build that JSON by hand and also format the console
 * command's log lines. CoverTestCommand runs a coroutine that spawns sample pieces 20 m ahead of
 * the player and logs the cover under each. It then forces rain, logs the roof and wet fields of a
 * wall's WearNTear over time, and ends by listing the layers in Cover's static masks.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using HarmonyLib;
using Jotunn.Entities;
using UnityEngine;

namespace VikingColonies.DevTools
{
    /// <summary>Design measurements, for the test world. Reads the game's cover at a colony's crafting
    /// stations, beds and a grid over its pieces, and writes them to JSON in the BepInEx folder. The game's
    /// cover never depends on our code: these call it.</summary>
    internal static class CoverProbe
    {
        /// <summary>
        /// Layers a grid spot is tested against for the "inside" flag: a spot counts as inside when
        /// a 0.05 m sphere there overlaps any of them.
        /// </summary>
        private static readonly int s_solid = LayerMask.GetMask(
            "Default", "static_solid", "Default_small", "piece", "terrain");

        /// <summary>
        /// Output folder is the BepInEx root, then VikingColonies, then cover. Report creates it
        /// before every write, so it need not exist beforehand.
        /// </summary>
        public static string Folder => Path.Combine(Path.Combine(BepInEx.Paths.BepInExRootPath, "VikingColonies"), "cover");

        /// <summary>For every crafting station and bed in the colony, and for every spot of the grid over it:
        /// where it is, its cover and whether it is under a roof, in the game's own `cover` and `roof` rays.
        /// Returns lines to show where another command runs.</summary>
        public static System.Collections.Generic.List<string> Report(Construction.ConstructionModule site, float step)
        {
            // Per-item console lines. The summary is inserted at index 0 once everything is
            // counted, so it still comes first.
            var lines = new System.Collections.Generic.List<string>();
            string head = $"vc_build cover: {site.Building.TypeId} level {site.Building.Level}: ";
            // Every position in the report is in this site's local frame, so one building type
            // placed elsewhere or rotated gives comparable coordinates.
            Transform frame = site.transform;
            var stations = new System.Collections.Generic.List<string>();
            // FindObjectsByType scans every loaded station, so the site-id filter below is what
            // keeps this building's stations and drops all others.
            foreach (var ws in UnityEngine.Object.FindObjectsByType<CraftingStation>(FindObjectsSortMode.None))
            {
                // Destroyed objects compare equal to null under Unity's overloaded ==, so they are
                // skipped along with other sites' stations.
                if (ws == null || VikingColonies.Construction.PiecePlacer.SiteOf(ws.gameObject) != site.Building.Id)
                {
                    continue;
                }
                // The station's own roof check point is used when it is set; otherwise its origin
                // is used.
                Transform point = ws.m_roofCheckPoint != null ? ws.m_roofCheckPoint : ws.transform;
                float cover; bool roof;
                // The same 0.5 last argument is passed at every call in this file, so stations,
                // beds and grid spots are measured alike.
                Cover.GetCoverForPoint(point.position, out cover, out roof, 0.5f);
                string name = Utils.GetPrefabName(ws.gameObject);
                // needsRoof copies m_craftRequireRoof, so a station that needs a roof but reads
                // roof false stands out. The name goes through Str, so quotes and backslashes are
                // escaped.
                stations.Add("{" + Pair("name", Str(name)) + ", " + Pair("at", Vec(frame.InverseTransformPoint(point.position))) + ", " + Pair("cover", F(cover)) + ", " + Pair("roof", roof ? "true" : "false") + ", " + Pair("needsRoof", ws.m_craftRequireRoof ? "true" : "false") + "}");
                // The console line prints the bool with default formatting (True/False), unlike
                // the lowercase literals in the JSON.
                lines.Add(head + string.Format("{0} at {1} cover {2}, under a roof {3}", name, Vec(frame.InverseTransformPoint(point.position)), F(cover), roof));
            }
            var beds = new System.Collections.Generic.List<string>();
            foreach (var bed in UnityEngine.Object.FindObjectsByType<Bed>(FindObjectsSortMode.None))
            {
                if (bed == null || VikingColonies.Construction.PiecePlacer.SiteOf(bed.gameObject) != site.Building.Id)
                {
                    continue;
                }
                // Beds are sampled 1 m above their origin, and the recorded "at" is that raised
                // point rather than the bed's origin.
                Vector3 p = bed.transform.position + Vector3.up;
                float cover; bool roof;
                Cover.GetCoverForPoint(p, out cover, out roof, 0.5f);
                beds.Add("{" + Pair("name", Str(Utils.GetPrefabName(bed.gameObject))) + ", " + Pair("at", Vec(frame.InverseTransformPoint(p))) + ", " + Pair("cover", F(cover)) + ", " + Pair("roof", roof ? "true" : "false") + "}");
            }
            // Local positions of every piece of this site, used only to bound the grid.
            var pieces = UnityEngine.Object.FindObjectsByType<Piece>(FindObjectsSortMode.None)
                .Where(p => p != null && VikingColonies.Construction.PiecePlacer.SiteOf(p.gameObject) == site.Building.Id)
                .Select(p => frame.InverseTransformPoint(p.transform.position)).ToList();
            var grid = new System.Collections.Generic.List<string>();
            // A site with no pieces gets no grid, and the JSON then holds an empty grid array.
            if (pieces.Count > 0)
            {
                // The bounds are padded 1 m outward in x and z. Height runs from 0.5 to the
                // highest piece origin, but never below 0.5, so a flat site still gets one layer.
                // Example: pieces with x from 2 to 6 give x from 1 to 7, which with step 2 samples
                // 1, 3, 5 and 7.
                Vector3 low = new Vector3(pieces.Min(p => p.x) - 1f, 0.5f, pieces.Min(p => p.z) - 1f);
                Vector3 high = new Vector3(pieces.Max(p => p.x) + 1f, Mathf.Max(0.5f, pieces.Max(p => p.y)), pieces.Max(p => p.z) + 1f);
                // The 0.001 slack keeps the last row from being lost to rounding that builds up
                // over repeated float additions. The step must be positive or the loop does not
                // advance.
                for (float x = low.x; x <= high.x + 0.001f; x += step)
                {
                    for (float z = low.z; z <= high.z + 0.001f; z += step)
                    {
                        // y is the innermost loop, so the JSON lists spots column by column,
                        // bottom to top.
                        for (float y = low.y; y <= high.y + 0.001f; y += step)
                        {
                            // Despite its name, this is a point in the site's local frame. It is
                            // what the JSON records, and TransformPoint turns it into the world
                            // position that is measured.
                            Vector3 world = new Vector3(x, y, z);
                            Vector3 spot = frame.TransformPoint(world);
                            float cover; bool roof;
                            Cover.GetCoverForPoint(spot, out cover, out roof, 0.5f);
                            // Triggers are ignored. The "inside" key is written only when the
                            // sphere overlaps something, so a missing key means not inside.
                            bool inside = Physics.CheckSphere(spot, 0.05f, s_solid, QueryTriggerInteraction.Ignore);
                            grid.Add("{" + Pair("at", Vec(world)) + ", " + Pair("cover", F(cover)) + ", " + Pair("roof", roof ? "true" : "false") + (inside ? ", " + Pair("inside", "true") : "") + "}");
                        }
                    }
                }
            }
            Directory.CreateDirectory(Folder);
            // The file is named TypeId-Level.json, so measuring the same type and level again
            // replaces the earlier file.
            string file = Path.Combine(Folder, $"{site.Building.TypeId}-{site.Building.Level}.json");
            // The JSON is assembled by hand with one grid spot per line. UTF8Encoding(false)
            // writes no byte order mark.
            File.WriteAllText(file, "{\n  " + Pair("hut", Str(site.Building.TypeId)) + ",\n  " + Pair("level", site.Building.Level.ToString(CultureInfo.InvariantCulture)) + ",\n  " + Pair("step", F(step)) + ",\n  " + Pair("stations", "[" + string.Join(", ", stations) + "]") + ",\n  " + Pair("beds", "[" + string.Join(", ", beds) + "]") + ",\n  " + Pair("grid", "[\n    " + string.Join(",\n    ", grid) + "\n  ]") + "\n}\n", new System.Text.UTF8Encoding(false));
            lines.Insert(0, head + string.Format("{0} stations, {1} beds, {2} grid spots written to {3}", stations.Count, beds.Count, grid.Count, file));
            return lines;
        }

        /// <summary>The layers each of the game's cover masks has switched on, so the design notes say what
        /// `cover` and `roof` really look at.</summary>
        public static System.Collections.Generic.IEnumerable<string> RayLayers()
        {
            // Every static int field declared on Cover is read as a layer mask. Reflection through
            // AccessTools reaches private fields as well.
            foreach (var field in AccessTools.GetDeclaredFields(typeof(global::Cover)).Where(f => f.IsStatic && f.FieldType == typeof(int)))
            {
                int mask = (int)field.GetValue(null);
                // Each set bit from 0 to 31 becomes a layer name, and layers without a name are
                // dropped. Example: mask 5 has bits 0 and 2 set, so it lists layers 0 and 2.
                var names = Enumerable.Range(0, 32).Where(i => (mask & (1 << i)) != 0).Select(LayerMask.LayerToName).Where(n => n.Length > 0);
                yield return string.Format("{0} {1}: {2}", field.Name, mask, string.Join(", ", names));
            }
        }

        /// <summary>
        /// The key is quoted but not escaped. The value must already be JSON text, such as the
        /// output of F, Vec or Str.
        /// </summary>
        internal static string Pair(string key, string value) { return "\"" + key + "\": " + value; }
        /// <summary>
        /// Keeps at most three decimals and uses the invariant culture, so the separator is always
        /// a point: 1.23456 gives 1.235 and 2 gives 2.
        /// </summary>
        internal static string F(float v) { return v.ToString("0.###", CultureInfo.InvariantCulture); }
        internal static string Vec(Vector3 v) { return "[" + F(v.x) + ", " + F(v.y) + ", " + F(v.z) + "]"; }
        /// <summary>
        /// Backslashes are escaped before quotes, so the backslashes added for quotes are not
        /// doubled. Null becomes an empty JSON string.
        /// </summary>
        internal static string Str(string s) { return "\"" + (s ?? "").Replace("\\", "\\\\").Replace("\"", "\\\"") + "\""; }
    }

    /// <summary>
    /// The measuring runs in a coroutine, so the waits between spawning, measuring and removing
    /// pieces take game time rather than blocking a frame.
    /// </summary>
    internal sealed class CoverTestCommand : ConsoleCommand
    {
        public override string Name { get { return "vc_covertest"; } }
        public override string Help { get { return "VikingColonies (design tools, test worlds only): 'vc_covertest' reads the game's cover at a spot 20 m ahead in the open, under a floor, a flat roof, a 45° roof and beside a wall, and the layers the cover rays see"; } }
        public override bool IsCheat { get { return true; } }

        public override void Run(string[] args)
        {
            // When the refusal helper returns true, the command stops before touching the player
            // or the world.
            if (DevHelpers.RefuseOutsideTestWorld(Name))
            {
                return;
            }
            Player player = Player.m_localPlayer;
            if (player == null)
            {
                return;
            }
            // The coroutine is hosted by the plugin instance and runs for several minutes of game
            // time.
            Plugin.Instance.StartCoroutine(Measure(player));
        }

        private static IEnumerator Measure(Player player)
        {
            // Forward is flattened onto the horizontal plane, so looking up or down does not tilt
            // the measuring spot.
            Vector3 forward = Vector3.ProjectOnPlane(player.transform.forward, Vector3.up).normalized;
            Vector3 spot = player.transform.position + forward * 20f;
            // The spot sits 0.5 m above the ground height, and every test piece is placed relative
            // to it.
            spot.y = ZoneSystem.instance.GetGroundHeight(spot) + 0.5f;
            Quaternion rotation = Quaternion.LookRotation(forward);

            // A null prefab means nothing is spawned, which gives the open-ground baseline.
            var cases = new KeyValuePair<string, string>[]
            {
                new KeyValuePair<string, string>("open", null),
                new KeyValuePair<string, string>("wood_floor", "wood_floor"),
                new KeyValuePair<string, string>("wood_roof_top", "wood_roof_top"),
                new KeyValuePair<string, string>("wood_roof", "wood_roof"),
                new KeyValuePair<string, string>("wood_roof_45", "wood_roof_45"),
                new KeyValuePair<string, string>("woodwall beside", "woodwall"),
            };
            foreach (var probe in cases)
            {
                GameObject piece = null;
                // A prefab that cannot be found is logged and its case is skipped without any
                // wait.
                if (probe.Value != null)
                {
                    GameObject prefab = ZNetScene.instance.GetPrefab(probe.Value);
                    if (prefab == null)
                    {
                        Log.Event("vc_covertest: no prefab " + probe.Value);
                        continue;
                    }
                    // Cross(up, forward) points to the player's right, so the wall stands 1 m to
                    // the side and 0.5 m up. Every other piece hangs 2 m straight above the spot.
                    Vector3 at = probe.Value == "woodwall"
                        ? spot + Vector3.Cross(Vector3.up, forward) * 1f + Vector3.up * 0.5f
                        : spot + Vector3.up * 2f;
                    piece = UnityEngine.Object.Instantiate(prefab, at, rotation);
                    WearNTear wear = piece.GetComponent<WearNTear>();
                    if (wear != null)
                    {
                        wear.m_noSupportWear = false;
                    }
                }
                // Every case, the open one included, waits the same half second before measuring,
                // so all cases are timed alike.
                yield return new WaitForSeconds(0.5f);
                float cover;
                bool roof;
                Cover.GetCoverForPoint(spot, out cover, out roof, 0.5f);
                Log.Event($"vc_covertest: {probe.Key}: cover {CoverProbe.F(cover)}, under a roof {roof}");
                if (piece != null)
                {
                    // Ownership is claimed when the piece's view is valid but owned elsewhere, and
                    // only then does ZNetScene destroy it.
                    ZNetView view = piece.GetComponent<ZNetView>();
                    if (view != null && view.IsValid() && !view.IsOwner())
                    {
                        view.ClaimOwnership();
                    }
                    ZNetScene.instance.Destroy(piece);
                }
                // This short gap separates one case's removal from the next spawn.
                yield return new WaitForSeconds(0.3f);
            }

            // Rain is forced until the end of the routine, where the empty string clears the
            // forced environment.
            EnvMan.instance.SetForceEnvironment("Rain");
            yield return new WaitForSeconds(5f);
            // EnvMan.IsWet is logged after 5 s to show whether forcing rain took effect.
            Log.Event($"vc_covertest: rain forced: wet {EnvMan.IsWet()}");
            GameObject wall = ZNetScene.instance.GetPrefab("woodwall");
            Vector3 ground = spot - Vector3.up * 0.5f;
            // This wall, standing at the spot itself, is the object whose WearNTear fields every
            // rain case reads. Without the prefab, runs is empty and all rain cases are skipped.
            GameObject probeShelter = wall != null ? UnityEngine.Object.Instantiate(wall, ground + Vector3.up * 1f, rotation) : null;
            if (probeShelter != null)
            {
                // The 35 s head start is waited only when the wall exists.
                yield return new WaitForSeconds(35f);
            }

            // Heights are measured from the ground under the spot. "Half over" shifts the roof 1.5
            // m forward, and the last case stacks a roof 1.5 m above a floor.
            var roofProbes = new RainCase[]
            {
                new RainCase("open"),
                new RainCase("wood_floor", "wood_floor", ground + Vector3.up * 3f),
                new RainCase("wood_roof", "wood_roof", ground + Vector3.up * 3f),
                new RainCase("wood_roof half over", "wood_roof", ground + Vector3.up * 3f + forward * 1.5f),
                new RainCase("wood_floor on top", "wood_floor", ground + Vector3.up * 2.04f),
                new RainCase("wood_floor under a wood_roof", "wood_floor", ground + Vector3.up * 3f, "wood_roof", ground + Vector3.up * 4.5f),
            };
            // Each prefab's own roof fields are logged once over all cases, the first time it is
            // spawned.
            var reported = new System.Collections.Generic.HashSet<string>();
            var runs = probeShelter != null ? roofProbes : new RainCase[0];
            foreach (var rain in runs)
            {
                var placed = new System.Collections.Generic.List<GameObject>();
                // A piece whose prefab is missing is skipped alone, and the case still runs its
                // full timings.
                for (int i = 0; i < rain.Prefabs.Length; i++)
                {
                    GameObject prefab = ZNetScene.instance.GetPrefab(rain.Prefabs[i]);
                    GameObject made = prefab != null ? UnityEngine.Object.Instantiate(prefab, rain.At[i], rotation) : null;
                    if (made == null)
                    {
                        continue;
                    }
                    placed.Add(made);
                    WearNTear wear = made.GetComponent<WearNTear>();
                    if (wear != null)
                    {
                        wear.m_noSupportWear = false;
                    }
                    if (reported.Add(rain.Prefabs[i]))
                    {
                        Log.Event("vc_covertest: rain piece " + rain.Prefabs[i] + ": " + PieceRoofFields(made));
                    }
                }
                // Log times add up: 3 s, then 3 + 9 = 12 s. Pieced cases then log at 12 + 63 = 75
                // s, and the open case logs at 70 s and 130 s.
                yield return new WaitForSeconds(3f);
                Log.Event("vc_covertest: rain " + rain.Label + " after 3 s: " + RoofFields(probeShelter));
                yield return new WaitForSeconds(9f);
                Log.Event("vc_covertest: rain " + rain.Label + " after 12 s: " + RoofFields(probeShelter));
                if (rain.Prefabs.Length == 0)
                {
                    yield return new WaitForSeconds(58f);
                    Log.Event("vc_covertest: rain " + rain.Label + " after 70 s: " + RoofFields(probeShelter));
                    yield return new WaitForSeconds(60f);
                    Log.Event("vc_covertest: rain " + rain.Label + " after 130 s: " + RoofFields(probeShelter));
                }
                else
                {
                    yield return new WaitForSeconds(63f);
                    Log.Event("vc_covertest: rain " + rain.Label + " after 75 s: " + RoofFields(probeShelter));
                }
                // Only what this case spawned is removed. The wall stays in place for the next
                // case.
                foreach (GameObject made in placed)
                {
                    Remove(made);
                }
                yield return new WaitForSeconds(0.3f);
            }

            // The wall is removed and the forced environment cleared before the layer listing and
            // the final "done" line.
            if (probeShelter != null) Remove(probeShelter);
            EnvMan.instance.SetForceEnvironment("");
            foreach (string layer in CoverProbe.RayLayers())
            {
                Log.Event("vc_covertest: ray layers " + layer);
            }
            Log.Event("vc_covertest: done");
        }

        // A probe: prefabs and where they go, or none for open ground.
        private sealed class RainCase
        {
            public readonly string Label;
            public readonly string[] Prefabs;
            public readonly Vector3[] At;
            /// <summary>
            /// At[i] is where Prefabs[i] goes. The open case has both arrays empty, which is what
            /// selects its longer timing.
            /// </summary>
            public RainCase(string label) : this(label, new string[0], new Vector3[0]) { }
            public RainCase(string label, string prefab, Vector3 at) : this(label, new[] { prefab }, new[] { at }) { }
            public RainCase(string label, string prefab, Vector3 at, string prefab2, Vector3 at2) : this(label, new[] { prefab, prefab2 }, new[] { at, at2 }) { }
            private RainCase(string label, string[] prefabs, Vector3[] at) { Label = label; Prefabs = prefabs; At = at; }
        }

        /// <summary>
        /// Logs the declared non-static bool, float and int fields of the piece's Piece and
        /// WearNTear whose names contain "roof", then the piece's layer name.
        /// </summary>
        private static string PieceRoofFields(GameObject piece)
        {
            var lines = new System.Collections.Generic.List<string>();
            foreach (Component component in new Component[] { piece.GetComponent<Piece>(), piece.GetComponent<WearNTear>() })
            {
                if (component == null) continue;
                foreach (var field in AccessTools.GetDeclaredFields(component.GetType()).Where(f => !f.IsStatic))
                {
                    if (!field.Name.ToLowerInvariant().Contains("roof")) continue;
                    if (field.FieldType != typeof(bool) && field.FieldType != typeof(float) && field.FieldType != typeof(int)) continue;
                    object value = field.GetValue(component);
                    // Only value types pass the filter, so value is never null here.
                    lines.Add(component.GetType().Name + "." + field.Name + "=" + (value is float f ? CoverProbe.F(f) : value.ToString()));
                }
            }
            lines.Add("layer " + LayerMask.LayerToName(piece.layer));
            return string.Join(", ", lines);
        }

        private static string RoofFields(GameObject piece)
        {
            // A missing wall or a wall without WearNTear yields "no WearNTear" instead of fields.
            WearNTear wear = piece != null ? piece.GetComponent<WearNTear>() : null;
            if (wear == null)
            {
                return "no WearNTear";
            }
            var parts = new System.Collections.Generic.List<string>();
            foreach (var field in AccessTools.GetDeclaredFields(typeof(WearNTear))
                         .Where(f => !f.IsStatic))
            {
                string name = field.Name.ToLowerInvariant();
                // Only WearNTear fields whose names contain roof, wet or rain are reported, and
                // only for bool, float or int types.
                if (!(name.Contains("roof") || name.Contains("wet") || name.Contains("rain")))
                {
                    continue;
                }
                if (field.FieldType != typeof(bool) && field.FieldType != typeof(float) && field.FieldType != typeof(int))
                {
                    continue;
                }
                object value = field.GetValue(wear);
                parts.Add(field.Name + "=" + (value is float f ? CoverProbe.F(f) : value.ToString()));
            }
            // Health is appended after the matched fields on every read, so each log line also
            // shows how the wall's condition changes.
            parts.Add("health " + CoverProbe.F(wear.GetHealthPercentage()));
            return parts.Count > 0 ? string.Join(", ", parts) : "no roof or wet fields";
        }

        private static void Remove(GameObject piece)
        {
            // Removal goes through TestKit.Remove for the rain pieces and the wall alike.
            TestKit.Remove(piece);
        }
    }
}
