/*
 * Turns a work area marker's sign prefab into a post look. Dress takes a snapshot of the sign's
 * own children and builds a first look and a far-corner look under one holder. It checks each look
 * for missing parts and adds colliders, then strips the sign's parts, LOD groups and colliders and
 * points WearNTear's states at the new look. Build lays out the stake, cairn and hanging cloth in
 * the post's local space, sizing and setting down each part by its renderer bounds through Fitted
 * and Seat. Show later switches which look is active on a placed or ghost post, and any failure in
 * Dress removes the holder and leaves the sign.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.Rendering;

namespace VikingColonies.Buildings;

// The work area markers wear their look as transforms under a root on each prefab: a first post
// (stake, arm, red banner and a cairn of stones) and a far corner (stake, arm, green banner).
// Show switches between the two.
internal static class AreaPostLook
{
    /// <summary>
    /// Dress adds the child holder under this name and Show looks it up by it, so the two must
    /// match or Show returns false.
    /// </summary>
    public const string Holder = "vc_area_post_look";
    public const string First = "first";
    public const string Far = "far";
    /// <summary>
    /// The stake's top sits at this height; Stake fits it 0.1 taller and sinks the extra below the
    /// root.
    /// </summary>
    public const float StakeHeight = 1.6f;
    public const float StakeThick = 0.16f;
    public const float ArmLength = 0.55f;
    public const float ClothHeight = 0.7f;
    public const float CairnStone = 0.3f;
    public const int CairnStones = 5;
    public const string FirstCloth = "piece_banner04";
    public const string FarCloth = "piece_banner11";
    /// <summary>
    /// Below the stake's 1.6 top, so the arm crosses the stake a little under its end.
    /// </summary>
    public const float ArmHeight = 1.48f;
    public const float ArmThick = 0.07f;

    /// <summary>
    /// Adds parts under root in order: stake, then the cairn on the first post only, then arm and
    /// cloth. Each adder appends a note to said, and the joined notes go to the log. A part whose
    /// prefab can't be made is skipped rather than thrown on; Missing reports it afterwards.
    /// </summary>
    internal static string Build(Transform root, bool first, bool still = true)
    {
        var said = new List<string>();
        Stake(root, "wood_pole_log", StakeHeight, StakeThick, said);
        if (first) Cairn(root, CairnStones, CairnStone, said);
        Cloth(root, first ? FirstCloth : FarCloth, ArmHeight, ArmLength, ClothHeight, said, still);
        return string.Join(", ", said);
    }

    /// <summary>
    /// Returns the absent parts for the error message, or null when the look is whole; stones are
    /// only required on the first post.
    /// </summary>
    private static string Missing(Transform look, bool first)
    {
        var missing = new List<string>();
        if (look.Find("stake") == null) missing.Add("its stake");
        if (look.Find("arm") == null) missing.Add("its arm");
        if (look.Find("vc_post_cloth") == null) missing.Add("its cloth");
        if (first && !look.Cast<Transform>().Any(t => t.name.StartsWith("vc_post_stone"))) missing.Add("its stones");
        return missing.Count > 0 ? string.Join(", ", missing) : null;
    }

    // Colliders for the stake, the arm with its cloth, and the cairn.
    private static void Solid(Transform look)
    {
        var stake = new GameObject("collider_stake").AddComponent<CapsuleCollider>();
        stake.transform.SetParent(look, false);
        stake.direction = 1; // upright
        stake.radius = 0.099999994f;
        stake.height = StakeHeight;
        // 0.8 is half the 1.6 stake height, so the capsule stands from the root up to the stake's
        // top.
        stake.center = new Vector3(0f, 0.8f, 0f);
        // One box covers arm and cloth together, from their combined bounds in the look's space;
        // its depth is kept at least 0.08 so a thin cloth still has a solid box.
        var hanging = GuardPostLook.LocalBounds(look, look.Find("arm"));
        hanging.Encapsulate(GuardPostLook.LocalBounds(look, look.Find("vc_post_cloth")));
        var cloth = new GameObject("collider_cloth").AddComponent<BoxCollider>();
        cloth.transform.SetParent(look, false);
        cloth.center = hanging.center;
        cloth.size = new Vector3(hanging.size.x, hanging.size.y, Mathf.Max(hanging.size.z, 0.08f));
        var stones = look.Cast<Transform>().Where(t => t.name.StartsWith("vc_post_stone")).ToList();
        if (stones.Count > 0)
        {
            var cairn = GuardPostLook.LocalBounds(look, stones[0]);
            foreach (var stone in stones.Skip(1)) cairn.Encapsulate(GuardPostLook.LocalBounds(look, stone));
            var box = new GameObject("collider_cairn").AddComponent<BoxCollider>();
            box.transform.SetParent(look, false);
            // The cairn box runs from the root's floor up to the highest stone, and is at least
            // 0.05 tall.
            var top = Mathf.Max(cairn.max.y, 0.05f);
            box.center = new Vector3(cairn.center.x, top / 2f, cairn.center.z);
            box.size = new Vector3(cairn.size.x, top, cairn.size.z);
        }
    }

    internal static bool Dress(CustomPiece piece)
    {
        var prefab = piece.PiecePrefab;
        GameObject look = null;
        try
        {
            // Taken before the holder is added, so destroying the sign's children later can't take
            // the new look with them.
            var original = prefab.transform.Cast<Transform>().ToList(); // the sign's own parts
            look = new GameObject(Holder);
            look.transform.SetParent(prefab.transform, false);
            var parts = new List<string>();
            // Both looks go on every prefab; the far one is built and then deactivated, and Show
            // swaps them per post.
            foreach (var first in new[] { true, false })
            {
                var post = new GameObject(first ? First : Far);
                post.transform.SetParent(look.transform, false);
                // Flush only reports the cloth's fit for the log; a cloth that isn't flush does
                // not fail the dressing.
                parts.Add((first ? "first post: " : "far corner: ") + Build(post.transform, first)
                    + "; its cloth: " + Flush(post.transform, out _));
                var missed = Missing(post.transform, first);
                // Throwing here reaches the catch before the sign's parts are destroyed, so the
                // prefab keeps its sign whole.
                if (missed != null) throw new InvalidOperationException("the " + (first ? "first post's" : "far corner's") + " look is missing " + missed);
                Solid(post.transform);
                if (!first) post.SetActive(false);
            }
            var pieceLayer = LayerMask.NameToLayer("piece");
            // Inactive children are included, so the far look is already on the piece layer when
            // Show turns it on.
            foreach (var child in look.GetComponentsInChildren<Transform>(true)) child.gameObject.layer = pieceLayer;
            var was = string.Join(", ", original.Select(t => t.name));
            foreach (var child in original) UnityEngine.Object.DestroyImmediate(child.gameObject); // the sign's plaque and its texts
            foreach (var lod in prefab.GetComponents<LODGroup>()) UnityEngine.Object.DestroyImmediate(lod); // would fade the look away in the distance
            foreach (var collider in prefab.GetComponents<Collider>()) UnityEngine.Object.DestroyImmediate(collider); // the sign's plaque's
            var wear = prefab.GetComponent<WearNTear>();
            if (wear != null)
            {
                // All three wear states show the same look, so damage never brings back the
                // removed sign's models; the wet and snow variants are dropped.
                wear.m_new = wear.m_worn = wear.m_broken = look;
                wear.m_wet = null;
                wear.m_snow = wear.m_snowWorn = null;
                wear.m_snowBroken = null;
                wear.m_fragmentRoots = null; wear.m_nonSolidRenderers?.Clear();
            }
            // If the banner prefab or its Piece isn't found, the piece keeps its own icon.
            var icon = PrefabManager.Instance.GetPrefab(FirstCloth)?.GetComponent<Piece>()?.m_icon;
            if (icon != null) piece.Piece.m_icon = icon;
            Log.Info("work area post look: a stake and cloth in place of the sign's (" + was + "); " + string.Join("; ", parts)
                + (icon != null ? "; the red banner's icon" : ""));
            return true;
        }
        catch (Exception e)
        {
            Log.Error($"The work area post's look couldn't be made, it keeps the sign's: {e}");
            if (look != null) UnityEngine.Object.DestroyImmediate(look);
            return false;
        }
    }

    /// <summary>
    /// Returns false when the post lacks the holder or either look, so a caller can tell an
    /// undressed post. If the looks already match, it returns true without touching layers.
    /// </summary>
    internal static bool Show(Transform post, bool first)
    {
        var looks = post.Find(Holder);
        var firstLook = looks != null ? looks.Find(First) : null;
        var farLook = looks != null ? looks.Find(Far) : null;
        if (firstLook == null || farLook == null) return false;
        if (firstLook.gameObject.activeSelf == first && farLook.gameObject.activeSelf != first) return true;
        firstLook.gameObject.SetActive(first);
        farLook.gameObject.SetActive(!first);
        var ghost = LayerMask.NameToLayer("ghost");
        // Only the newly shown look is moved to the ghost layer, since Dress left its children on
        // the piece layer.
        if (post.gameObject.layer == ghost) // a placement ghost
            foreach (var child in (first ? firstLook : farLook).GetComponentsInChildren<Transform>(true)) child.gameObject.layer = ghost;
        return true;
    }

    // Sets the cloth's sway off: its own copies of the materials with every wind-like float at zero
    // and the PUSH keywords disabled.
    internal static string Still(Transform cloth)
    {
        // Works on copies of each renderer's materials, so the banner prefab the cloth came from
        // keeps its sway.
        var did = new List<string>();
        var swayers = new[] { "wind", "push", "sway", "bend", "wave", "flutter", "wobble", "ripple" };
        foreach (var renderer in cloth.GetComponentsInChildren<Renderer>(true))
        {
            var materials = renderer.sharedMaterials;
            for (var m = 0; m < materials.Length; m++)
            {
                if (materials[m] == null) continue;
                var material = new Material(materials[m]) { name = materials[m].name + " (still)" }; // its own: a shared material would change everywhere
                var shader = material.shader;
                for (var p = 0; shader != null && p < shader.GetPropertyCount(); p++)
                {
                    var name = shader.GetPropertyName(p);
                    var type = shader.GetPropertyType(p);
                    if (type != ShaderPropertyType.Float && type != ShaderPropertyType.Range) continue;
                    var key = name.ToLowerInvariant();
                    // Only nonzero Float or Range properties whose lowercase name contains a sway
                    // word are zeroed. For example, a property whose name contains "wind" and
                    // holds 0.5 is logged as that name with "0.5->0".
                    if (!swayers.Any(key.Contains) || material.GetFloat(name) == 0f) continue;
                    did.Add(FormattableString.Invariant($"{name} {material.GetFloat(name):0.###}->0"));
                    material.SetFloat(name, 0f);
                }
                // Keywords are matched case-sensitively on "PUSH", and ToList takes the names
                // first so the loop doesn't read shaderKeywords while disabling changes it.
                foreach (var keyword in material.shaderKeywords.Where(w => w.Contains("PUSH")).ToList())
                {
                    material.DisableKeyword(keyword);
                    did.Add(keyword + " off");
                }
                materials[m] = material;
            }
            // Assigning the array back is what applies the copies; editing the array that
            // sharedMaterials returned changes nothing on the renderer alone.
            renderer.sharedMaterials = materials;
        }
        return did.Count > 0 ? "still: " + string.Join(", ", did) : "still: nothing to set";
    }

    // A part under its own holder, scaled so its bounds come to the given size.
    internal static Transform Fitted(Transform root, string name, string prefab, GuardPostLook.Stand stand, Vector3 size)
    {
        var holder = new GameObject(name).transform;
        holder.SetParent(root, false);
        if (GuardPostLook.Part(holder, name, prefab, stand, false) == null)
        { UnityEngine.Object.DestroyImmediate(holder.gameObject); return null; }
        // An axis under 1 mm keeps scale 1 instead of dividing by near zero. The bounds are read
        // while the holder is still at scale 1, so the ratio is final: 0.2 wide wanting 0.16 gives
        // 0.8.
        float Div(float want, float have) => have > 0.001f ? want / have : 1f;
        var b = GuardPostLook.LocalBounds(root, holder);
        holder.localScale = new Vector3(Div(size.x, b.size.x), Div(size.y, b.size.y), Div(size.z, b.size.z));
        return holder;
    }

    // A part set down by its own renderer bounds, wherever its pivot sits.
    internal static void Seat(Transform root, Transform part, float x, float bottom, float z)
    {
        // Moves the part so its bounds' centre lands on x and z and its lowest point on bottom.
        var b = GuardPostLook.LocalBounds(root, part);
        part.localPosition += new Vector3(x - b.center.x, bottom - b.min.y, z - b.center.z);
    }

    internal static void Stake(Transform root, string prefab, float height, float thick, List<string> said)
    {
        // With height 1.6 the stake runs from -0.1 to 1.6, its foot sunk below the root.
        var stake = Fitted(root, "stake", prefab, GuardPostLook.Stand.Upright, new Vector3(thick, height + .1f, thick));
        if (stake == null) return;
        Seat(root, stake, 0, -.1f, 0);
        said.Add($"stake {GuardPostLook.LocalBounds(root, stake).size}");
    }

    internal static void Cairn(Transform root, int stones, float size, List<string> said)
    {
        var laid = 0;
        for (var i = 0; i < stones; i++)
        {
            var stone = GuardPostLook.Part(root, "stone" + i.ToString(), "Pickable_Stone", GuardPostLook.Stand.AsIs, false);
            // Stops at the first stone that can't be made, so laid counts only the stones placed.
            if (stone == null) break;
            // Sizes cycle through 0.8, 0.9 and 1.0 times size across the widest side: with 0.3,
            // that gives 0.24, 0.27 and 0.30.
            var grow = size * (.8f + .1f * (i % 3));
            var b = GuardPostLook.LocalBounds(root, stone);
            var widest = Mathf.Max(b.size.x, Mathf.Max(b.size.y, b.size.z));
            if (widest > .01f) stone.localScale *= grow / widest;
            stone.localRotation = Quaternion.Euler(0, 67f * i, 0) * stone.localRotation;
            // Stones ring the stake. For 5 stones the angles are 20, 92, 164, 236 and 308 degrees,
            // 0.75 times size (0.225) out, with bottoms 0.05 below the root.
            var angle = 360f / stones * i + 20f;
            var reach = size * .75f;
            // Bounds are read again after the scaling and turn, so seating uses the stone's final
            // shape.
            var bounds = GuardPostLook.LocalBounds(root, stone);
            var spot = new Vector3(Mathf.Sin(angle * Mathf.Deg2Rad) * reach, -.05f, Mathf.Cos(angle * Mathf.Deg2Rad) * reach);
            stone.localPosition += new Vector3(spot.x - bounds.center.x, spot.y - bounds.min.y, spot.z - bounds.center.z);
            laid++;
        }
        said.Add($"{laid} stones");
    }

    // The arm out from the stake's top and the banner hung under it.
    internal static void Cloth(Transform root, string banner, float armHeight, float armLength, float clothHeight, List<string> said, bool still = true)
    {
        // The pole is fitted standing, with its length on y, then turned -90 degrees about z to
        // lie along x. Centred at half the length and at armHeight, it spans from the stake out to
        // armLength.
        var arm = Fitted(root, "arm", "wood_pole_log", GuardPostLook.Stand.Upright, new Vector3(ArmThick, armLength, ArmThick));
        if (arm != null)
        {
            arm.localRotation = Quaternion.AngleAxis(-90f, Vector3.forward);
            var b = GuardPostLook.LocalBounds(root, arm);
            arm.localPosition += new Vector3(armLength / 2f - b.center.x, armHeight - b.center.y, -b.center.z);
        }
        var cloth = GuardPostLook.Part(root, "cloth", banner, GuardPostLook.Stand.AsIs, false);
        if (cloth == null) return;
        foreach (var beam in cloth.Cast<Transform>().ToList())
            if (beam.name == "woodbeam") UnityEngine.Object.DestroyImmediate(beam.gameObject); // the game's own pole part
        var bounds = GuardPostLook.LocalBounds(root, cloth);
        // Turned a quarter about y if it is deeper than wide, so its face spans x along the arm.
        if (bounds.size.z > bounds.size.x) cloth.localRotation = Quaternion.AngleAxis(90f, Vector3.up) * cloth.localRotation;
        bounds = GuardPostLook.LocalBounds(root, cloth);
        // Scaled uniformly to clothHeight. Bounds are re-read after each change, because both
        // rotation and scale move them.
        if (bounds.size.y > .01f) cloth.localScale *= clothHeight / bounds.size.y;
        bounds = GuardPostLook.LocalBounds(root, cloth);
        // Example: the cloth's centre goes to 0.55 × 0.55 = 0.3025 along the arm, with its top
        // edge at arm height; Hang then levels it and lifts it to the arm's underside.
        cloth.localPosition += new Vector3(armLength * .55f - bounds.center.x, armHeight - bounds.max.y, -bounds.center.z);
        if (arm != null) Hang(root, arm, cloth, banner);
        said.Add($"{banner} {GuardPostLook.LocalBounds(root, cloth).size}");
        if (still) said.Add(Still(cloth));
    }

    // Levels the cloth by its top corners and lifts it flush under the arm.
    private static void Hang(Transform root, Transform arm, Transform cloth, string banner)
    {
        // The arm's bounds are taken once, since Hang moves only the cloth.
        var along = GuardPostLook.LocalBounds(root, arm);
        // Two passes, because the corners are picked again after each turn and a tilted cloth may
        // yield different vertices the second time.
        for (var pass = 0; pass < 2; pass++)
        {
            if (!TopCorners(root, cloth, out var from, out var to)) { Log.Warn($"work area post look: the {banner} cloth's top corners couldn't be found; it hangs as it came"); return; }
            var angle = Mathf.Atan2(to.y - from.y, to.x - from.x) * Mathf.Rad2Deg;
            // Turns about the root's z axis through the corners' midpoint by minus their slope;
            // corners rising 0.02 over 0.5 give about 2.3 degrees.
            cloth.RotateAround(root.TransformPoint((from + to) / 2f), root.TransformDirection(Vector3.forward), -angle);
        }
        if (!TopCorners(root, cloth, out var left, out var right)) return;
        var after = GuardPostLook.LocalBounds(root, cloth);
        // Brings the corners' mean height to the arm's lowest bound and centres the cloth's depth
        // on the arm's.
        cloth.localPosition += new Vector3(0f, along.min.y - (left.y + right.y) / 2f, along.center.z - after.center.z);
    }

    // The readable mesh vertices of a part, in the given space.
    private static IEnumerable<Vector3> Points(Transform space, Transform part)
    {
        foreach (var filter in part.GetComponentsInChildren<MeshFilter>(true))
        {
            // Meshes without CPU-readable data are skipped, so a cloth made only of such meshes
            // yields no points and TopCorners fails.
            if (filter.sharedMesh == null || !filter.sharedMesh.isReadable) continue;
            foreach (var vertex in filter.sharedMesh.vertices)
                yield return space.InverseTransformPoint(filter.transform.TransformPoint(vertex));
        }
    }

    private static bool TopCorners(Transform space, Transform cloth, out Vector3 left, out Vector3 right)
    {
        var points = Points(space, cloth).ToList();
        left = right = Vector3.zero;
        if (points.Count < 3) return false;
        var min = points.Min(v => v.x);
        var max = points.Max(v => v.x);
        // Each corner is the highest vertex in the outer tenth of the width; for x from -0.5 to
        // 0.5, the left band is x up to -0.4.
        var band = (max - min) * 0.1f;
        left = points.Where(v => v.x <= min + band).OrderByDescending(v => v.y).First();
        right = points.Where(v => v.x >= max - band).OrderByDescending(v => v.y).First();
        // The corners are still set when the width is 1 cm or less, but false is returned.
        return max - min > 0.01f;
    }

    // The lowest point of the arm over x, or NaN where the arm doesn't reach.
    private static float Underside(Transform space, Transform arm, float x)
    {
        var points = Points(space, arm).ToList();
        if (points.Count == 0) return float.NaN;
        // Gives NaN if no vertex lies within 0.3 along x; otherwise the lowest vertex within 4 cm
        // of the nearest distance stands for the underside there.
        var nearest = points.Min(v => Mathf.Abs(v.x - x));
        if (nearest > 0.3f) return float.NaN;
        return points.Where(v => Mathf.Abs(v.x - x) <= nearest + 0.04f).Min(v => v.y);
    }

    // How well the cloth hangs under the arm, for the log.
    internal static string Flush(Transform look, out bool ok)
    {
        ok = false;
        var arm = look.Find("arm");
        var cloth = look.Find("vc_post_cloth");
        // Looks up the children "arm" and "vc_post_cloth"; without either one, ok stays false.
        if (arm == null || cloth == null || !TopCorners(look, cloth, out var left, out var right)) return "no arm or cloth";
        var underLeft = Underside(look, arm, left.x);
        var underRight = Underside(look, arm, right.x);
        if (float.IsNaN(underLeft) || float.IsNaN(underRight)) return "the arm doesn't reach over the cloth";
        var gapLeft = underLeft - left.y;
        var gapRight = underRight - right.y;
        // The cloth's top slope minus the underside's slope, so a cloth that follows a tilted arm
        // still counts as level.
        var angle = (Mathf.Atan2(right.y - left.y, right.x - left.x) - Mathf.Atan2(underRight - underLeft, right.x - left.x)) * Mathf.Rad2Deg;
        var depth = GuardPostLook.LocalBounds(look, cloth).center.z - GuardPostLook.LocalBounds(look, arm).center.z;
        var rod = cloth.Cast<Transform>().Any(t => t.name.ToLowerInvariant().Contains("beam"));
        var wide = right.x - left.x;
        var armLength = GuardPostLook.LocalBounds(look, arm).size.x;
        // Flush needs gaps under 1 cm, an angle under 0.5 degrees, depth under 1 cm, no beam
        // child, and a width between 30% and 90% of the arm; for a 0.55 arm, that is 0.165 to
        // 0.495.
        ok = Mathf.Abs(gapLeft) < 0.01f && Mathf.Abs(gapRight) < 0.01f && Mathf.Abs(angle) < 0.5f && Mathf.Abs(depth) < 0.01f
            && !rod && wide > armLength * 0.3f && wide < armLength * 0.9f;
        // Points are reported in world space, while the gaps and angle use the look's space.
        var l = look.TransformPoint(left);
        var r = look.TransformPoint(right);
        var ul = look.TransformPoint(new Vector3(left.x, underLeft, left.z));
        var ur = look.TransformPoint(new Vector3(right.x, underRight, right.z));
        return FormattableString.Invariant($"top corners ({l.x:0.000}, {l.y:0.000}, {l.z:0.000}) and ({r.x:0.000}, {r.y:0.000}, {r.z:0.000}), the arm's underside over them at {ul.y:0.000} and {ur.y:0.000}; gaps {gapLeft * 100f:0.0} and {gapRight * 100f:0.0} cm, angle {angle:0.00} degrees, depth {depth * 100f:0.0} cm off the arm's middle, {wide:0.00} m wide{(rod ? ", the game's rod still on it" : "")}: {(ok ? "flush" : "NOT flush")}");
    }
}
