/*
 * Chooses what a settler says. FromSaga reads recent village log entries into a TalkContext. Topic
 * walks the topics in a fixed priority with one random roll for each topic that applies. Line
 * turns the chosen topic into a numbered localisation token with a name or token argument. Seed
 * gives each settler a steady number for each hour.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace VikingColonies.Core
{
    public struct TalkLine
    {
        /// <summary>
        /// Null inputs become empty strings, so Token, Arg and Arg2 are never null.
        /// </summary>
        public TalkLine(string token, string arg, string arg2 = "")
        {
            Token = token ?? "";
            Arg = arg ?? "";
            Arg2 = arg2 ?? "";
        }

        public string Token { get; }

        public string Arg { get; }
        public string Arg2 { get; }
    }

    public static class SmallTalk
    {
        /// <summary>
        /// Each value is how many numbered lines a key has, so "mourn" 6 means $vc_talk_mourn_1
        /// through _6. A key that Key builds but that is missing here has no lines.
        /// </summary>
        private static readonly Dictionary<string, int> s_counts = new Dictionary<string, int>
        {
            { "mourn", 6 }, { "hungry", 6 }, { "weather", 6 }, { "newhere", 6 },
            { "newcomer", 6 }, { "built", 6 },
            { "wait_no_trees", 4 }, { "wait_crops_growing", 4 },
            { "wait_nothing_to_pick", 4 }, { "wait_no_work", 4 },
            { "jobless", 6 }, { "general", 18 },
            { "evening", 6 }, { "cheerful", 6 }, { "grumpy", 6 },
            { "trade_lumberjack", 4 }, { "trade_builder", 4 }, { "trade_farmer", 4 },
            { "trade_forager", 4 }, { "trade_guard", 4 },
            { "trade_courier", 2 }, { "trade_cook", 2 },
            { "repelled", 4 }, { "boss", 4 }, { "yule", 5 },
            { "pastime_archery", 5 }, { "pastime_weaponpractice", 5 }, { "pastime_boardgame", 5 },
            { "pastime_toast", 5 }, { "pastime_poledance", 4 }, { "pastime_story", 5 },
            { "pastime_listening", 4 }, { "pastime_admire", 4 }, { "pastime_map", 4 },
            { "pastime_stretch", 4 }, { "pastime_spar", 5 }, { "pastime_nap", 4 },
            { "pastime_firedance", 4 }, { "pastime_pettame", 4 },
        };

        public const int MournDays = 2;

        public const double TradeChance = 0.3333333333333333;

        // Lines that speak of a dry sky.
        private static readonly HashSet<string> s_drySky = new HashSet<string>
        {
            "$vc_talk_evening_6",
            "$vc_talk_cheerful_5",
        };

        public static IEnumerable<string> DrySkyTokens { get { return s_drySky; } }

        // Every token the counts cover.
        public static IEnumerable<string> AllTokens()
        {
            foreach (KeyValuePair<string, int> topic in s_counts)
            {
                for (int n = 1; n <= topic.Value; n++)
                {
                    yield return "$vc_talk_" + topic.Key + "_" + n.ToString(CultureInfo.InvariantCulture);
                }
            }
        }

        // The topic the next word falls on.
        public static TalkTopic Topic(TalkContext context, Func<double> roll)
        {
            // List order is priority: each topic that applies takes one roll and wins if the roll
            // passes. Example: only Hungry and Evening apply and the rolls are 0.7 then 0.2, so
            // Hungry fails and Evening is chosen. If every roll fails, the topic is General.
            TalkTopic[] order = {
                TalkTopic.Mourn, TalkTopic.Hungry, TalkTopic.Pastime, TalkTopic.Weather,
                TalkTopic.NewHere, TalkTopic.Newcomer, TalkTopic.Built, TalkTopic.Repelled, TalkTopic.Yule, TalkTopic.Evening,
                TalkTopic.Wait, TalkTopic.Jobless, TalkTopic.Trade, TalkTopic.Cheerful, TalkTopic.Grumpy, TalkTopic.Boss
            };
            foreach (TalkTopic topic in order)
            {
                if (!Applies(topic, context)) continue;
                if (roll() < (topic == TalkTopic.Trade ? TradeChance : 0.5)) return topic;
            }
            return TalkTopic.General;
        }

        private static bool Applies(TalkTopic topic, TalkContext c)
        {
            switch (topic)
            {
                case TalkTopic.Mourn: return !string.IsNullOrEmpty(c.DeadName);
                case TalkTopic.Hungry: return c.Hungry;
                case TalkTopic.Weather: return c.Wet;
                case TalkTopic.NewHere: return c.IsNewToday;
                case TalkTopic.Newcomer: return !string.IsNullOrEmpty(c.NewcomerName);
                case TalkTopic.Built: return !string.IsNullOrEmpty(c.BuiltToken);
                // Wait applies only when the status maps to a key with lines, for example
                // "$vc_status_no_work" to "wait_no_work".
                case TalkTopic.Wait: return Count(TalkTopic.Wait, c.WaitStatus) > 0;
                case TalkTopic.Jobless: return c.Jobless;
                case TalkTopic.Evening: return c.Evening;
                case TalkTopic.Yule: return c.Yule;
                // A null mood is enough for cheerful lines; a known mood below Content stops them.
                case TalkTopic.Cheerful: return c.Trait == Trait.Cheerful && (c.Mood == null || c.Mood >= MoodLevel.Content);
                case TalkTopic.Grumpy: return c.Trait == Trait.Grumpy;
                // The job is added to "trade_" as it is, so it must match a key such as
                // "trade_lumberjack" exactly.
                case TalkTopic.Trade: return !string.IsNullOrEmpty(c.Job) && Count(TalkTopic.Trade, "", c.Job) > 0;
                case TalkTopic.Repelled: return c.RepelledLately;
                case TalkTopic.Boss: return !string.IsNullOrEmpty(c.BossToken);
                case TalkTopic.Pastime: return Count(TalkTopic.Pastime, c) > 0;
                default: return true;
            }
        }

        public static int Count(TalkTopic topic, string waitStatus, string job = "")
        {
            return s_counts.TryGetValue(Key(topic, waitStatus, job), out int n) ? n : 0;
        }

        // Pastime bundle lines are keyed by context.Pastime, so a settler gossips about the game
        // his group is playing.
        public static int Count(TalkTopic topic, TalkContext context)
        {
            // This overload passes the pastime word from PastimeKey. The string overload has no
            // pastime, so for Pastime it always builds "pastime_", which has no lines.
            return s_counts.TryGetValue(Key(topic, context.WaitStatus, context.Job, PastimeKey(context)), out int n) ? n : 0;
        }

        private static string PastimeKey(TalkContext c)
        {
            if (c.Pastime == Pastime.None)
            {
                return "";
            }
            // Listening takes the place of the pastime and gives "pastime_listening". Otherwise
            // the enum name is lowercased, so Story gives "pastime_story".
            return c.Listening ? "listening" : c.Pastime.ToString().ToLowerInvariant();
        }

        public static Pastime PastimeOf(string doingToken, out bool listening)
        {
            // The listening token maps to Story with listening set. Any other token is compared
            // with ActivityWords.Token for each pastime in PastimeRules.All, and gives None if it
            // is empty or matches none.
            listening = doingToken == "$vc_doing_listening";
            if (listening)
            {
                return Pastime.Story;
            }
            if (string.IsNullOrEmpty(doingToken))
            {
                return Pastime.None;
            }
            foreach (Pastime p in PastimeRules.All)
            {
                if (ActivityWords.Token(p) == doingToken)
                {
                    return p;
                }
            }
            return Pastime.None;
        }

        public static TalkLine Line(TalkTopic topic, string waitStatus, int seed, TalkContext context = default(TalkContext))
        {
            // A key with no lines, such as Trade with an unlisted job, falls back to the "general"
            // lines.
            string key = Key(topic, waitStatus, context.Job, PastimeKey(context));
            int count = s_counts.TryGetValue(key, out int c) ? c : 0;
            if (count == 0)
            {
                key = "general";
                count = s_counts[key];
            }

            // The double modulo also brings a negative seed into range: with a count of 6, seed -1
            // gives 6 and seed 7 gives 2.
            int n = ((seed % count) + count) % count + 1;

            // In the wet, skip the lines that speak of a dry sky.
            for (int shifts = 0; context.Wet && shifts < count && s_drySky.Contains(Token(key, n)); shifts++)
            {
                n = (n % count) + 1;
            }

            // Only these five topics carry an argument. A null field from a default context
            // becomes empty in TalkLine.
            string arg = topic == TalkTopic.Mourn ? context.DeadName
                : topic == TalkTopic.Newcomer ? context.NewcomerName
                : topic == TalkTopic.Built ? context.BuiltToken
                : topic == TalkTopic.Pastime ? context.PastimeWith
                : topic == TalkTopic.Boss ? context.BossToken
                : "";
            return new TalkLine(Token(key, n), arg);
        }

        private static string Token(string key, int n)
        {
            return "$vc_talk_" + key + "_" + n.ToString(CultureInfo.InvariantCulture);
        }

        public static int Seed(string settlerId, int hour)
        {
            // Each character is xor'd into the hash and then multiplied by a fixed constant, and
            // the hour is added the same way. The shift folds high bits into low ones and the mask
            // clears the sign bit, so the seed is never negative, and the same id and hour always
            // give the same seed. A null id hashes like an empty one.
            uint hash = 0x811C9DC5u;
            string id = settlerId ?? "";
            for (int i = 0; i < id.Length; i++)
            {
                char ch = id[i];
                hash = (hash ^ ch) * 0x01000193u;
            }
            hash = (hash ^ (uint)hour) * 0x01000193u;
            hash ^= hash >> 15;
            return (int)(hash & 0x7FFFFFFF);
        }

        // Day: the log's own clock. Seed: per settler, per hour.
        public static TalkContext FromSaga(SagaLog saga, int today, string myName, int seed = 0)
        {
            // none is the context that gets returned, filled in as the entries are read. Its
            // string fields start empty, so even a null log gives no null names.
            var none = new TalkContext { DeadName = "", NewcomerName = "", BuiltToken = "", WaitStatus = "", Job = "", BossToken = "" };
            if (saga == null)
                return none;

            // 'fallenback' brings someone back to life in the log, so they drop out of the list.
            var back = new HashSet<string>();
            var dead = new List<string>();
            var newcomers = new List<string>();
            // A fallenback entry only blocks died entries read after it, so the result depends on
            // the order of the page: a death read before its fallenback still counts.
            foreach (SagaEntry e in saga.Page(0, 60))
            {
                // Repelled attacks and fallen bosses are talked of for MournDays days.
                if (e.Kind == "repelled" && today - e.Day >= 0 && today - e.Day <= MournDays)
                    none.RepelledLately = true;
                if (e.Kind == "bossfell" && e.Args.Count > 0 && none.BossToken.Length == 0 && today - e.Day >= 0 && today - e.Day <= MournDays)
                    none.BossToken = e.Args[0] ?? "";

                string name = e.Args.Count > 0 ? e.Args[0] ?? "" : "";
                if (name.Length == 0)
                    continue;

                if (e.Kind == "fallenback")
                {
                    back.Add(name);
                }
                else if (e.Kind == "died" && !back.Contains(name) && !dead.Contains(name) && today - e.Day >= 0 && today - e.Day <= MournDays)
                {
                    dead.Add(name);
                }
                else if ((e.Kind == "arrived" || e.Kind == "came") && e.Day == today)
                {
                    if (name == myName) none.IsNewToday = true;
                    else if (!newcomers.Contains(name)) newcomers.Add(name);
                }
                else if (e.Kind == "built" && e.Day == today && none.BuiltToken.Length == 0)
                {
                    none.BuiltToken = name;
                }
            }

            none.DeadName = Pick(dead, seed);
            // A settler who arrived today is new himself and is given no newcomer name.
            none.NewcomerName = none.IsNewToday ? "" : Pick(newcomers, seed);
            return none;
        }

        // Each settler picks one name by his seed.
        private static string Pick(List<string> names, int seed)
        {
            // Uses the same double modulo as Line, so a negative seed still gives a valid index;
            // seed 5 with three names picks index 2.
            return names.Count == 0 ? "" : names[((seed % names.Count) + names.Count) % names.Count];
        }

        private static string Key(TalkTopic topic, string waitStatus, string job = "", string pastime = "")
        {
            // Topics with their own key ignore waitStatus, job and pastime. Trade and Pastime add
            // their suffix without checking it, so an empty job or pastime gives a key with no
            // lines.
            switch (topic)
            {
                case TalkTopic.Pastime: return "pastime_" + pastime;
                case TalkTopic.Trade: return "trade_" + job;
                case TalkTopic.Repelled: return "repelled";
                case TalkTopic.Boss: return "boss";
                case TalkTopic.Mourn: return "mourn";
                case TalkTopic.Hungry: return "hungry";
                case TalkTopic.Weather: return "weather";
                case TalkTopic.NewHere: return "newhere";
                case TalkTopic.Newcomer: return "newcomer";
                case TalkTopic.Built: return "built";
                case TalkTopic.Jobless: return "jobless";
                case TalkTopic.Evening: return "evening";
                case TalkTopic.Yule: return "yule";
                case TalkTopic.Cheerful: return "cheerful";
                case TalkTopic.Grumpy: return "grumpy";
                case TalkTopic.Wait:
                    string status = waitStatus ?? "";
                    // Example: "$vc_status_no_work" gives "wait_no_work". Null, empty, or a status
                    // without this prefix gives "wait_", which has no lines.
                    return status.StartsWith("$vc_status_", StringComparison.Ordinal)
                        ? "wait_" + status.Substring("$vc_status_".Length)
                        : "wait_";
                default: return "general";
            }
        }
    }
}
