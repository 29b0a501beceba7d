/*
 * Pure geometry and rules for the spaces players mark out with a pair of posts. The first post's
 * position and yaw define a turned frame. AreaShape measures a second post in that frame,
 * AreaSizes checks both sides, and AreaPairing picks which open first post a new corner joins.
 * AreaUses converts a space's use to and from its saved word. AreaGround decides which use, and
 * which huts, a point of ground belongs to, using the fixed ranking in FirstToLast, with an
 * in-field check that can override everything.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace VikingColonies.Core
{
    // A space a player marked out with posts: its shape, how it pairs with a
    // second post, and which use a point of ground belongs to — plain numbers,
    // no Unity.

    // A space's sides: at least Min, at most the cap, which is clamped to
    // 16..96.
    public static class AreaSizes
    {
        /// <summary>
        /// The smallest side allowed, compared against the absolute side length.
        /// </summary>
        public const float Min = 4f;

        const int LowestCap = 16;
        const int HighestCap = 96;

        public static int Cap(int setting)
        {
            // Clamps a setting into 16..96: a setting of 10 becomes 16, 200 becomes 96, and 50
            // stays 50.
            return Math.Max(LowestCap, Math.Min(HighestCap, setting));
        }

        // Both sides must fit, whichever way they were measured.
        public static bool Fits(float w, float l, int cap)
        {
            return Side(w, cap) && Side(l, cap);
        }

        static bool Side(float side, int cap)
        {
            // Uses the absolute length, because a side measured toward the post's negative axis
            // comes out negative: a side of -12 is checked as 12.
            return Math.Abs(side) >= Min && Math.Abs(side) <= cap;
        }
    }

    // What a first post's position and turn say about a space.
    public static class AreaShape
    {
        // The corner's ground, measured in the first post's own turned frame.
        public static GroundPoint Offset(Vec3 first, Quat turn, Vec3 corner)
        {
            Quat f = turn.Normalized;
            // Rotates the vector from the first post to the corner back into the post's unturned
            // frame and keeps X and Z, dropping height. With no turn, a first post at (0,0,0) and
            // a corner at (10,2,-6) give (10,-6).
            Vec3 local = f.Inverse.Rotate(corner - first);
            return new GroundPoint(local.X, local.Z);
        }

        public static Footprint From(Vec3 first, Quat turn, float w, float l)
        {
            Quat t = turn.Normalized;
            // The centre lies halfway along both signed sides from the first post, so the box
            // spans from the first post to the corner. For example, w=10 and l=-6 put the centre
            // at local (5,0,-3) with halves of 5 and 3.
            return new Footprint(first + t.Rotate(new Vec3(w / 2, 0, l / 2)), t,
                Math.Abs(w) / 2, Math.Abs(l) / 2);
        }
    }

    // One first post's record, for AreaPairing.Choose.
    public sealed class PostInfo
    {
        public string Id = "";
        public Vec3 Position;
        public float Yaw;
        /// <summary>
        /// Compared with the placer's id in Choose to prefer the placer's own posts.
        /// </summary>
        public long Creator;
        public string ColonyId = "";

        // Whether the post already has its second post.
        public bool Paired;
    }

    // Which open first post a new second post pairs with.
    public static class AreaPairing
    {
        // Whether this corner makes an area of allowed size with the first post.
        public static bool Fits(Vec3 corner, PostInfo first, int cap)
        {
            // Checks the same measurement that AreaShape.From later builds the footprint from,
            // using the first post's yaw alone as its turn.
            GroundPoint offset = AreaShape.Offset(first.Position, Quat.Yaw(first.Yaw), corner);
            return AreaSizes.Fits(offset.X, offset.Z, cap);
        }

        // A first post is open when it's unpaired, or its corner is missing
        // where its ground is loaded.
        public static bool Open(bool paired, bool cornerMissingHere, bool cornerGroundLoaded)
        {
            // Reads as "unpaired, or (corner missing and its ground loaded)", since && binds
            // tighter than ||. A paired post whose corner is missing only where the ground isn't
            // loaded stays closed, because that absence proves nothing.
            return !paired || cornerMissingHere && cornerGroundLoaded;
        }

        // Among the unpaired first posts that fit: the placer's own first,
        // then the nearest, then by id.
        public static string Choose(Vec3 corner, long placer, IEnumerable<PostInfo> openFirstPosts, int cap)
        {
            // Any post still marked Paired is left out here, whatever the caller passed. Distance
            // is measured on the flattened positions, so height differences don't change the
            // order. If nothing fits the answer is null, and a null list counts as empty.
            return (openFirstPosts ?? Enumerable.Empty<PostInfo>())
                .Where(p => p != null && !p.Paired && Fits(corner, p, cap))
                .OrderBy(p => p.Creator == placer ? 0 : 1)
                .ThenBy(p => (double)Vec3.Distance(p.Position.Flat, corner.Flat))
                .ThenBy(p => p.Id, StringComparer.Ordinal)
                .FirstOrDefault()?.Id;
        }
    }

    // One space's record.
    public sealed class AreaInfo
    {
        public string Id = "";
        public AreaUse Use;
        public string HutId = "";
        public Footprint Shape;

        // A space that isn't counted yet.
        public bool Waiting;

        // The space's first post.
        public Vec3 FirstPost;
    }

    // The words a space's use is saved as.
    public static class AreaUses
    {
        /// <summary>
        /// The use's enum name in lower case, so Garden is saved as "garden"; None is saved as an
        /// empty string.
        /// </summary>
        public static string Saved(AreaUse use) => use == AreaUse.None ? "" : use.ToString().ToLowerInvariant();

        // "kept" is always kept; without a hut a space has no use; with one,
        // garden and wood are read, and any other word reads as kept.
        public static AreaUse Parse(string saved, bool hasHut)
        {
            if (Is(saved, "kept")) return AreaUse.Kept;
            if (!hasHut) return AreaUse.None;
            if (Is(saved, "garden")) return AreaUse.Garden;
            if (Is(saved, "wood")) return AreaUse.Wood;
            return AreaUse.Kept;
        }

        static bool Is(string saved, string word)
        {
            // Matching ignores case, so "Garden" and "GARDEN" read the same; a null saved word
            // matches none of the words.
            return string.Equals(saved, word, StringComparison.OrdinalIgnoreCase);
        }
    }

    // Which space's use a point of ground belongs to.
    public static class AreaGround
    {
        // The use of the highest-ranked space holding p; a field when p lies
        // in any space and inField says so. `hutIds`, when given, is cleared
        // and filled with the distinct huts of the winning rank's spaces at p.
        public static AreaUse Whose(Vec3 p, IEnumerable<AreaInfo> areas, Func<bool> inField, ICollection<string> hutIds)
        {
            // Clearing at the start means an early return for a field, or no match at all, leaves
            // the collection empty.
            if (hutIds != null) hutIds.Clear();

            AreaUse use = AreaUse.None;
            int best = int.MaxValue;
            bool field = false;
            foreach (var info in areas ?? Enumerable.Empty<AreaInfo>())
            {
                Footprint area = info?.Shape;
                if (area == null) continue;

                int rank = Rank(info.Use);
                // A lower rank wins. Uses missing from FirstToLast get -1 and are skipped, and a
                // space ranked worse than the current best is skipped before its containment is
                // even tested.
                if (rank < 0 || rank > best || !area.Contains(p)) continue;

                // The in-field check runs at most once, at the first containing space of a listed
                // use, and answers Field for p whatever the spaces' own ranks.
                if (!field)
                {
                    field = true;
                    if (inField != null && inField()) return AreaUse.Field;
                }

                // A strictly better rank replaces the answer. For example, p in hut A's wood space
                // and then hut B's garden space first gives Wood with huts {A}, then Garden with
                // huts {B}.
                if (rank < best)
                {
                    best = rank;
                    use = info.Use;
                    if (hutIds != null) hutIds.Clear();   // the worse ranks don't own this tile
                }

                // A space of the same rank adds its hut. Empty hut ids and repeats are left out,
                // so two garden spaces of hut A at p add A once.
                if (hutIds != null && !string.IsNullOrEmpty(info.HutId) && !hutIds.Contains(info.HutId))
                    hutIds.Add(info.HutId);
            }

            return use;
        }

        // Whether p belongs to the use and lies in one of hutId's own counted
        // spaces with that use.
        public static bool IsMine(Vec3 p, string hutId, AreaUse use, IEnumerable<AreaInfo> areas, Func<bool> inField)
        {
            if (string.IsNullOrEmpty(hutId)) return false;
            // The spaces are copied into a list because they are gone through twice, once by Whose
            // and once by the Any below.
            List<AreaInfo> list = (areas ?? Enumerable.Empty<AreaInfo>()).ToList();
            // Waiting spaces still help decide the winning use here; only the ownership test below
            // skips them.
            if (Whose(p, list, inField, null) != use) return false;
            return list.Any(a => a != null &&
                a.HutId == hutId && a.Use == use && !a.Waiting && a.Shape != null && a.Shape.Contains(p));
        }

        // The uses in the order they win over each other.
        public static readonly IReadOnlyList<AreaUse> FirstToLast =
            new[] { AreaUse.Field, AreaUse.Kept, AreaUse.Garden, AreaUse.Wood };

        static int Rank(AreaUse use)
        {
            // A use's rank is its index in FirstToLast, so Field is 0 and Wood is 3.
            for (int i = 0; i < FirstToLast.Count; i++) if (FirstToLast[i] == use) return i;
            return -1;
        }

        // The garden and kept spaces' shapes.
        public static List<Footprint> KeptClearOfFalls(IEnumerable<AreaInfo> areas) =>
            (areas ?? Enumerable.Empty<AreaInfo>())
                .Where(a => a?.Shape != null && (a.Use == AreaUse.Garden || a.Use == AreaUse.Kept))
                .Select(a => a.Shape)
                .ToList();
    }
}
