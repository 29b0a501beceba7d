/*
 * Marks trees that grew from a sapling whose creator passes Core.PlantedTrees.Stamps, and gives
 * those trees a hover text. The Plant.Grow patch reads the sapling's creator before growth and
 * writes it to the grown tree's ZDO under "vc_planted_by". It then attaches a PlantedTree
 * component to the tree. The TreeBase.Awake patch attaches the same component to trees loaded
 * later that already carry the stamp. Each component caches its hover text and works it out again
 * at most every half second, from the wood areas and the lumberjack huts around the tree.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using VikingColonies.Buildings;
using Vec3 = VikingColonies.Core.Vec3;

namespace VikingColonies.Jobs
{
    /// <summary>
    /// A tree a citizen planted. On hover it tells the player which rule decides whether the
    /// lumberjacks may fell it, worked out from the wood areas and the lumberjack huts nearby.
    /// </summary>
    internal sealed class PlantedTree : MonoBehaviour, Hoverable
    {
        /// <summary>
        /// True only when the tree has a valid network view and the creator stored on its ZDO
        /// passes Core.PlantedTrees.Stamps. A null tree, or one without a valid view, counts as
        /// unstamped.
        /// </summary>
        public static bool Stamped(GameObject tree)
        {
            ZNetView view = tree != null ? tree.GetComponent<ZNetView>() : null;
            return view != null && view.IsValid()
                && Core.PlantedTrees.Stamps(view.GetZDO().GetLong("vc_planted_by"));
        }

        public static void AttachIfStamped(GameObject tree)
        {
            // Checking for an existing component first keeps the Grow and Awake patches from
            // hanging a second marker on the same tree.
            if (tree != null && tree.GetComponent<PlantedTree>() == null && Stamped(tree))
            {
                tree.AddComponent<PlantedTree>();
            }
        }

        public string GetHoverText()
        {
            // The text is cached for half a second. With the last work at time 10.0, a call at
            // 10.2 returns the stored text and a call at 10.6 works it out again. _toldAt starts
            // at negative infinity, so the first call always works it out.
            if (Time.time - _toldAt < 0.5f)
            {
                return _told;
            }
            _toldAt = Time.time;
            return _told = WorkOutHover();
        }

        private string WorkOutHover()
        {
            Vector3 at = transform.position;
            Vec3 p = Construction.CoreVectors.V(at);
            List<Core.AreaInfo> areas = Colony.AreaPost.Areas();

            // aField holds when some wood area is owned by a hut, is not waiting, contains the
            // tree's point, and Core.AreaGround.IsMine gives that point to that area. The callback
            // lets IsMine ask LumberjackJob.OnAField about the world position.
            bool aField = areas.Exists(a => a.Use == Core.AreaUse.Wood
                && !string.IsNullOrEmpty(a.HutId) && !a.Waiting
                && a.Shape.Contains(p)
                && Core.AreaGround.IsMine(p, a.HutId, Core.AreaUse.Wood, areas,
                    () => LumberjackJob.OnAField(at)));
            // inAUsefulWay holds when the tree stands within the working radius of at least one
            // valid lumberjack hut, measured as straight-line distance in 3D.
            bool inAUsefulWay = ColonyBuilding.All.Any(b => b != null && b.IsValid
                && b.TypeId == "lumberjack_hut"
                && Vector3.Distance(b.transform.position, at) <= LumberjackJob.WorkRadiusOf(b));

            // An empty rule gives an empty hover text and is never passed to localization.
            string rule = Core.PlantedTrees.Hover(aField, inAUsefulWay);
            return rule.Length > 0 ? Localization.instance.Localize(rule) : "";
        }

        public string GetHoverName() { return ""; }

        public float GetHoverOffset() { return 0f; }

        private float _toldAt = float.NegativeInfinity;

        private string _told = "";
    }

    /// <summary>
    /// When a sapling grows into a tree, the tree is stamped with the creator of the sapling,
    /// so a tree a citizen planted can be told apart later.
    /// </summary>
    [HarmonyPatch(typeof(Plant), "Grow")]
    internal static class PlantGrowStamp
    {
        /// <summary>
        /// The creator is read before Grow runs and handed to the postfix through __state, because
        /// the postfix only sees the grown object. A plant without a Piece passes 0.
        /// </summary>
        private static void Prefix(Plant __instance, out long __state)
        {
            Piece piece = __instance != null ? __instance.GetComponent<Piece>() : null;
            __state = piece != null ? piece.GetCreator() : 0L;
        }

        private static void Postfix(GameObject __result, long __state)
        {
            // Only a grown object that is a tree, from a creator that passes Stamps, is stamped.
            if (__result == null || !Core.PlantedTrees.Stamps(__state)
                || __result.GetComponent<TreeBase>() == null)
            {
                return;
            }
            ZNetView view = __result.GetComponent<ZNetView>();
            if (view == null || !view.IsValid())
            {
                return;
            }
            // The creator is written to the tree's ZDO, which is where Stamped reads it back,
            // including from the Awake patch when the tree is loaded again.
            view.GetZDO().Set("vc_planted_by", __state);
            PlantedTree.AttachIfStamped(__result);
            Log.Info($"A {Utils.GetPrefabName(__result)} grew from a sapling planted by {__state} at " +
                     $"({__result.transform.position.x:0}, {__result.transform.position.z:0})");
        }
    }

    /// <summary>
    /// Hangs the ownership marker on a loaded planted tree, so a tree already standing says so as well
    /// as one that grows from here on.
    /// </summary>
    [HarmonyPatch(typeof(TreeBase), "Awake")]
    internal static class TreeBaseAwakePlanted
    {
        private static void Postfix(TreeBase __instance)
        {
            if (__instance != null)
            {
                PlantedTree.AttachIfStamped(__instance.gameObject);
            }
        }
    }
}
