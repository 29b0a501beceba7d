using System;
using System.Collections.Generic;
using System.Globalization;

namespace VikingColonies.Core
{
    // When to ask the player for feedback. A person can want a say at all and still not
    // want to be asked while a colony may be in danger, in a raid, or with a window open.
    public sealed class FeedbackAsk
    {
        // About two hours of play. Long enough to have had a colony, short
        // enough that a play-through that never reaches a level-2 hut still gets asked.
        public const double PlaySeconds = 7200.0;

        // A hut reaching level 2 is the natural time to ask.
        private const int MomentLevel = 2;

        /// <summary>
        /// The two reaches in metres: a hostile monster counts within the first, anything targeting
        /// the player within the second.
        /// </summary>
        public const float EnemyReach = 30f;
        public const float TargetReach = 60f;

        /// <summary>
        /// Last level seen for each hut id, so a rise can be told apart from a first sighting.
        /// </summary>
        private readonly Dictionary<string, int> _levels = new Dictionary<string, int>();

        public bool HutReachedLevel2 { get; private set; }

        // A hut counts only when it is seen rising to level 2, not when it is first
        // seen already there.
        public void SawHut(string id, int level)
        {
            if (string.IsNullOrEmpty(id)) return;
            int known;
            // A hut first seen at level 2 or above only records its level here; the flag is set
            // only on a later call that sees the rise.
            if (_levels.TryGetValue(id, out known) && known < MomentLevel && level >= MomentLevel)
                HutReachedLevel2 = true;
            _levels[id] = level;
        }

        public static bool Due(bool hutReachedLevel2, double playedSeconds)
        {
            return hutReachedLevel2 || playedSeconds >= PlaySeconds;
        }

        // Only while not asked yet and nothing else is going on.
        public static bool ShowNow(bool due, bool enabled, bool asked, bool enemyNear,
            bool inWindow, bool raid)
        {
            return due && enabled && !asked && !enemyNear && !inWindow && !raid;
        }

        // A hostile monster near the player counts as a threat; anything targeting the
        // player counts from farther off.
        public static bool Threat(float distance, bool hostile, bool monster, bool animal,
            bool targetsPlayer)
        {
            // Something not after the player must be a hostile monster and not an animal;
            // something after the player counts at any kind, up to the wider reach.
            if (!targetsPlayer) return hostile && monster && !animal && distance <= EnemyReach;
            return distance <= TargetReach;
        }

        public static bool OurTestWorld(string world) { return TestWorlds.IsTestWorld(world); }
    }

    // Whether the game has ever asked on this computer, and how long the player has played.
    public sealed class FeedbackMemory
    {
        // A stretch of game time longer than this is taken to be the game having been
        // closed or frozen between two readings, and is not counted as play.
        public const double MaxStep = 60.0;

        public bool Asked;
        public double PlayedSeconds;

        public void AddPlayed(double seconds)
        {
            // Zero, negative and over-long steps are all dropped, so a one-off long gap adds
            // nothing rather than being capped at MaxStep.
            if (seconds > 0 && seconds <= MaxStep) PlayedSeconds += seconds;
        }

        public string Write()
        {
            return "# VikingColonies: whether the game has asked for feedback on this computer,"
                 + " and the play time with a colony so far\n"
                 + string.Format(CultureInfo.InvariantCulture, "asked={0}\nplayed={1}\n",
                       Asked ? 1 : 0, Math.Floor(PlayedSeconds).ToString("0", CultureInfo.InvariantCulture));
        }

        public static FeedbackMemory Read(string text)
        {
            var f = new FeedbackMemory();
            foreach (var raw in (text ?? "").Split('\n'))
            {
                var line = raw.Trim();
                var eq = line.IndexOf('=');
                // A line with no '=' or with nothing before it, such as the heading comment, is
                // skipped.
                if (eq <= 0) continue;
                var key = line.Substring(0, eq).Trim();
                var value = line.Substring(eq + 1).Trim();
                // Any value but "1" reads as not asked.
                if (key == "asked") f.Asked = value == "1";
                else if (key == "played")
                {
                    double p;
                    if (double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out p)
                        && p > 0 && !double.IsInfinity(p)) f.PlayedSeconds = p;
                }
            }
            return f;
        }
    }

    // Where the two answers lead.
    public static class FeedbackLinks
    {
        public const string Discord = "https://discord.gg/example";

        public static string GitHub(string modVersion, string gameVersion)
        {
            return "https://github.com/WelvoBex/VikingColonies-issues/issues/new?template=feedback.yml"
                 + "&versions=" + Uri.EscapeDataString("VikingColonies " + modVersion + ", Valheim " + gameVersion);
        }
    }
}
