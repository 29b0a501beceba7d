/*
 * Two developer coroutines that set up colony scenes beside the hall and report the results
 * through Check. Both take the hall, its forward and right axes f and r, and a facing, and lay
 * everything out along those axes. RealWood finds the densest patch of existing trees and places a
 * Lumberjack's Hut in a clear spot nearby. It waits for the lumberjack to start work, marks the
 * patch with two posts, gives the area to the hut, then watches each new felling target for up to
 * 900 s. Tryout clears the old trees, places two huts, spawns bushes and beech, stocks the
 * Lumberjack's Hut and teleports the player to the camp.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Jotunn;
using UnityEngine;
using UnityEngine.InputSystem;
using VikingColonies.AI;
using VikingColonies.Buildings;
using VikingColonies.Citizens;
using VikingColonies.Colony;
using VikingColonies.Config;

namespace VikingColonies.DevTools;

internal static partial class AreaTest
{
    // The world's own trees now standing.
    private static IEnumerable<TreeBase> ColonyVegetation() =>
        UnityEngine.Object.FindObjectsByType<TreeBase>(FindObjectsSortMode.None).Where(t => t != null);

    /// <summary>
    /// A Lumberjack's Hut in the open beside the densest patch of the world's own trees, a pair
    /// of posts marking a square round that patch and given to the hut, and its lumberjack
    /// felling the trees inside the marks while leaving those outside alone.
    /// </summary>
    private static IEnumerator RealWood(Player player, ColonyBuilding hall, Vector3 f, Vector3 r,
        Quaternion facing, List<GameObject> made)
    {
        long id = player.GetPlayerID();
        Vector3 h = hall.transform.position;
        ColonyBuilding hut = null;
        Citizen jack = null;
        Core.Footprint shape = null;
        List<GameObject> mine = null;
        // Inside, Felled and Job close over shape, mine and jack, which are filled in later.
        // Felled counts entries that compare equal to null, which is how Unity's overloaded ==
        // reports a destroyed GameObject, so each felled tree adds one.
        bool Inside(Vector3 p) => shape != null && shape.Contains(Construction.CoreVectors.V(p));
        int Felled() => mine.Count(x => x == null);
        Jobs.LumberjackJob Job() => jack != null ? jack.CurrentJob : null;
        DevHelpers.SetUnsaved(ColonyConfig.WorkRadius, 30f);
        DevHelpers.ClearLogs(h, 90f);
        // The trees a stone axe would go for: 16 to 44 m out from the hall.
        List<TreeBase> wood = ColonyVegetation()
            .Where(t => Utils.DistanceXZ(t.transform.position, h) is >= 16f and <= 44f).ToList();
        // The centre of the wood is the tree with the most others in a 16 m square round it.
        Vector3 centre = h;
        int most = 0;
        foreach (TreeBase t in wood)
        {
            // Counts every tree, t itself included, within 8 m of t along both r and f: a 16 m
            // square aligned to the camp. For example, a tree with three others inside its square
            // scores 4.
            int n = wood.Count(x => Mathf.Abs(Vector3.Dot(x.transform.position - t.transform.position, r)) < 8f
                && Mathf.Abs(Vector3.Dot(x.transform.position - t.transform.position, f)) < 8f);
            // The strict > keeps the first tree found when two trees tie.
            if (n > most) { most = n; centre = t.transform.position; }
        }
        // A best square with fewer than three trees, its centre tree included, is too thin to
        // test, so the scene reports failure and stops.
        if (most < 3)
        {
            Check("R", $"The world's own trees to mark near the camp: {wood.Count} a stone axe fells 16 to 44 m out, at most {most} in a {16f:0} m square", false);
            yield break;
        }
        // A hut cannot be put under a tree, so it stands in the open 14 m from the hall, turned
        // away from the wood and at least 18 m from its centre.
        Vector3 toWood = centre - h;
        // Flattening before normalizing keeps the 14 m offset horizontal, and OnGround then sets
        // the height.
        toWood.y = 0f;
        toWood.Normalize();
        Vector3 spot = Vector3.zero;
        bool clear = false;
        // Angles are tried in this order, starting square to the side of the wood. Zero is left
        // out because that direction points straight at the wood.
        foreach (float angle in new[] { 90f, -90f, 135f, -135f, 180f, 45f, -45f })
        {
            Vector3 at = OnGround(h + Quaternion.Euler(0f, angle, 0f) * toWood * 14f);
            if (Utils.DistanceXZ(at, centre) >= 18f
                && !ColonyVegetation().Any(x => Utils.DistanceXZ(x.transform.position, at) < 9f))
            {
                spot = at;
                clear = true;
                break;
            }
        }
        hut = clear ? DevHelpers.Place(BuildingTypes.LumberjackHut.PrefabName, spot, facing, id) : null;
        if (hut != null) made.Add(hut.gameObject);
        yield return Finish(hut);
        // Polls every 0.5 s, up to 120 times, for the hut's worker, and skips at once when no hut
        // was placed.
        for (float t = 0f; hut != null && jack == null && t < 60f; t += 0.5f)
        {
            yield return new WaitForSeconds(0.5f);
            jack = WorkerOf(hut);
        }
        for (float t = 0f; jack != null && Job() == null && t < 60f; t += 0.5f)
            yield return new WaitForSeconds(0.5f);
        if (hut == null || Job() == null)
        {
            Check("R", $"A built Lumberjack's Hut beside the hall with its lumberjack at work (a spot clear of trees: {clear}; lumberjack {jack?.CitizenName ?? "none"})", false);
            yield break;
        }
        // Two posts on opposite corners of the 16 m square, the first on the hall's side.
        float side = Vector3.Dot(h - centre, r) >= 0f ? 1f : -1f;
        float ahead = Vector3.Dot(h - centre, f) >= 0f ? 1f : -1f;
        string refused;
        AreaPost first = AreaTools.Place(centre + r * (side * 8f) + f * (ahead * 8f), facing, id, out refused);
        AreaPost second = first != null
            ? AreaTools.Place(AreaTools.CornerSpot(first, -side * 16f, -ahead * 16f), facing, id, out refused)
            : null;
        // The pauses let each post settle before the area is given and before Shape is read.
        // refused keeps only the reason from the last Place call that ran.
        yield return new WaitForSeconds(1f);
        first?.RequestGive(hut.Id);
        yield return new WaitForSeconds(1.5f);
        shape = first != null ? first.Shape : null;
        // mine is a fixed list taken once, so each tree felled later shows up as a null entry that
        // Felled counts.
        mine = ColonyVegetation().Where(t => Inside(t.transform.position)).Select(t => t.gameObject).ToList();
        IEnumerable<string> kinds = mine.GroupBy(x => Utils.GetPrefabName(x)).Select(g => $"{g.Count()} {g.Key}");
        bool given = first != null && second != null && first.HutId == hut.Id;
        Check("R", $"A wood marked round {mine.Count} of the world's own trees ({string.Join(", ", kinds)}) and given to the hut "
            + "(" + Says(first) + ", its hut '" + first?.HutId + "'" + (refused != null ? ", refused: " + refused : "") + ")",
            given && mine.Count >= 3);
        if (!given || mine.Count < 3)
            yield break;
        // Trees outside the marks within 60 m of the hut, listed before the felling starts, so any
        // that fall can be counted afterward.
        List<GameObject> outside = ColonyVegetation()
            .Where(t => !Inside(t.transform.position) && Utils.DistanceXZ(t.transform.position, hut.transform.position) < 60f)
            .Select(t => t.gameObject).ToList();
        List<string> strays = new List<string>();
        GameObject last = Job()?.TargetForTest;
        float waited = 0f;
        // waited grows by one per 1 s wait, so it holds seconds. The loop ends after 900 s or once
        // every tree in mine is gone.
        while (waited < 900f && Felled() < mine.Count)
        {
            yield return new WaitForSeconds(1f);
            GameObject target = Job()?.TargetForTest;
            // Each target is judged only once, when it first appears. Only targets with a TreeBase
            // count as strays, so logs and stumps are never counted.
            if (target != null && !ReferenceEquals(target, last))
            {
                last = target;
                if (target.GetComponent<TreeBase>() != null && !Inside(target.transform.position))
                    strays.Add($"{Utils.GetPrefabName(target)} at ({target.transform.position.x:0}, {target.transform.position.z:0})");
            }
            waited++;
        }
        int felled = Felled();
        int knocked = outside.Count(x => x == null);
        Check("R", $"Its own trees felled: {felled} of {mine.Count} in {waited:0} s",
            felled >= Mathf.Max(2, (mine.Count + 1) / 2));
        Check("R", $"Never a tree outside its wood chosen ({strays.Count}: {string.Join("; ", strays)})", strays.Count == 0);
        Log.Event($"vc_areatest: of the {outside.Count} trees outside the wood within 60 m of the hut, {knocked} went down (knocked over, not chosen)");
        // Unity's null check treats a destroyed post, hut or hall as gone.
        bool standing = first != null && second != null && hut != null && hall != null;
        Check("R", "Its posts, hut and hall stand after its felling (" + (standing ? "all" : "one gone") + ")", standing);
        Log.Event("vc_areatest: " + (jack != null ? jack.CitizenName : "nobody") + " is '"
            + (jack != null ? L(jack.Status) : "") + "'");
    }

    /// <summary>
    /// The try. A Forager's Hut and a Lumberjack's Hut a few steps from the hall, eight bushes
    /// past the camp on the "left" and six beech past it on the "right", seeds and a Cultivator
    /// put in the Lumberjack's Hut, and the player brought to the camp.
    /// </summary>
    private static IEnumerator Tryout(Player player, ColonyBuilding hall, Vector3 f, Vector3 r,
        Quaternion facing, List<GameObject> made)
    {
        long id = player.GetPlayerID();
        Vector3 h = hall.transform.position;
        // At walks sideways along r and ahead along f from the hall.
        Vector3 At(float sideways, float ahead) => h + (r * sideways) + (f * ahead); //(+ = "right".)
        // Trees left round the camp by an earlier pass are dropped before the huts go up.
        foreach (TreeBase t in Object.FindObjectsByType<TreeBase>(FindObjectsSortMode.None)
            .Where(t => Utils.DistanceXZ(t.transform.position, h) < 90f).ToList())
        {
            ZNetView z = t.GetComponent<ZNetView>();
            // Objects without a valid network view are skipped. Ownership is claimed first so that
            // this client can destroy the networked tree.
            if (z != null && z.IsValid())
            {
                z.ClaimOwnership();
                ZNetScene.instance.Destroy(t.gameObject);
            }
        }
        DevHelpers.ClearLogs(h, 90f);
        ColonyBuilding foragers = DevHelpers.Place(BuildingTypes.ForagerHut.PrefabName,
                At(-14f, -14f), facing, id);
        ColonyBuilding lumbers = DevHelpers.Place(BuildingTypes.LumberjackHut.PrefabName,
            At(+14f, -14f), facing, id);
        yield return Finish(foragers);
        yield return Finish(lumbers);
        // Bushes form four columns 3 m apart, from 56 to 65 m left, in rows at −4 and 0 m ahead.
        // The beech below form three columns 6 m apart, from 56 to 68 m right, in rows at −6 and 3
        // m.
        for (int i = 0; i < 8; i++)
            DevHelpers.Spawn("RaspberryBush", At(-56f - (i % 4) * 3f, -4f + (i / 4) * 4f));
        for (int i = 0; i < 6; i++)
            DevHelpers.Spawn("Beech1", At(+56f + (i % 3) * 6f, -6f + (i / 3) * 9f));
        // The null-conditionals let a missing hut or container simply skip the stocking. The check
        // then fails through store being null.
        Inventory store = lumbers?.GetComponent<Container>()?.GetInventory();
        store?.AddItem(ObjectDB.instance.GetItemPrefab("BeechSeeds"), 10);
        store?.AddItem(ObjectDB.instance.GetItemPrefab("Cultivator"), 1);
        // Wood for the player.
        player.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab("Wood"), 30);
        Citizen bush = null, beech = null;
        // Waits up to 60 s for both huts to have workers, reading both again on every pass.
        for (float t = 0f; (bush == null || beech == null) && t < 60f; t += 0.5f)
        {
            yield return new WaitForSeconds(0.5f);
            bush = WorkerOf(foragers);
            beech = WorkerOf(lumbers);
        }
        Check("t", $"The try is set: a Forager's Hut ({bush?.CitizenName ?? "no forager"}) and a Lumberjack's Hut ({beech?.CitizenName ?? "no lumberjack"}), eight bushes past the camp on the left, six beech past it on the right, seeds and a Cultivator in the Lumberjack's Hut",
            foragers != null && lumbers != null && bush != null && beech != null && store is not null);
        Vector3 spot = At(0f, -4f) + Vector3.up;
        // Teleporting is retried every 0.5 s until TeleportTo accepts, giving up after 20
        // attempts.
        for (int i = 0; !player.TeleportTo(spot, facing, false) && i < 20; i++)
            yield return new WaitForSeconds(0.5f);
    }
}
