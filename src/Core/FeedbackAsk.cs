/*
 * Decides when to ask the player for feedback. FeedbackAsk watches hut levels and tests creatures
 * for threat, FeedbackMemory carries the asked flag and play time as hand-editable name=value
 * lines, and FeedbackLinks builds the addresses the panel opens. The ask becomes due once a hut is
 * seen climbing to level 2 or after two hours of play, and ShowNow holds it back while anything
 * else needs the player.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace VikingColonies.Core
{
    // Deciding when to ask the player for feedback.
    public sealed class FeedbackAsk
    {
        // Two hours of play before the game asks.
        public const double PlaySeconds = 7200.0;

        // The level a hut has to climb to for the ask to be due.
        private const int MomentLevel = 2;

        // How close an enemy has to come, and a creature that targets the player, before asking would get in the way.
        public const float EnemyReach = 30f;
        public const float TargetReach = 60f;

        /// <summary>
        /// The last level seen for each hut id, so SawHut can tell a hut that climbed from one
        /// first seen already high.
        /// </summary>
        private readonly Dictionary<string, int> _levels = new Dictionary<string, int>();

        public bool HutReachedLevel2 { get; private set; }

        // Only a hut seen climbing to level 2 counts; one that was already there when first seen does not.
        public void SawHut(string id, int level)
        {
            if (string.IsNullOrEmpty(id))
            {
                return;
            }
            int before;
            // Example: a hut seen at 1 and later at 2 sets the flag; a hut first seen at 3 only
            // records 3. The flag is never cleared.
            if (_levels.TryGetValue(id, out before) && before < MomentLevel && level >= MomentLevel)
            {
                HutReachedLevel2 = true;
            }
            _levels[id] = level;
        }

        public static bool Due(bool hutReachedLevel2, double playedSeconds)
        {
            return hutReachedLevel2 || playedSeconds >= PlaySeconds;
        }

        // Asks only when due, enabled and not yet asked, and not during danger, an open window or a raid.
        public static bool ShowNow(bool due, bool enabled, bool asked, bool enemyNear, bool inWindow, bool raid)
        {
            return due && enabled && !asked && !enemyNear && !inWindow && !raid;
        }

        // Whether a creature counts as a threat: one targeting the player within its reach, or a hostile monster
        // that is no animal within the enemy's reach.
        public static bool Threat(float distance, bool hostile, bool monster, bool animal, bool targetsPlayer)
        {
            // A creature targeting the player counts within 60 whatever its kind; any other
            // creature must be hostile, a monster and not an animal, and within 30.
            if (targetsPlayer)
            {
                return distance <= TargetReach;
            }
            return hostile && monster && !animal && distance <= EnemyReach;
        }

        public static bool OurTestWorld(string world)
        {
            return TestWorlds.IsTestWorld(world);
        }
    }

    // What has been decided about the feedback ask on this computer, shared across every world loaded here.
    public sealed class FeedbackMemory
    {
        /// <summary>
        /// The largest single step, in seconds, that AddPlayed accepts.
        /// </summary>
        public const double MaxStep = 60.0;

        public bool Asked;
        public double PlayedSeconds;

        public void AddPlayed(double seconds)
        {
            // Steps longer than MaxStep are not counted, so time the game was closed never adds up.
            if (seconds > 0 && seconds <= MaxStep)
            {
                PlayedSeconds += seconds;
            }
        }

        // Plain lines, editable by hand.
        public string Write()
        {
            return "# VikingColonies: whether the game has asked for feedback on this computer, and the play time with a colony so far\n" +
                string.Format("asked={0}\nplayed={1}\n",
                    Asked ? 1 : 0,
                    Math.Floor(PlayedSeconds).ToString("0", CultureInfo.InvariantCulture));
        }

        public static FeedbackMemory Read(string text)
        {
            var memory = new FeedbackMemory();
            foreach (var raw in (text ?? "").Split(new[] { '\n' }))
            {
                string line = raw.Trim();
                int equals = line.IndexOf('=');
                // Lines with no '=', or with '=' first, are skipped; unknown names are ignored,
                // and a repeated name overwrites the earlier value.
                if (equals <= 0)
                {
                    continue;
                }
                string name = line.Substring(0, equals).Trim();
                string value = line.Substring(equals + 1).Trim();
                if (name == "asked")
                {
                    // Any value other than exactly 1 reads as not asked.
                    memory.Asked = value == "1";
                    continue;
                }
                double played;
                // Zero, negative, infinite or unparsable play times leave the default of zero.
                if (name == "played" && double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out played)
                    && played > 0 && !double.IsInfinity(played))
                {
                    memory.PlayedSeconds = played;
                }
            }
            return memory;
        }
    }

    // The addresses the feedback panel opens.
    public static class FeedbackLinks
    {
        public const string Discord = "https://discord.gg/example";

        public static string Guide { get { return "https://github.com/WelvoBex/VikingColonies-issues/blob/main/guide/Home.md"; } }

        // A report opens the issue form with the mod's and the game's versions filled in.
        public static string GitHub(string modVersion, string gameVersion)
        {
            // The version text is escaped so its spaces and commas survive in the query string.
            return "https://github.com/WelvoBex/VikingColonies-issues/issues/new?template=feedback.yml&versions="
                + Uri.EscapeDataString("VikingColonies " + modVersion + ", Valheim " + gameVersion);
        }
    }
}
