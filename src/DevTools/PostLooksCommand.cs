/*
 * Builds alternative looks of a marker post for side-by-side comparison in test worlds, and can
 * log a prefab's makeup. Each post is an empty GameObject filled with parts by the GuardPostLook
 * and AreaPostLook helpers, stood on ground flattened through GroundShaper.Path. Run dispatches on
 * the first argument: 'dump' and 'still' return before anything is removed, while every other verb
 * first destroys what earlier runs made, tracked in the static s_made list, so only one set stands
 * at a time. 'place' builds a compact row itself; 'area' and 'pick' go through PlacePost, which
 * also adds a collider and a chat label. Build picks each option's parts and returns the text that
 * gets printed.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Jotunn.Entities;
using UnityEngine;
using VikingColonies.Buildings;
using VikingColonies.Construction;

namespace VikingColonies.DevTools
{
    /// <summary>
    /// Console: vc_postlooks. Test worlds only. Places the work area post's looks in a row
    /// along X at the given Z, each first post then its far corner, four metres between
    /// options: now, A, B and C. Each post is labelled with its option.
    /// 'vc_postlooks clear' takes them away.
    /// </summary>
    internal sealed class PostLooksCommand : ConsoleCommand
    {
        public override string Name => "vc_postlooks";
        public override string Help => "VikingColonies (test worlds): 'vc_postlooks place X Z' sets the work area post's looks in a row along X at Z, facing +Z: now, A, B and C, each its first post then its far corner, 4 m between options; 'vc_postlooks area X Z' sets each look out as an area seen from its first post, labelled (the player's try): the first posts in a row along X at Z 8 m apart, each far corner 4 m right and 12 m on; 'vc_postlooks pick X Z' the player's pick (A's first post, B's far corner at A's size) the same way, plus the pair side by side 3 m apart; 'vc_postlooks clear' takes them away.";
        public override bool IsCheat => true;

        /// <summary>
        /// Index order sets each option's place in the row, and the strings must match the cases in
        /// Build.
        /// </summary>
        public static readonly string[] Options = new string[] { "now", "A", "B", "C" };

        /// <summary>
        /// Gap between option centres in 'place'; 'area' doubles it for spacing and uses it as each
        /// far corner's sideways offset.
        /// </summary>
        private const float OptionGap = 4f;
        /// <summary>
        /// Distance between an option's first and far post in 'place'; option C also passes it to
        /// Cloth.
        /// </summary>
        private const float PairGap = 1.4f;
        /// <summary>
        /// Every root object made by any run, kept across command calls so a later Clear can
        /// destroy them.
        /// </summary>
        private static readonly List<GameObject> s_made = new List<GameObject>();

        // Whether the cloths placed next hold still; set with 'vc_postlooks still on|off'.
        private static bool s_still = true;

        /// <summary>
        /// Logs every transform under the prefab, inactive ones included, with its mesh and each
        /// material's shader properties; only the closing line reaches the console.
        /// </summary>
        private static void Dump(string prefabName)
        {
            // A missing ZNetScene, as before a world loads, is reported the same way as an unknown
            // name.
            GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefabName) : null;
            if (prefab == null)
            {
                BuildCommand.Print($"vc_postlooks: dump: no '{prefabName}'");
                return;
            }
            foreach (Transform t in prefab.GetComponentsInChildren<Transform>(true))
            {
                // The root gets the bare prefab name and children a slash path, e.g. child "board"
                // under "model" of "sign" gives "sign/model/board".
                string path = t == prefab.transform ? prefabName : prefabName + "/" + string.Join("/", PathOf(t, prefab.transform));
                // Missing script components come back as null and are shown as "null" rather than
                // breaking the join.
                Log.Info(FormattableString.Invariant($"vc_postlooks: dump {path}: active {t.gameObject.activeSelf}, at {t.localPosition}, turned {t.localEulerAngles}, scale {t.localScale}, components {string.Join(", ", t.GetComponents<Component>().Select(c => c == null ? "null" : c.GetType().Name))}"));
                Renderer renderer = t.GetComponent<Renderer>();
                if (renderer == null) { continue; }
                // A skinned renderer holds its own mesh; others take it from a MeshFilter on the
                // same object, which may be absent and leave mesh null.
                Mesh mesh = renderer is SkinnedMeshRenderer ? ((SkinnedMeshRenderer)renderer).sharedMesh : t.GetComponent<MeshFilter>()?.sharedMesh;
                if (mesh != null)
                {
                    Log.Info(FormattableString.Invariant($"vc_postlooks: dump {path}: mesh '{mesh.name}' {mesh.vertexCount} points, box {mesh.bounds.center} size {mesh.bounds.size}, readable {mesh.isReadable}"));
                }
                foreach (Material material in renderer.sharedMaterials)
                {
                    if (material == null) { continue; }
                    Shader shader = material.shader;
                    List<string> maps = new List<string>();
                    // The shader check sits in the loop condition, so a material without a shader
                    // lists no properties.
                    for (int i = 0; shader != null && i < shader.GetPropertyCount(); i++)
                    {
                        string name = shader.GetPropertyName(i);
                        UnityEngine.Rendering.ShaderPropertyType type = shader.GetPropertyType(i);
                        // Float and Range are read as floats and textures by name; every other
                        // type, such as colours and vectors, is read with GetVector.
                        if (type == UnityEngine.Rendering.ShaderPropertyType.Float || type == UnityEngine.Rendering.ShaderPropertyType.Range)
                        {
                            maps.Add(FormattableString.Invariant($"{name}={material.GetFloat(name):0.###}"));
                        }
                        else if (type == UnityEngine.Rendering.ShaderPropertyType.Texture)
                        {
                            maps.Add($"{name}={(material.GetTexture(name) != null ? material.GetTexture(name).name : "none")}");
                        }
                        else
                        {
                            maps.Add(FormattableString.Invariant($"{name}={material.GetVector(name)}"));
                        }
                    }
                    Log.Info($"vc_postlooks: dump {path}: material '{material.name}' shader '{(shader != null ? shader.name : "none")}' keywords [{string.Join(" ", material.shaderKeywords)}] {string.Join("; ", maps)}");
                }
            }
            BuildCommand.Print($"vc_postlooks: dumped {prefabName}");
        }

        /// <summary>
        /// Walks up the parents and inserts at the front so names run top-down, excluding top
        /// itself; a transform not under top is walked to its scene root.
        /// </summary>
        private static IEnumerable<string> PathOf(Transform t, Transform top)
        {
            List<string> path = new List<string>();
            for (Transform s = t; s != null && s != top; s = s.parent)
            {
                path.Insert(0, s.name);
            }
            return path;
        }

        /// <summary>
        /// Reports the stake, arm and cloth parts, under either their plain or "vc_post_" name, as
        /// bounds in the root's local space, then the cloth state from AreaPostLook.Flush; the hung
        /// result is not used.
        /// </summary>
        private static string Geometry(Transform root)
        {
            List<string> result = new List<string>();
            foreach (string name in new[] { "stake", "arm", "cloth" })
            {
                Transform found = root.Find(name) ?? root.Find("vc_post_" + name);
                if (found == null) { continue; }
                Bounds b = GuardPostLook.LocalBounds(root, found);
                result.Add(FormattableString.Invariant($"{name} from ({b.min.x:0.00}, {b.min.y:0.00}, {b.min.z:0.00}) to ({b.max.x:0.00}, {b.max.y:0.00}, {b.max.z:0.00})"));
            }
            bool hung;
            result.Add("cloth: " + AreaPostLook.Flush(root, out hung));
            return string.Join("; ", result);
        }

        public override void Run(string[] args)
        {
            if (DevHelpers.RefuseOutsideTestWorld(Name)) { return; }
            // No argument gives an empty verb, which later fails the check and prints the usage
            // line.
            string what = args.Length > 0 ? args[0].ToLowerInvariant() : "";
            // 'dump' and 'still' return before Clear, so posts already standing stay up.
            if (what == "dump" && args.Length > 1)
            {
                Dump(args[1]);
                return;
            }
            if (what == "still" && args.Length > 1)
            {
                // Anything but "on" turns stillness off, e.g. "yes" gives false; only the 'pick'
                // option in Build reads this flag.
                s_still = args[1].ToLowerInvariant() == "on";
                BuildCommand.Print($"vc_postlooks: the cloths' own sway {(s_still ? "off" : "as the game has it")} for the next placing");
                return;
            }
            // Clear runs for every remaining verb, including mistyped ones, so a bad command also
            // removes the posts.
            Clear();
            if (what == "clear")
            {
                BuildCommand.Print("vc_postlooks: cleared");
                return;
            }
            // && binds tighter than ||, so this rejects an unknown verb, fewer than three
            // arguments or either number failing to parse; the invariant culture always reads
            // "1.5" with a point.
            if (what != "place" && what != "area" && what != "pick" || args.Length < 3 || !float.TryParse(args[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float x) || !float.TryParse(args[2], NumberStyles.Float, CultureInfo.InvariantCulture, out float z))
            {
                BuildCommand.Print("vc_postlooks: 'place X Z', 'area X Z', 'pick X Z' or 'clear'");
                return;
            }
            if (what == "area")
            {
                PlaceAreas(x, z);
                return;
            }
            if (what == "pick")
            {
                // The pick's pair side by side, then set out as an area.
                PlacePost(x - 6f, z, "pick", true);
                // The pair stands at x-6 and x-3, then the area starts at x+3 with its far corner
                // 4 m right and 12 m on, at (x+7, z+12).
                PlacePost(x - 3f, z, "pick", false);
                PlacePost(x + 3f, z, "pick", true);
                PlacePost(x + 7f, z + 12f, "pick", false);
                return;
            }

            // Level ground for the whole row, cleared of saplings and undergrowth.
            Vector3 centre = new Vector3(x, 0f, z);
            // A 14 m radius reaches past the levelled strip, which spans 9 m either side of x.
            DevHelpers.ClearSaplings(centre, 14f);
            DevHelpers.ClearUndergrowth(centre, 14f);
            // Columns at -9 to 9 in 1.5 m steps give 13; rows at -2, -0.5 and 1 give 3, because
            // 2.5 exceeds 2, so 39 points are flattened.
            for (float ox = -9f; ox <= 9f; ox += 1.5f)
            {
                for (float oz = -2f; oz <= 2f; oz += 1.5f)
                {
                    GroundShaper.Path(new Vector3(x + ox, ZoneSystem.instance.GetGroundHeight(new Vector3(x + ox, 0f, z + oz)), z + oz));
                }
            }
            for (int option = 0; option < Options.Length; option++)
            {
                // Centres the row on x: with four options, (option - 1.5) * 4 gives -6, -2, 2 and
                // 6.
                float ox = (option - (Options.Length - 1) / 2f) * OptionGap;
                foreach (bool first in new[] { true, false })
                {
                    // The option's two posts side by side, PairGap apart.
                    Vector3 position = new Vector3(x + ox + (first ? -PairGap / 2f : PairGap / 2f), 0f, z);
                    // Ground height is read after the levelling above, so the post stands on the
                    // flattened surface.
                    position.y = ZoneSystem.instance.GetGroundHeight(position);
                    GameObject post = new GameObject("vc_postlook_" + Options[option] + "_" + (first ? "first" : "far"));
                    post.transform.position = position;
                    s_made.Add(post);
                    string said = Build(post.transform, Options[option], first);
                    // Starting from a zero-size box at the origin keeps the post's base point in
                    // the measured height.
                    Bounds seen = new Bounds(Vector3.zero, Vector3.zero);
                    foreach (Transform child in post.transform)
                    {
                        seen.Encapsulate(GuardPostLook.LocalBounds(post.transform, child));
                    }
                    // Unlike PlacePost, posts placed here get no collider and no label.
                    BuildCommand.Print(FormattableString.Invariant($"vc_postlooks: {Options[option]} {(first ? "first post" : "far corner")} at ({position.x:0.0}, {position.z:0.0}): {seen.size.y:0.00} m tall, {said}"));
                }
            }
        }

        /// <summary>
        /// Each option set out as an area: the first posts in a row along X at Z, 8 m apart,
        /// each far corner 4 m to the right and 12 m on.
        /// </summary>
        private static void PlaceAreas(float x, float z)
        {
            for (int option = 0; option < Options.Length; option++)
            {
                // Doubled spacing gives first posts at x-12, x-4, x+4 and x+12.
                float ox = (option - (Options.Length - 1) / 2f) * OptionGap * 2f;
                PlacePost(x + ox, z, Options[option], true);
                PlacePost(x + ox + OptionGap, z + 12f, Options[option], false);
            }
        }

        /// <summary>
        /// One post of the given option on a levelled pad, with a collider around its shape
        /// and a label naming its option and end.
        /// </summary>
        private static void PlacePost(float x, float z, string option, bool first)
        {
            // Clears and flattens a 3 by 3 grid of points 1.5 m apart around the spot before
            // measuring its height.
            Vector3 spot = new Vector3(x, 0f, z);
            DevHelpers.ClearSaplings(spot, 3f);
            DevHelpers.ClearUndergrowth(spot, 3f);
            // Level a small pad around the spot.
            for (float dx = -1.5f; dx <= 1.5f; dx += 1.5f)
            {
                for (float dz = -1.5f; dz <= 1.5f; dz += 1.5f)
                {
                    GroundShaper.Path(new Vector3(x + dx, ZoneSystem.instance.GetGroundHeight(new Vector3(x + dx, 0f, z + dz)), z + dz));
                }
            }
            Vector3 position = new Vector3(x, ZoneSystem.instance.GetGroundHeight(spot), z);
            GameObject post = new GameObject("vc_postlook_" + option + "_" + (first ? "first" : "far"));
            post.transform.position = position;
            s_made.Add(post);
            string said = Build(post.transform, option, first);
            // Starting at a zero-size point half a metre up means the collider always contains it;
            // with no parts built, the box has zero size there.
            Bounds seen = new Bounds(Vector3.up * 0.5f, Vector3.zero);
            foreach (Transform child in post.transform)
            {
                seen.Encapsulate(GuardPostLook.LocalBounds(post.transform, child));
            }
            // A box collider around the whole shape, on the piece layer.
            BoxCollider hitbox = post.AddComponent<BoxCollider>();
            hitbox.center = seen.center;
            hitbox.size = seen.size;
            post.layer = LayerMask.NameToLayer("piece");
            // "now" reads "Today's post", "pick" reads "Your pick" and any other option "Look "
            // plus its name, e.g. "Look B".
            string mark = option == "now" ? "Today's post" : option == "pick" ? "Your pick" : "Look " + option;
            string end = first ? "first post" : "far corner";
            if (Chat.instance != null)
            {
                // The label is attached to the post object 2.9 m above its base, so ClearNpcText
                // in Clear can find it by that object.
                Chat.instance.SetNpcText(post, Vector3.up * 2.9f, 60f, 0f, mark, end, false);
            }
            BuildCommand.Print(FormattableString.Invariant($"vc_postlooks: {option} {end} at ({position.x:0.0}, {position.z:0.0}), labelled '{mark}: {end}', solid {seen.size}: {said}"));
            // The per-part geometry goes only to the log, not to the console.
            Log.Info($"vc_postlooks: {option} {end} geometry: {Geometry(post.transform)}");
        }

        /// <summary>
        /// Unity's null check skips posts already destroyed by other means; Destroy itself takes
        /// effect at the end of the frame.
        /// </summary>
        private static void Clear()
        {
            foreach (GameObject made in s_made)
            {
                if (made != null)
                {
                    // Take the label down before the post goes.
                    if (Chat.instance != null)
                    {
                        Chat.instance.ClearNpcText(made);
                    }
                    UnityEngine.Object.Destroy(made);
                }
            }
            // Emptying the list keeps a later Clear from visiting the same objects again.
            s_made.Clear();
        }

        /// <summary>
        /// Attaches the option's parts under root, with the helpers appending their own
        /// descriptions to the list; an unknown option builds nothing.
        /// </summary>
        private static string Build(Transform root, string option, bool first)
        {
            List<string> built = new List<string>();
            switch (option)
            {
                case "now":
                    // Today's post: the sign post as it is.
                    if (GuardPostLook.Part(root, "sign", "sign", GuardPostLook.Stand.AsIs, false) != null) { built.Add("the sign post"); }
                    break;
                case "pick":
                    // Only this option passes the s_still flag on.
                    built.Add(AreaPostLook.Build(root, first, s_still));
                    break;
                case "A":
                    // The first post gets the taller stake, the bigger cairn values and the only
                    // cloth; the far corner keeps the stake and cairn alone.
                    AreaPostLook.Stake(root, "wood_pole_log", first ? 1.6f : 1f, 0.16f, built);
                    AreaPostLook.Cairn(root, first ? 5 : 3, first ? 0.3f : 0.22f, built);
                    if (first)
                    {
                        AreaPostLook.Cloth(root, "piece_banner04", 1.48f, 0.55f, 0.7f, built, true);
                    }
                    break;
                case "B":
                    AreaPostLook.Stake(root, "wood_pole_log", 2.2f, 0.14f, built);
                    // Both ends share the same stake; only the banner prefab differs, the far
                    // corner using piece_banner11.
                    AreaPostLook.Cloth(root, first ? "piece_banner04" : "piece_banner11", 2.1f, 0.75f, 1f, built, true);
                    break;
                case "C":
                    // A plain stake with the sign board stood on its end facing it.
                    AreaPostLook.Stake(root, "wood_pole_log", 1.5f, 0.14f, built);
                    Transform turned = GuardPostLook.Part(root, "board", "sign", GuardPostLook.Stand.AsIs, false);
                    if (turned != null)
                    {
                        Bounds b = GuardPostLook.LocalBounds(root, turned);
                        // Shifts the board so its bounds centre on X zero, its bottom sits at 1.45
                        // m and its back at 0.12 m, e.g. centre x 0.3, min y -0.2 and min z 0.05
                        // move it by (-0.3, 1.65, 0.07).
                        turned.localPosition += new Vector3(-b.center.x, 1.45f - b.min.y, .12f - b.min.z);
                        // The size is measured again after the move.
                        built.Add($"board {GuardPostLook.LocalBounds(root, turned).size}");
                    }
                    if (first)
                    {
                        AreaPostLook.Cairn(root, 4, 0.26f, built);
                        AreaPostLook.Cloth(root, "piece_banner04", PairGap, 0.3f, 0.35f, built, true);
                    }
                    break;
            }
            // An empty list means no helper found its models, which the printout states instead of
            // an empty string.
            return built.Count > 0 ? string.Join(", ", built) : "nothing (no models found)";
        }
    }
}
