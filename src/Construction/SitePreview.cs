/*
 * Keeps a running preview of a building ghost: Update is called with the ghost each frame, and
 * callers read the result from the static properties until Clear resets everything. The planned
 * pieces come from the blueprint placed at the ghost's pose and are rebuilt only when type,
 * position or rotation changes; a prefab-to-positions index is rebuilt with them so already
 * standing pieces can be matched against the plan. The costly survey and judgement run on a timer
 * or when forced, while the text is rebuilt on every call from the latest verdict. A house path
 * skips the plan entirely and copies its verdict from HousePlacing. SiteThing is the record of one
 * obstacle, keyed so it stays the same place across unloads.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using VikingColonies.Buildings;
using VikingColonies.Core;

namespace VikingColonies.Construction
{
    /// Says what the site would cost while a piece sits where it would be placed.
    ///
    /// The planned shape comes off the ghost and is worked out again only when
    /// the ghost moves or turns; the site itself is looked at again at most
    /// every quarter of a second.
    internal static class SitePreview
    {
        public static bool Active { get; private set; }
        public static IReadOnlyList<PlannedPiece> Plan => s_plan;
        public static SiteVerdict Verdict { get; private set; }
        public static SiteFindings Findings { get; private set; }
        public static string Text { get; private set; } = "";

        const float CheckSeconds = 0.25f;

        /// <summary>
        /// Both lists are handed to SiteSurvey.Look on every check and live across checks, so they
        /// belong to this preview alone.
        /// </summary>
        static readonly List<SiteThing> s_things = new();
        static readonly List<Piece>     s_blockers = new();
        /// <summary>
        /// Prefab name to the world positions of every valid planned piece; rebuilt by Index
        /// whenever s_plan changes and read only by MatchesPlan.
        /// </summary>
        static readonly Dictionary<string, List<Vector3>> s_byPrefab = new();
        /// Footprints by tier, worked out once per building type.
        static readonly Dictionary<string, List<Footprint>> s_grow = new();

        static List<PlannedPiece> s_plan;
        static BuildingType s_type;
        static Vector3 s_position;
        static Quaternion s_rotation;
        static float s_nextCheck;

        public static void Update(BuildingType type, GameObject ghost, float offset,
                                  bool force = false, Vector3? roomAt = null)
        {
            // Set on every call, so Clear does work only after at least one Update since the last
            // Clear.
            Active = true;

            Vector3 position = ghost.transform.position;
            Quaternion rotation = ghost.transform.rotation;

            // Across a house path there is no shape at all - there are two ends
            // for the two choices - so the usual plan under the ghost would be
            // nothing. Say that instead.
            // The spot a piece would go on, not where the cursor is:
            // across a path the cursor is a thin line over the ground.
            Vector3 at = roomAt ?? position;
            HousePlacing.Look(type, at, rotation);
            if (HousePlacing.OnHousePath)
            {
                s_plan = null;
                // Nulling the type forces a rebuild of the plan on the first call off the path,
                // even if the ghost has not moved.
                s_type = null;
                Verdict = HousePlacing.Verdict;
                Findings = HousePlacing.Findings;
                Text = SiteText.HouseLine(type, Verdict);
                return;
            }

            // Unity's == on Vector3 and Quaternion is approximate, so tiny jitter of the ghost
            // does not rebuild the plan.
            if (type != s_type || position != s_position || rotation != s_rotation)
            {
                s_type = type;
                s_position = position;
                s_rotation = rotation;
                s_plan = PlanAt(type, position, rotation);
                Index();
            }

            // With no blueprint or a failed placement there is no verdict or text, and the check
            // timer is left where it was.
            if (s_plan is null || s_plan.Count == 0)
            {
                Verdict = null;
                Text = "";
                return;
            }

            // After Clear the timer is zero, so the first survey runs at once; between surveys the
            // old Verdict is reused.
            if (force || Time.time >= s_nextCheck)
            {
                s_nextCheck = Time.time + CheckSeconds;
                // The survey uses the ghost's own position, not the room spot, and MatchesPlan
                // reads the index built for the current plan.
                Findings = SiteSurvey.Look(s_plan, position, rotation, null, ghost, MatchesPlan,
                                           GroundShaper.StonePerCubicMetre, s_things, s_blockers,
                                           false, s_type, null);
                // Ground the local player may not build on is a reason to stop.
                if (!ColonyPermissions.LocalMayBuildAt(SiteScanner.ColonyFor(position), position))
                    Findings.AddRed(RedReason.NotYourColony);
                Verdict = SiteCheck.Judge(Findings, SiteScanner.BuilderLevelFor(position), SiteScanner.ToolsAtHandFor(position));
            }

            if (Verdict is not null)
            {
                // Rebuilt every call, even between surveys, so a changed offset or camera turn
                // shows without waiting for the timer.
                Text = SiteText.Describe(Verdict, offset, lead: true) + GrowLine(type, QuarterTurns(rotation))
                     + TowerLine(type, position);
                // When the site is red and the spot is not a room, say why.
                if (Verdict.Colour == SiteColour.Red && HousePlacing.NotARoom.Length > 0)
                    Text += "\n" + SiteText.NotARoomLine(HousePlacing.NotARoom);
            }
        }

        /// What a tower would add, and how far it would watch. Nothing at all
        /// for anything that is not a tower, and nothing when no tower is known
        /// at that spot.
        static string TowerLine(BuildingType type, Vector3 at)
        {
            // Only the exact id "watchtower" gets a tower line.
            if (type is null || type.Id != "watchtower") return "";
            var pack = VikingColonies.Buildings.ColonyAreas.TowerAt(at);
            if (pack is null) return "";
            string line = "\n" + SiteText.TowerAdds(pack, Config.ColonyConfig.MaxReach.Value);
            // The watch radius follows the creative placing level, not anything read from the
            // tower found at the spot.
            float radius = Core.GuardLevels.Radius(CreativePlacing.Level);
            return line + "\n" + SiteText.TowerWatch(radius);
        }

        /// Whether the room would hold more under other drawings than these on
        /// its own.
        internal static string GrowLine(BuildingType type, int quarterTurns)
        {
            if (!s_grow.TryGetValue(type.Id, out var byTier))
            {
                byTier = new List<Footprint>();
                // Index 0 holds tier 1, up to tier 5 at index 4.
                for (int tier = 1; tier <= 5; tier++)
                {
                    var file = BlueprintLibrary.For(type, tier, out _);
                    // Placed at the origin with no turn so each footprint describes the shape
                    // alone; a tier with no blueprint, a failed placement or an empty plan stores
                    // null.
                    byTier.Add(file is not null
                               && BlueprintPlan.TryPlace(file, type.PrefabName, CoreVectors.V(Vector3.zero),
                                                         Core.Quat.Identity, out var plan, out _) && plan.Count > 0
                        ? SiteSurvey.SiteFootprint(plan, Vector3.zero, Quaternion.identity) : null);
                }
                // Cached per type id until Clear empties the cache.
                s_grow[type.Id] = byTier;
            }
            var growth = GrowRoom.From(byTier, CreativePlacing.Level);
            if (growth is null || !growth.Worth) return "";
            return "\n" + SiteText.GrowsBy(GrowRoom.Seen(growth, quarterTurns));
        }

        /// How far the room has turned from where the camera looks, in quarter turns.
        static int QuarterTurns(Quaternion rotation)
        {
            var cam = Utils.GetMainCamera();
            if (cam == null) return 0;
            var across = Vector3.ProjectOnPlane(cam.transform.forward, Vector3.up);
            var turned = Vector3.ProjectOnPlane(rotation * Vector3.forward, Vector3.up);
            // Example: camera looking along +Z and room facing +X gives 90 degrees, so 1; facing
            // -X gives -1; a 170 degree turn gives 1.89, rounded to 2.
            return Mathf.RoundToInt(Vector3.SignedAngle(across, turned, Vector3.up) / 90f);
        }

        public static void Clear()
        {
            // s_grow is cleared too, so footprints are worked out again the next time a preview
            // starts.
            if (!Active) return;
            Active = false;
            s_plan = null;
            s_type = null;
            Verdict = null;
            Findings = null;
            Text = "";
            s_nextCheck = 0;
            s_grow.Clear();
            HousePlacing.Forget();
        }

        static List<PlannedPiece> PlanAt(BuildingType type, Vector3 position, Quaternion rotation)
        {
            // The tier-less overload, unlike GrowLine, which asks for each tier by number.
            var file = BlueprintLibrary.For(type, out _);
            if (file is null) return null;
            if (!BlueprintPlan.TryPlace(file, type.PrefabName,
                                        CoreVectors.V(position),
                                        CoreVectors.Q(rotation),
                                        out var plan, out _))
                return null;
            return plan;
        }

        static void Index()
        {
            s_byPrefab.Clear();
            if (s_plan is null) return;
            // Invalid planned pieces are left out, so nothing standing can ever match them.
            foreach (var p in s_plan.Where(p => p.IsValid))
            {
                if (!s_byPrefab.TryGetValue(p.Prefab, out var list))
                    s_byPrefab[p.Prefab] = list = new List<Vector3>();
                list.Add(CoreVectors.U(p.Position));
            }
        }

        /// Whether a piece stands where the plan has it: the same prefab in the
        /// same place.
        static bool MatchesPlan(Piece piece)
        {
            if (piece == null) return false;
            if (!s_byPrefab.TryGetValue(Utils.GetPrefabName(piece.gameObject), out var list)) return false;
            // Only prefab and distance count, not rotation: a piece 3 cm off its planned spot
            // matches, one 6 cm off does not.
            return list.Any(p => Vector3.Distance(p, piece.transform.position) <= 0.05f);
        }
    }

    /// A thing that is in the way of a site.
    ///
    /// The root is kept, not only the area, because a felled trunk has its own
    /// area where it lies: if that is all the scan kept, cutting *one* tree
    /// would change the *key* of the site - it is a different collider, so a
    /// different place - and the site would be judged a clean one without
    /// being seen. So a scan holds the root and asks again.
    internal sealed class SiteThing
    {
        public SiteThing(GameObject root, ClearKind kind, int tier, Collider area = null, Piece piece = null)
        {
            Root = root;
            Kind = kind;
            // Negative tiers become zero, the value for things without a rank.
            Tier = Math.Max(0, tier);
            Area = area;
            Piece = piece;
            Key = KeyOf(root, area);
        }

        public static string KeyOf(GameObject root, Collider area)
        {
            // The root's ZDO id, not its instance id: an object unloaded while the
            // preview names it and back in range a moment later is the same place
            // with a new id, and the site should not look as though something
            // changed under it.
            var netView = root.GetComponent<ZNetView>();
            // Without a valid network view the instance id is used instead, which does not survive
            // an unload.
            string id = netView != null && netView.IsValid() ? netView.GetZDO().m_uid.ToString() : root.GetInstanceID().ToString();
            // Keys take the form "id/collider" when an area is known, so two colliders on one root
            // give two keys sharing the same prefix.
            return area != null ? id + "/" + area.GetInstanceID() : id;
        }

        public GameObject Root { get; }
        public ClearKind Kind { get; }
        /// What kind of thing it is when that comes with a rank - a tree's size or
        /// a rock's colour - so moss before glacier shows a number instead of a
        /// made-up ordering. Zero for what has none.
        public int Tier { get; }
        public Collider Area { get; }
        public Piece Piece { get; }
        public string Key { get; }

        /// <summary>
        /// A destroyed root counts as gone through Unity's null check; with no area only the root
        /// is checked.
        /// </summary>
        public bool IsGone
            => Root == null
               || (Area != null && (!Area.enabled || !Area.gameObject.activeInHierarchy));

        /// <summary>
        /// The collider's bounds centre when there is one, since a felled trunk lies away from its
        /// root.
        /// </summary>
        public Vector3 Position => Area != null ? Area.bounds.center : Root.transform.position;
    }
}
