using System;

namespace VikingColonies.Core
{
    /// <summary>
    /// Where a follow camera sits, and which settler a command word picks.
    /// </summary>
    public static class CamFollow
    {
        /// <summary>
        /// Where the camera goes, in world space around the pivot. The angle is against the pivot's
        /// facing, not the compass. X is east metres, Z north metres, Y up.
        /// </summary>
        public static Vec3 Offset(float facingYaw, float distance, float height, float angle)
        {
            // Yaw 90 with angle 0 gives sin 1, cos 0, so the camera sits distance metres east of
            // the pivot.
            double a = (facingYaw + angle) * Math.PI / 180.0;
            return new Vec3((float)(Math.Sin(a) * distance), height, (float)(Math.Cos(a) * distance));
        }

        /// <summary>
        /// True for 'talking': the camera follows whoever spoke last.
        /// </summary>
        public static bool FollowsLastSpeaker(string word) => string.Equals(word, "talking", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// True when the last command word asked for the tags over the heads.
        /// </summary>
        public static bool KeepsHud(string[] args)
        {
            if (args == null || args.Length == 0) return false;
            // Only the last word counts; a null entry reads as empty and asks for no tags.
            string last = args[args.Length - 1] ?? "";
            return string.Equals(last, "hud", StringComparison.OrdinalIgnoreCase)
                || string.Equals(last, "tags", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Whether a word picks a settler by name or job: 'any' picks everyone, 'jobless' those
        /// without a job, 'talking' nobody here.
        /// </summary>
        public static bool Matches(string word, string name, string job)
        {
            if (string.IsNullOrEmpty(word)) return false;
            if (string.Equals(word, "any", StringComparison.OrdinalIgnoreCase)) return true;
            // 'talking' is tested before names, so a settler named Talking is never picked by that
            // word.
            if (FollowsLastSpeaker(word)) return false;
            if (string.Equals(word, "jobless", StringComparison.OrdinalIgnoreCase)) return string.IsNullOrEmpty(job);
            return string.Equals(word, name, StringComparison.OrdinalIgnoreCase)
                || string.Equals(word, job, StringComparison.OrdinalIgnoreCase);
        }
    }
}
