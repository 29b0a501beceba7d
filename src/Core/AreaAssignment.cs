/*
 * Rules that decide which spaces a hut's settlers take on and whether a space, its two posts and
 * its hut still belong together. AreaAssignment maps a job to the use it gives a space and checks
 * room and distance. AreaKeeping turns observations the caller has already made into a decision:
 * whether things are present, whether their ground is loaded, and whether a grace time has passed.
 * Nothing counts as lost until its ground is loaded and the missing or unlisted time has run out.
 */
using System;
using System.Linq;

namespace VikingColonies.Core
{
    // Which spaces a hut's settlers take on.
    public static class AreaAssignment
    {
        // How many spaces a hut of this level can hold.
        public static int Capacity(int hutLevel)
        {
            // Uses the same per-level count as fields, so a hut holds as many spaces as
            // FieldAssignment allows for its level.
            return FieldAssignment.Capacity(hutLevel);
        }

        // Whether a job settles into a space at all.
        public static bool Accepts(string jobId) =>
            UseFor(jobId) != AreaUse.None;

        // Which use a job settles a space into, by the job's ID.
        public static AreaUse UseFor(string jobId)
        {
            // Only these two exact job ids, compared with case, take a space; every other id gets
            // None.
            if (jobId == "forager") return AreaUse.Garden;
            if (jobId == "lumberjack") return AreaUse.Wood;
            return AreaUse.None;
        }

        // Whether a finished hut still has room for another space.
        public static bool HasRoom(int level, int given, bool finished) =>
            finished && given < Capacity(level);

        // Whether the hut is near enough to the space's edge.
        public static bool NearEnough(Footprint area, Vec3 hut, float workRadius, float maxDistance)
        {
            // Puts the hut in the space's own turned frame and measures its flat distance to the
            // nearest edge, which is 0 inside the box. With halves of 5 and 3 and the hut at local
            // (8,?,7), dx=3 and dz=4 give 5, which passes if workRadius plus maxDistance is at
            // least 5.
            Quat turn = area.Rotation.Inverse;
            Vec3 local = turn.Rotate(hut - area.Centre);
            double dx = Math.Max(0, Math.Abs(local.X) - area.HalfX);
            double dz = Math.Max(0, Math.Abs(local.Z) - area.HalfZ);
            return Math.Sqrt(dx * dx + dz * dz) <= workRadius + maxDistance;
        }
    }

    // Whether a space's posts and its hut still hold on to each other.
    public static class AreaKeeping
    {
        // What a space's identifying post does about the hut it names.
        public static AreaStep ForPost(
            bool hutSet, bool hutThere, bool hutListsIt, bool notListedLongEnough,
            bool hutGroundLoaded, bool missingLongEnough)
        {
            // A post that names no hut has nothing to check.
            if (!hutSet) return AreaStep.Keep;
            // A present hut that doesn't list the space drops it only once the unlisted time has
            // run out; until then the post waits.
            if (hutThere) return hutListsIt
                ? AreaStep.Keep
                : notListedLongEnough ? AreaStep.Dropped : AreaStep.Wait;
            // An absent hut counts as gone only when its ground is loaded and it has been missing
            // long enough; otherwise the post waits.
            return !(hutGroundLoaded && missingLongEnough)
                ? AreaStep.Wait
                : AreaStep.HutGone;
        }

        // A post names no hut, or this one.
        public static bool HutTakes(string postNamesHut, string hutId)
        {
            // An empty or null name leaves the post free for any hut to take.
            return string.IsNullOrEmpty(postNamesHut) || postNamesHut == hutId;
        }

        // How far out posts can be that still matter to a hut.
        public static float UnseenPostRing(float workRadius, float maxDistance, float maxSide)
        {
            // Adds the diagonal of a square of side maxSide, the farthest a post can sit from a
            // space edge that is within reach. With workRadius 20, maxDistance 10 and maxSide 96,
            // the ring is about 30 + 135.8 = 165.8.
            return workRadius + maxDistance + maxSide * (float)Math.Sqrt(2);
        }

        // Whether a hut keeps a space: its post still names the hut or hasn't
        // failed to for long enough, or the post isn't proven missing.
        public static bool HutKeeps(
            bool postThere, string postNamesHut, string hutId,
            bool postGroundLoaded, bool missingLongEnough, bool notNamedLongEnough)
        {
            // A present post keeps the space while it names this hut or its grace time hasn't run
            // out. A missing post keeps the space unless its ground is loaded and it has been
            // missing long enough.
            return postThere
                ? postNamesHut == hutId || !notNamedLongEnough
                : !(postGroundLoaded && missingLongEnough);
        }

        // What one of a space's two posts does about the other.
        public static CornerStep ForCorners(
            bool isFirst, bool otherSet, bool otherThere, bool otherListsMe,
            bool otherGroundLoaded, bool missingLongEnough, bool toldGone)
        {
            // Being told the other post is gone settles it at once. A missing other post counts
            // only when its ground is loaded and it has been missing long enough.
            if (!otherSet) return CornerStep.Keep;
            var losing = isFirst ? CornerStep.CornerLost : CornerStep.NotListed;
            if (toldGone) return losing;
            if (!otherThere) return otherGroundLoaded && missingLongEnough
                ? losing
                : CornerStep.Keep;
            if (otherListsMe) return CornerStep.Keep;
            // The first post loses its corner as soon as a present corner doesn't list it. The
            // second post is unlisted only after missingLongEnough, the same flag used for a
            // missing post.
            if (isFirst) return CornerStep.CornerLost;
            return missingLongEnough ? CornerStep.NotListed : CornerStep.Keep;
        }
    }
}
