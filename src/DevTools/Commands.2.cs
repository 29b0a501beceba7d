/*
 * Two console commands that both refuse to run outside a test world. vc_look resolves each named
 * prefab, or the Usual list, from the scene or the item database. It keeps the renderers of the
 * nearest LOD that are not snow. For every drawable submesh it builds one JSON object of mesh,
 * texture, shader-property and LookStats figures, and it records each shader's property list once.
 * Everything is then written in a single call to look.json, and s_lopsided carries one figure per
 * renderer across its submeshes during a run. vc_logrestless starts a guarded coroutine that waits
 * for a worker and a target, then spawns a log half, rocks it kinematically for the chosen time
 * and destroys it afterwards.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;
using VikingColonies.Buildings;
using VikingColonies.Citizens;
using VikingColonies.Construction;
using VikingColonies.Core;
using VikingColonies.Jobs;

namespace VikingColonies.DevTools
{
    /// <summary>
    /// <c>vc_look</c> (in a test world): measures how the game draws each of
    /// these pieces (the measurement is in VikingColonies/Core/LookStats.cs) and
    /// writes it as JSON to BepInEx/VikingColonies/look.json.
    /// </summary>
    internal sealed class LookCommand : ConsoleCommand
    {
        public override string Name => "vc_look";

        public override string Help =>
            "VikingColonies (test worlds): 'vc_look [prefab ...]' measures how the game draws" +
            " its pieces (shader, texture size, brightness, colour, grain, normal maps, pixels" +
            " per metre, triangles) into BepInEx/VikingColonies/look.json";

        /// <summary>
        /// Flagged as a cheat for Jotunn's console; Run still checks for a test world on its own.
        /// </summary>
        public override bool IsCheat => true;

        /// <summary>The prefabs measured when none are named.</summary>
        internal static readonly string[] Usual =
        {
            "wood_pole2", "wood_pole", "wood_beam", "woodwall", "wood_wall_half", "wood_floor",
            "wood_door", "wood_stair", "piece_chest_wood", "piece_workbench", "Cart",
            "piece_chair", "piece_bench01", "piece_table", "itemstand", "sign", "piece_TrainingDummy",
            "piece_beehive", "piece_maypole", "wood_roof", "wood_roof_45", "bed", "piece_bed02",
            "piece_banner01", "piece_banner02", "piece_cloth_hanging_door", "rug_deer", "rug_wolf",
            "ArmorRagsChest", "CapeDeerHide", "fire_pit", "stone_wall_1x1", "Crow", "Wood",
            "RoundLog", "FineWood", "ElderBark", "AxeStone", "AxeFlint", "AxeBronze", "AxeIron",
            "Hammer", "piece_chest", "Beech_Stub", "FirTree_Stub", "Pinetree_01_Stub",
            "vc_field_marker"
        };

        /// <summary>Where the measurement is written.</summary>
        public static string FilePath => Path.Combine(
            Path.Combine(BepInEx.Paths.BepInExRootPath, "VikingColonies"), "look.json");

        /// <summary>
        /// How much of each renderer's own triangles hang off to one side of it
        /// (<see cref="LookStats.Lopsided"/>): computed once, where the mesh is
        /// already in our hands, and read back when the renderer's triangles come
        /// by again under each of its materials.
        /// </summary>
        private static readonly Dictionary<Renderer, double> s_lopsided =
            new Dictionary<Renderer, double>();

        public override void Run(string[] args)
        {
            if (DevHelpers.RefuseOutsideTestWorld(Name)) return;
            // The cache is static and outlives each call, so it is emptied here; otherwise figures
            // for renderers from an earlier run would be held and reused.
            s_lopsided.Clear();
            // Any argument replaces the whole Usual list, and each name is looked up exactly as
            // typed.
            var names = args.Length > 0 ? args : Usual;
            var entries = new List<string>();
            var shaders = new Dictionary<string, string>();
            int measured = 0;
            foreach (var name in names)
            {
                // Piece prefabs are searched in the scene first, with the object database as the
                // fallback; a name found in neither is reported and skipped, but it still counts
                // in the "of N prefabs" total.
                GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(name) : null;
                if (prefab == null && ObjectDB.instance != null)
                {
                    prefab = ObjectDB.instance.GetItemPrefab(name); // a banner's or a cape's piece
                }
                if (prefab == null) { BuildCommand.Print("vc_look: " + name + " missing"); continue; }
                // A prefab counts as measured only if enumerating all its entries throws nothing;
                // entries yielded before a failure are already added, so a failing prefab can
                // still leave some materials in the file.
                try
                {
                    foreach (var entry in Measure(prefab, shaders)) entries.Add(entry);
                    measured++;
                }
                catch (Exception ex) { BuildCommand.Print("vc_look: " + name + " failed: " + ex.Message); }
            }
            // Each shader value is already a JSON array built by ShaderProperties, so only the key
            // is quoted. For example, three prefabs with two submeshes each give six objects in
            // the materials array.
            var shaderJson = string.Join(",\n",
                shaders.Select(s => "  " + Quote(s.Key) + ": " + s.Value));
            string json = "{\n\"shaders\": {\n" + shaderJson + "\n},\n\"materials\": [\n"
                          + string.Join(",\n", entries) + "\n]\n}\n";
            // The folder under the BepInEx root is created when it is missing; the file is
            // overwritten on every run, as UTF-8 without a byte-order mark.
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
            File.WriteAllText(FilePath, json, new UTF8Encoding(false));
            BuildCommand.Print($"vc_look: measured {measured} of {names.Length} prefabs, {entries.Count} materials, {shaders.Count} shaders -> BepInEx/VikingColonies/look.json");
        }

        /// <summary>
        /// The renderers the ready piece (<see cref="WearNTear.m_new"/>) is drawn
        /// with: the far-away LODs and the snow are left out.
        /// </summary>
        internal static List<Renderer> LookRenderers(GameObject prefab)
        {
            var removal = prefab.GetComponent<WearNTear>();
            // With no WearNTear, or with m_new unset, the prefab itself is searched.
            GameObject toLook = removal != null && removal.m_new != null ? removal.m_new : prefab;

            // The renderers of the far-away LODs are left out; the LODGroups say
            // which their renderers are.
            var skip = new HashSet<Renderer>();
            // The true argument includes inactive groups and renderers, so children that are
            // switched off are searched too.
            foreach (var group in toLook.GetComponentsInChildren<LODGroup>(true))
            {
                LOD[] lods = group.GetLODs();
                // Removals happen per group, after that group's adds. A renderer on level 0 of one
                // group but on a far level of a later group is therefore added back and ends up
                // skipped.
                for (int i = 1; i < lods.Length; i++)
                    foreach (var r in lods[i].renderers)
                        if (r != null) skip.Add(r);
                // A renderer on two levels stays when it is on the nearest.
                if (lods.Length > 0)
                    foreach (var r in lods[0].renderers)
                        if (r != null) skip.Remove(r);
            }
            if (removal != null)
            {
                // The three snow renderers of WearNTear are skipped whatever LOD they sit on.
                foreach (var r in new[] { removal.m_snow, removal.m_snowWorn, removal.m_snowBroken })
                    if (r != null) skip.Add(r);
            }
            // Only mesh and skinned renderers are kept, so particles, lines and the like drop out.
            // A renderer stays only if at least one of its materials has a shader whose name lacks
            // "snow" in any case; Measure filters snow again per submesh.
            return toLook.GetComponentsInChildren<Renderer>(true)
                .Where(r => (r is MeshRenderer || r is SkinnedMeshRenderer) && !skip.Contains(r))
                .Where(r => r.sharedMaterials.Any(m => m != null && m.shader != null &&
                            m.shader.name.IndexOf("snow", StringComparison.OrdinalIgnoreCase) < 0))
                .ToList();
        }

        /// <summary>
        /// An iterator that yields one JSON object per renderer submesh; nothing runs until Run
        /// enumerates it, and the shaders map is filled as a side effect of that enumeration.
        /// </summary>
        private static IEnumerable<string> Measure(GameObject prefab, Dictionary<string, string> shaders)
        {
            foreach (var renderer in LookRenderers(prefab))
            {
                var skinned = renderer as SkinnedMeshRenderer;
                // A skinned renderer holds its mesh itself, a plain one through a MeshFilter; a
                // renderer with neither is skipped.
                var mesh = skinned != null ? skinned.sharedMesh : renderer.GetComponent<MeshFilter>()?.sharedMesh;
                if (mesh == null) continue;
                var materials = renderer.sharedMaterials;
                // Materials pair with submeshes by index, and surplus on either side is not
                // measured; for example, three materials on a two-submesh mesh give two entries.
                for (int sub = 0; sub < materials.Length && sub < mesh.subMeshCount; sub++)
                {
                    var material = materials[sub];
                    if (material == null || material.shader == null ||
                        material.shader.name.IndexOf("snow", StringComparison.OrdinalIgnoreCase) >= 0) continue;
                    // Each shader's property list is stored once, under its name, from the first
                    // material seen with it.
                    if (!shaders.ContainsKey(material.shader.name))
                        shaders[material.shader.name] = ShaderProperties(material.shader);
                    yield return Entry(prefab, renderer, mesh, sub, material);
                }
            }
        }

        /// <summary>
        /// Builds one material's JSON object as a list of "key": value strings that are joined at
        /// the end. Numbers use the invariant culture, so decimals keep a dot whatever the
        /// machine's locale.
        /// </summary>
        private static string Entry(GameObject prefab, Renderer renderer, Mesh mesh, int sub,
                                    Material material)
        {
            var culture = CultureInfo.InvariantCulture;
            // The triangle count is this submesh's index count over three, so 3600 indices give
            // 1200. The total across submeshes is summed as long, so large meshes cannot overflow
            // int.
            var fields = new List<string>
            {
                "\"prefab\": " + Quote(prefab.name),
                "\"renderer\": " + Quote(renderer.name),
                "\"material\": " + Quote(material.name),
                "\"shader\": " + Quote(material.shader.name),
                "\"triangles\": " + (mesh.GetIndexCount(sub) / 3).ToString(culture),
                // All the submeshes' triangles together.
                "\"mesh_triangles\": " + Enumerable.Range(0, mesh.subMeshCount)
                    .Sum(i => (long)mesh.GetIndexCount(i) / 3).ToString(culture),
                "\"vertex_colours\": " + (mesh.HasVertexAttribute(UnityEngine.Rendering.VertexAttribute.Color) ? "true" : "false"),
                "\"readable\": " + (mesh.isReadable ? "true" : "false")
            };

            // The main texture's tiling, or 1 by 1 when the shader has no _MainTex. It feeds the
            // texel density and decides whether a UV mask can be built.
            Vector2 mainScale = material.HasProperty("_MainTex") ? material.GetTextureScale("_MainTex") : Vector2.one;
            var textures = new List<string>();
            // Every texture slot that has a texture is listed with its size, filter mode, tiling,
            // colour space and name; empty slots are left out.
            foreach (var property in material.GetTexturePropertyNames())
            {
                var texture = material.GetTexture(property);
                if (texture == null) continue;
                textures.Add($"{Quote(property)}: {{\"size\": [{texture.width}, {texture.height}], \"filter\": {Quote(texture.filterMode.ToString())}, " +
                             $"\"scale\": [{material.GetTextureScale(property).x.ToString("0.###", culture)}, {material.GetTextureScale(property).y.ToString("0.###", culture)}], " +
                             $"\"srgb\": {(texture.isDataSRGB ? "true" : "false")}, \"name\": {Quote(texture.name)}}}");
            }
            fields.Add("\"textures\": {" + string.Join(", ", textures) + "}");

            var numbers = NumberProperties(material).ToList();
            fields.Add("\"numbers\": {" + string.Join(", ", numbers) + "}");
            // _Color, being a colour property, also appears among the numbers; here it is repeated
            // under a fixed key.
            if (material.HasProperty("_Color"))
                fields.Add("\"colour\": " + Vec(material.GetColor("_Color")));

            // the pixels a mesh's triangles show on this texture, per metre of the
            // piece (LookStats.TexelsPerMetre)
            var main = material.HasProperty("_MainTex") ? material.GetTexture("_MainTex") : null;
            // Passed to LookStats.Measure as it is; it stays null unless a UV mask is built below.
            bool[] cutout = null;
            // Vertex and UV arrays can only be read from a readable mesh, so texel density,
            // lopsidedness and the mask are left out for other meshes.
            if (main != null && mesh.isReadable)
            {
                var triangles = mesh.GetTriangles(sub);
                // Flattened to x,y pairs; a mesh without UVs gives an empty array, which skips the
                // density and the mask.
                var uvs = mesh.uv.SelectMany(v => new[] { v.x, v.y }).ToArray();
                // Maps the renderer's local space into the prefab root's space, so every renderer
                // of a piece is measured in one frame with its child transforms applied.
                var toRoot = prefab.transform.worldToLocalMatrix * renderer.transform.localToWorldMatrix;
                var vertices = mesh.vertices.Select(v => toRoot.MultiplyPoint3x4(v))
                    .SelectMany(v => new[] { v.x, v.y, v.z }).ToArray();
                // Cached per renderer: how lopsided its triangles are (LookStats.Lopsided).
                double lopsided;
                // The figure is worked from the whole mesh's vertices, not only this submesh's, so
                // it is the same for every submesh and is computed once per renderer.
                if (!s_lopsided.TryGetValue(renderer, out lopsided))
                    s_lopsided[renderer] = lopsided = LookStats.Lopsided(vertices);
                fields.Add("\"lopsided\": " + lopsided.ToString("0.####", culture));
                if (uvs.Length > 0)
                {
                    // The density is worked from this submesh's triangles with the main texture's
                    // pixel size and tiling.
                    fields.Add("\"texels_per_metre\": " + LookStats.TexelsPerMetre(
                        vertices, uvs, triangles, main.width, main.height,
                        mainScale.x, mainScale.y).ToString("0.#", culture));
                    // Only a mesh that lays the texture once, untiled and with its
                    // UVs on it, gets a mask of the pixels its triangles cover
                    // (LookStats.UvMask).
                    if (!(Mathf.Abs(mainScale.x - 1) > 0.01f || Mathf.Abs(mainScale.y - 1) > 0.01f ||
                          uvs.Any(v => v < -0.01f || v > 1.01f)))
                        cutout = LookStats.UvMask(uvs, triangles, main.width, main.height);
                    // A mask is built only when both tiling axes are within 0.01 of 1 and every UV
                    // coordinate lies within -0.01 to 1.01. A tiling of 2, or a UV of 1.5, leaves
                    // cutout null and writes false here.
                    fields.Add("\"uv_mask\": " + (cutout != null ? "true" : "false"));
                }
            }

            // Colour figures come from the main texture's pixels whether or not the mesh was
            // readable; a null result leaves the look field out.
            if (main != null)
            {
                var self = LookStats.Measure(Pixels(main), main.width, main.height, cutout);
                if (self != null) fields.Add("\"look\": " + self.ToJson());
            }
            // A normal map, if there is one, gets its own strength figure from its pixels.
            var bump = material.HasProperty("_BumpMap") ? material.GetTexture("_BumpMap") : null;
            if (bump != null)
                fields.Add("\"normal_strength\": " + LookStats.NormalStrength(Pixels(bump), bump.width, bump.height).ToString("0.####", culture));
            // Indented by two spaces to match the materials array that Run wraps around it.
            return "  {" + string.Join(", ", fields) + "}";
        }

        /// <summary>The texture's pixels as RGBA bytes, read back through a render texture.</summary>
        private static byte[] Pixels(Texture texture)
        {
            // The texture need not be readable on the CPU, so it is blitted into a temporary
            // render texture of the same size and read back from there.
            int w = texture.width, h = texture.height;
            // The target's colour space follows the source's, and the copy is marked linear when
            // the source is not sRGB, so the bytes keep the source's encoding.
            var target = RenderTexture.GetTemporary(w, h, 0, RenderTextureFormat.ARGB32,
                texture.isDataSRGB ? RenderTextureReadWrite.sRGB : RenderTextureReadWrite.Linear);
            // The active render texture is saved and restored in the finally block, leaving the
            // game's rendering as it was even if the read fails.
            var previous = RenderTexture.active;
            var copy = new Texture2D(w, h, TextureFormat.RGBA32, false, !texture.isDataSRGB);
            try
            {
                Graphics.Blit(texture, target);
                RenderTexture.active = target;
                copy.ReadPixels(new Rect(0, 0, w, h), 0, 0);
                copy.Apply();
                var colours = copy.GetPixels32();
                // Four bytes per pixel in R, G, B, A order, following GetPixels32's order; a 512
                // by 512 texture gives 1,048,576 bytes.
                var bytes = new byte[colours.Length * 4];
                for (int i = 0; i < colours.Length; i++)
                {
                    bytes[i * 4] = colours[i].r;
                    bytes[i * 4 + 1] = colours[i].g;
                    bytes[i * 4 + 2] = colours[i].b;
                    bytes[i * 4 + 3] = colours[i].a;
                }
                return bytes;
            }
            finally
            {
                // The temporary target and the CPU copy are released on every path; Destroy frees
                // the copy at the end of the frame.
                RenderTexture.active = previous;
                RenderTexture.ReleaseTemporary(target);
                UnityEngine.Object.Destroy(copy);
            }
        }

        /// <summary>
        /// Walks the shader's declared properties and yields "name": value pairs read from this
        /// material; textures are skipped because Entry lists them under textures.
        /// </summary>
        private static IEnumerable<string> NumberProperties(Material material)
        {
            var culture = CultureInfo.InvariantCulture;
            var shader = material.shader;
            for (int i = 0; i < shader.GetPropertyCount(); i++)
            {
                var name = shader.GetPropertyName(i);
                var type = shader.GetPropertyType(i);
                if (type == UnityEngine.Rendering.ShaderPropertyType.Float ||
                    type == UnityEngine.Rendering.ShaderPropertyType.Range)
                    yield return Quote(name) + ": " + material.GetFloat(name).ToString("0.####", culture);
                else if (type == UnityEngine.Rendering.ShaderPropertyType.Color ||
                         type == UnityEngine.Rendering.ShaderPropertyType.Vector)
                    yield return Quote(name) + ": " + Vec(material.GetVector(name));
            }
        }

        /// <summary>
        /// Each property becomes a quoted "name:Type" string, for example "_MainTex:Texture", in
        /// the shader's declared order.
        /// </summary>
        private static string ShaderProperties(Shader shader)
        {
            var names = new List<string>();
            for (int i = 0; i < shader.GetPropertyCount(); i++)
                names.Add(Quote(shader.GetPropertyName(i) + ":" + shader.GetPropertyType(i)));
            return "[" + string.Join(", ", names) + "]";
        }

        /// <summary>
        /// Up to three decimals per component in the invariant culture, so a colour of (1, 0.5, 0,
        /// 1) is written as [1, 0.5, 0, 1].
        /// </summary>
        private static string Vec(Vector4 v)
        {
            var culture = CultureInfo.InvariantCulture;
            return "[" + v.x.ToString("0.###", culture) + ", " + v.y.ToString("0.###", culture) + ", "
                        + v.z.ToString("0.###", culture) + ", " + v.w.ToString("0.###", culture) + "]";
        }

        /// <summary>
        /// Backslashes are escaped before quotes, so the backslashes added for quotes are not
        /// doubled; null becomes "".
        /// </summary>
        private static string Quote(string s) => "\"" + (s ?? "").Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
    }

    /// <summary>
    /// <c>vc_logrestless</c> (in a test world): spawns a log half and rocks it
    /// for the given seconds (120 by default, 20 to 300), logging when it starts
    /// and when it is done.
    /// 'vc_logrestless [sec]'              a log half eight metres out from the
    ///                                     hut of a colony's lumberjack.
    /// 'vc_logrestless [sec] builder'      a log half at the centre of a forager
    ///                                     hut's construction site, once a builder
    ///                                     is at work.
    /// </summary>
    internal sealed class LogRestlessCommand : ConsoleCommand
    {
        public override string Name => "vc_logrestless";

        public override string Help =>
            "VikingColonies (test worlds): 'vc_logrestless [seconds] [builder]' rocks a" +
            " log half by the colony's lumberjack (the scenario counts their waits)";

        public override bool IsCheat => true;

        public override void Run(string[] args)
        {
            // Checks the player, the network and the world name itself, and prints its own refusal
            // to the console.
            if (Player.m_localPlayer == null || ZNet.instance == null || !TestWorlds.IsTestWorld(ZNet.instance.GetWorldName()))
            {
                BuildCommand.Print("vc_logrestless: test worlds only");
                return;
            }
            float seconds = 120;
            if (args != null && args.Length > 0 &&
                !float.TryParse(args[0], NumberStyles.Float, CultureInfo.InvariantCulture, out seconds))
                seconds = 120;
            // The second argument must be exactly "builder" to choose the on-site scenario.
            bool onSite = args != null && args.Length > 1 && args[1] == "builder";
            // The seconds are clamped to 20–300, so 600 runs for 300 and 5 runs for 20. The
            // scenario runs as a coroutine on the plugin's object through LifeTest.Guarded, so the
            // command returns at once.
            Plugin.Instance.StartCoroutine(LifeTest.Guarded(onSite
                ? RunOnSite(Mathf.Clamp(seconds, 20, 300))
                : Run(Mathf.Clamp(seconds, 20, 300))));
        }

        /// <summary>
        /// Finds a worker, then the hut, then places and rocks the log. Each failure logs a FAIL
        /// line followed by "done", the same closing line that Rock writes.
        /// </summary>
        private static IEnumerator Run(float seconds)
        {
            // The first citizen of ours at work as a lumberjack.
            Citizen lumberjack = null;
            // Polls once a second, up to 60 times, for a citizen this client owns whose job is a
            // LumberjackJob.
            for (float waited = 0; lumberjack == null && waited < 60; waited++)
            {
                lumberjack = Citizen.All.FirstOrDefault(c =>
                    c != null && c.IsOwner && c.GetComponent<AI.CitizenAI>()?.JobForTest is LumberjackJob);
                if (lumberjack == null) yield return new WaitForSeconds(1);
            }
            if (lumberjack == null)
            {
                Log.Event("vc_logrestless: FAIL no lumberjack at work within 60 s");
                Log.Event("vc_logrestless: done");
                yield break;
            }
            var prefab = ZNetScene.instance.GetPrefab("beech_log_half");
            if (prefab == null)
            {
                Log.Event("vc_logrestless: FAIL the game has no beech_log_half");
                Log.Event("vc_logrestless: done");
                yield break;
            }
            // Eight metres out from the lumberjack's hut, on the side away from the
            // town hall.
            var hut = ColonyBuilding.All.FirstOrDefault(h =>
                h != null && h.IsValid && h.TypeId == "lumberjack_hut" && h.ColonyId == lumberjack.ColonyId);
            // The hut must belong to the lumberjack's own colony; the town hall is looked up in
            // that colony and may be missing.
            var townHall = hut != null ? ColonyBuilding.FindTownHall(hut.ColonyId) : null;
            if (hut == null)
            {
                Log.Event("vc_logrestless: FAIL no lumberjack's hut in the lumberjack's colony");
                Log.Event("vc_logrestless: done");
                yield break;
            }
            // The direction runs from the town hall to the hut, or along the hut's forward when
            // there is no hall. With the hut at (10,0,0) and the hall at the origin, outside is
            // (10,0,0) and the log lands at x = 18.
            var outside = hut.transform.position -
                (townHall != null ? townHall.transform.position : hut.transform.position - hut.transform.forward);
            outside.y = 0;
            // Flattened so the offset stays level; when hut and hall lie within about 0.1 m of
            // each other, the world's forward is used instead.
            var perch = hut.transform.position + (outside.sqrMagnitude > 0.01f ? outside.normalized : Vector3.forward) * 8f;
            // Raised 0.35 m above the ground height at that spot.
            perch.y = ZoneSystem.instance.GetGroundHeight(perch) + 0.35f;
            yield return Rock(prefab, perch, lumberjack.CitizenName, seconds);
        }

        /// <summary>
        /// The on-site scenario: a log half at the centre of a forager hut's
        /// construction site, once a builder is at work.
        /// </summary>
        private static IEnumerator RunOnSite(float seconds)
        {
            // Waits up to 60 s for an owned builder. Unlike the lumberjack scenario, it goes on to
            // look for the site even when none turns up and fails only after both waits.
            Citizen builder = null;
            for (float waited = 0; builder == null && waited < 60; waited++)
            {
                builder = Citizen.All.FirstOrDefault(c =>
                    c != null && c.IsOwner && c.GetComponent<AI.CitizenAI>()?.JobForTest is BuilderJob);
                if (builder == null) yield return new WaitForSeconds(1);
            }
            // The forager hut's construction site, waited for up to 30 seconds.
            ColonyBuilding hut = null;
            ConstructionModule site = null;
            // Polls every 0.1 s for roughly 30 s. Each poll tries only the first valid forager
            // hut, from any colony, and needs its ConstructionModule.
            for (float waited = 0; site == null && waited < 30; waited += 0.1f)
            {
                hut = ColonyBuilding.All.FirstOrDefault(h =>
                    h != null && h.IsValid && h.TypeId == "forager_hut");
                site = hut != null ? hut.GetComponent<ConstructionModule>() : null;
                if (site == null) yield return new WaitForSeconds(0.1f);
            }
            var prefab = ZNetScene.instance.GetPrefab("beech_log_half");
            if (builder == null || site == null || prefab == null)
            {
                Log.Event($"vc_logrestless: FAIL nothing to test (builder {builder != null}, site {site != null}, log {prefab != null})");
                Log.Event("vc_logrestless: done");
                yield break;
            }
            // The log at the site's centre, on the ground.
            var at = site.SiteFootprint.Centre.U();
            // Raised 0.35 m above the ground height at the site's centre.
            at.y = ZoneSystem.instance.GetGroundHeight(at) + 0.35f;
            yield return Rock(prefab, at, builder.CitizenName, seconds);
        }

        /// <summary>Spawns the log at the spot, holds it kinematic and rocks it six degrees to and fro, twice a second; removes it after.</summary>
        private static IEnumerator Rock(GameObject prefab, Vector3 at, string who, float seconds)
        {
            // Each sway is applied on top of this 30-degree yaw, so the log tips about its own
            // lying axis rather than turning away.
            var lying = Quaternion.Euler(0f, 30f, 0f);
            var log = DevHelpers.Planted(UnityEngine.Object.Instantiate(prefab, at, lying));
            // The finally block removes the log even when rocking throws.
            try
            {
                var tree = log.GetComponent<TreeLog>();
                if (tree != null) tree.m_health = 1000000; // it will not be cut
                var body = log.GetComponent<Rigidbody>();
                if (body != null) body.isKinematic = true; // nothing will topple it by itself
                Log.Event($"vc_logrestless: starting: a beech_log_half rocking at ({at.x:0.0}, {at.y:0.0}, {at.z:0.0})" +
                          $" by {who} for {seconds:0} s");
                // Steps every 0.05 s until the time is up or the log is gone; t counts the waits,
                // so slow frames stretch the real run.
                for (float t = 0; t < seconds && log != null; t += 0.05f)
                {
                    // The sine of t·4π makes a full cycle every half second within ±6°. At t =
                    // 0.125 the sine is 1, so the log leans the full 6°.
                    float sway = 6f * Mathf.Sin(t * 2f * Mathf.PI * 2f); // degrees, twice a second
                    var now = lying * Quaternion.Euler(sway, 0f, 0f);
                    // A kinematic body is turned through MoveRotation so physics follows the
                    // motion; without a body the transform is set directly.
                    if (body != null) body.MoveRotation(now);
                    else log.transform.rotation = now;
                    yield return new WaitForSeconds(0.05f);
                }
            }
            finally
            {
                // Only a log with a valid network view is removed, and this client claims
                // ownership of it before asking the network scene to destroy it.
                var view = log != null ? log.GetComponent<ZNetView>() : null;
                if (view != null && view.IsValid())
                {
                    view.ClaimOwnership();
                    ZNetScene.instance.Destroy(log);
                }
            }
            // Written after cleanup; the earlier failure paths write their own "done".
            Log.Event("vc_logrestless: done");
        }
    }
}
