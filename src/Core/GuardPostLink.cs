/*
 * Matches guard posts to towers whose radius covers them. Reaching lists covering towers nearest
 * first, breaking ties by ordinal id. Choose and Next pick from that order a tower that hasPost
 * reports as free, and Keeps settles a tower claimed twice in favour of the lowest id. The rest
 * give a sideways direction, a label token, and a patrol-range test.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace VikingColonies.Core
{
    public sealed class PostTower
    {
        public string Id = "";

        public GroundPoint At;

        public float Radius;
    }

    public static class GuardPostLink
    {
        public const float InFront = 1.5f;

        public static List<PostTower> Reaching(IEnumerable<PostTower> towers, GroundPoint post)
        {
            return towers.Where(t => t != null && ColonyRules.Distance(t.At, post) <= t.Radius)
                         .OrderBy(t => ColonyRules.Distance(t.At, post))
                         .ThenBy(t => t.Id, StringComparer.Ordinal)
                         .ToList();
        }

        public static string Choose(IEnumerable<PostTower> towers, GroundPoint post, Func<string, bool> hasPost)
        {
            foreach (PostTower tower in Reaching(towers, post))
                if (!hasPost(tower.Id)) return tower.Id ?? "";
            return "";
        }

        public static string Next(IEnumerable<PostTower> towers, GroundPoint post, string current,
                                  Func<string, bool> hasPost)
        {
            List<PostTower> reaching = Reaching(towers, post);
            // The search starts just after the current tower and wraps around, or starts at the
            // first tower when current is not in range. It skips current and towers that have a
            // post. With order A, B, C and current B it checks C, then A. An empty list gives "".
            int cut = reaching.FindIndex(t => t.Id == current);
            for (int step = 1; step <= reaching.Count; step++)
            {
                PostTower next = reaching[((cut < 0 ? -1 : cut) + step) % reaching.Count];
                if (next.Id != current && !hasPost(next.Id)) return next.Id;
            }
            return "";
        }

        /// <summary>
        /// The lowest ordinal id wins. With no claimants the first is null, which only a null me
        /// matches.
        /// </summary>
        public static bool Keeps(IEnumerable<string> claimants, string me)
        {
            return claimants.OrderBy(id => id, StringComparer.Ordinal).FirstOrDefault() == me;
        }

        /// <summary>
        /// Gives the unit vector at right angles to the tower-to-post direction, (dx, dz) becoming
        /// (dz, -dx). A post due +Z of the tower gives (1, 0). When post and tower nearly coincide,
        /// (1, 0) is used instead of dividing by almost zero.
        /// </summary>
        public static void Side(float towerX, float towerZ, float postX, float postZ, out float x, out float z)
        {
            float awayX = postX - towerX;
            float awayZ = postZ - towerZ;
            float reach = (float)Math.Sqrt(awayX * awayX + awayZ * awayZ);
            if (reach < 0.01f)
            {
                x = 1f;
                z = 0f;
                return;
            }
            x = awayZ / reach;
            z = -awayX / reach;
        }

        public static PostKind Kind(bool marker, bool chosen)
        {
            // A marker overrides a chosen flag.
            if (marker) return PostKind.Marker;
            return chosen ? PostKind.Chosen : PostKind.ByTower;
        }

        public static string LineToken(PostKind kind)
        {
            switch (kind)
            {
                case PostKind.Chosen: return "$vc_post_line_chosen";
                case PostKind.Marker: return "$vc_post_line_marker";
                default: return "$vc_post_line_tower";
            }
        }

        public static bool ShowsByTower(PostKind kind) => kind != PostKind.Marker;

        public static bool Beyond(float fromTower, float patrol) => fromTower > patrol;
    }
}
