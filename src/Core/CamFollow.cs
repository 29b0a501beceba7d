/*
 * Works out the follow camera's position and the choices a follow command makes. Offset places the
 * camera on a circle around the settler, measured from the settler's facing. ScreenWord reads the
 * command's last word to decide how much of the screen stays visible. Matches and
 * FollowsLastSpeaker decide which settler a command word selects.
 */
namespace VikingColonies.Core
{
    /// <summary>
    /// Where the follow camera sits relative to a settler, what of the screen a follow command keeps, and which
    /// settler a follow command picks.
    /// </summary>
    public static class CamFollow
    {
        public static Vec3 Offset(float facingYaw, float distance, float height, float angle)
        {
            // Angles are in degrees and are added before conversion, with sine on x and cosine on
            // z. For example, yaw 0 and angle 0 at distance 5 and height 2 give (0, 2, 5), and yaw
            // 90 gives about (5, 2, 0).
            double radians = (facingYaw + angle) * System.Math.PI / 180d;
            return new Vec3((float)(System.Math.Sin(radians) * distance), height, (float)(System.Math.Cos(radians) * distance));
        }

        /// <summary>Whether the command keeps the whole HUD on screen while following.</summary>
        public static bool KeepsHud(string[] args)
        {
            return ScreenWord(args) == CamScreen.Whole;
        }

        /// <summary>
        /// What of the screen the command leaves on it, by what its last word asks. Anything else hides it.
        /// </summary>
        public static CamScreen ScreenWord(string[] args)
        {
            if (args == null || args.Length == 0) return CamScreen.Hidden;
            // Only the last argument counts, so "cam Ari hud" keeps the whole HUD. A null last
            // word reads as empty and hides the screen.
            string last = args[args.Length - 1] ?? "";
            if (string.Equals(last, "names", System.StringComparison.OrdinalIgnoreCase)) return CamScreen.Names;
            if (string.Equals(last, "hud", System.StringComparison.OrdinalIgnoreCase)) return CamScreen.Whole;
            // "hud" and "tags" give the same result.
            if (string.Equals(last, "tags", System.StringComparison.OrdinalIgnoreCase)) return CamScreen.Whole;
            return CamScreen.Hidden;
        }

        public static bool FollowsLastSpeaker(string word)
        {
            return string.Equals(word, "talking", System.StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Whether a settler answers to the command: any settler, the name they live by, the job they do, or - for
        /// the jobless word - that they have no job.
        /// </summary>
        public static bool Matches(string word, string name, string job)
        {
            if (string.IsNullOrEmpty(word)) return false;
            if (string.Equals(word, "any", System.StringComparison.OrdinalIgnoreCase)) return true;
            // "talking" never matches a settler by name or job. It is handled apart by
            // FollowsLastSpeaker.
            if (FollowsLastSpeaker(word)) return false;
            // "jobless" matches only a settler whose job is null or empty, and is never compared
            // as a name.
            if (string.Equals(word, "jobless", System.StringComparison.OrdinalIgnoreCase)) return string.IsNullOrEmpty(job);
            return string.Equals(word, name, System.StringComparison.OrdinalIgnoreCase)
                || string.Equals(word, job, System.StringComparison.OrdinalIgnoreCase);
        }
    }
}
