using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using VikingColonies.Buildings;
using VikingColonies.Colony;
using VikingColonies.Core;

namespace VikingColonies.Construction
{
    // What a building would need if it were placed where its ghost stands right now: the
    // plan laid at the ghost's position and rotation, and the site surveyed a few times a
    // second.
    internal static class SitePreview
    {
        public static bool Active { get; private set; }
        public static string Text { get; private set; } = "";
        public static IReadOnlyList<PlannedPiece> Plan => s_plan;
        public static SiteVerdict Verdict { get; private set; }
        public static SiteFindings Findings { get; private set; }

        private const float CheckSeconds = 0.25f;

        private static List<PlannedPiece> s_plan;

        // What the standing Plan and its index were cut from.
        private static BuildingType s_type;
        private static Vector3 s_position;
        private static Quaternion s_rotation;

        private static float s_nextCheck;

        // Everything in the way of this site: what goes, and what holds it where it stands.
        private static readonly List<SiteThing> s_things = new List<SiteThing>();
        private static readonly List<Piece>     s_blockers = new List<Piece>();

        // The pieces of the plan by prefab, each where the plan has it.
        private static readonly Dictionary<string, List<Vector3>> s_byPrefab = new Dictionary<string, List<Vector3>>();

        public static void Update(BuildingType type, GameObject ghost, float offset, bool force = false)
        {
            Active = true;
            Vector3 position = ghost.transform.position;
            Quaternion rotation = ghost.transform.rotation;

            // The plan and its index are rebuilt only when the building type, position or rotation
            // changes; a ghost that stands still keeps its plan, while the survey below still runs
            // on its own timer.
            if (type != s_type || position != s_position || rotation != s_rotation)
            {
                s_type = type; s_position = position; s_rotation = rotation;
                s_plan = PlanAt(type, position, rotation);
                Index();
            }

            // With no blueprint, or a blueprint that cannot be placed here, nothing is judged and
            // the text is emptied, so no stale verdict from an earlier spot is shown.
            if (s_plan == null || s_plan.Count == 0) { Verdict = null; Text = ""; return; }

            // The survey runs at most every CheckSeconds (a quarter second) unless forced; between
            // runs the last Findings and Verdict stand even though the ghost may have moved.
            if (force || Time.time >= s_nextCheck)
            {
                s_nextCheck = Time.time + CheckSeconds;
                Findings = SiteSurvey.Look(s_plan, position, rotation, null, ghost, MatchesPlan, GroundShaper.StonePerCubicMetre, s_things, s_blockers, false, s_type);

                // The colony check is added after the survey, so that a site outside the player's
                // own colony is marked red whatever the survey found.
                if (!ColonyPermissions.LocalMayBuildAt(SiteScanner.ColonyFor(position), position))
                {
                    Findings.AddRed(RedReason.NotYourColony);
                }

                Verdict = SiteCheck.Judge(Findings, SiteScanner.BuilderLevelFor(position), SiteScanner.ToolsAtHandFor(position));
            }

            if (Verdict != null)
            {
                // The text is rebuilt every call from the last verdict, so a changed offset shows
                // at once without waiting for a new survey.
                Text = SiteText.Describe(Verdict, offset);
            }
        }

        public static void Clear()
        {
            if (!Active) return;
            Active = false;
            // Resetting s_nextCheck to zero makes the next Update survey at once; clearing s_type
            // forces the plan to be rebuilt even at the same spot.
            s_plan = null; s_type = null; Verdict = null; Findings = null; Text = ""; s_nextCheck = 0f;
        }

        private static List<PlannedPiece> PlanAt(BuildingType type, Vector3 position, Quaternion rotation)
        {
            BlueprintFile blueprint = BlueprintLibrary.For(type, out string _);
            if (blueprint == null) return null;
            return BlueprintPlan.TryPlace(blueprint, type.PrefabName, CoreVectors.V(position), CoreVectors.Q(rotation), out List<PlannedPiece> pieces, out string _) ? pieces : null;
        }

        private static void Index()
        {
            s_byPrefab.Clear();
            if (s_plan == null) return;
            // Only valid planned pieces are indexed, so an invalid one never lets a standing piece
            // pass as part of the plan.
            foreach (PlannedPiece p in s_plan.Where(p => p.IsValid))
            {
                if (!s_byPrefab.TryGetValue(p.Prefab, out List<Vector3> list)) s_byPrefab[p.Prefab] = list = new List<Vector3>();
                list.Add(CoreVectors.U(p.Position));
            }
        }

        // One of the plan's own pieces, standing where the plan has one of its kind.
        private static bool MatchesPlan(Piece piece)
        {
            if (piece == null || !s_byPrefab.TryGetValue(Utils.GetPrefabName(piece.gameObject), out List<Vector3> where)) return false;
            // A standing piece matches only when it is within 0.05 m of a planned piece of the
            // same prefab; rotation is not compared.
            return where.Any(p => Vector3.Distance(p, piece.transform.position) <= 0.05f);
        }
    }
}
