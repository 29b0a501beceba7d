/*
 * Picks what settlers say to each other. Topic walks a fixed priority list, asks Applies whether
 * each topic fits the TalkContext and rolls once per fitting topic. Line turns the chosen topic
 * and a seed into a numbered line token, with a name to fill in. Seed gives a value that stays
 * stable per settler and hour, and FromSaga builds the context from recent saga entries. s_counts
 * is the shared table of how many numbered lines exist per key: AllTokens, Count and Line all read
 * it, and Key maps topics onto its keys.
 */
namespace VikingColonies.Core;

using System;
using System.Collections.Generic;
using System.Globalization;

/// <summary>
/// What two settlers talk about. Pure and testable: this says which topic
/// applies how often and which line, the world supplies what is true.
/// </summary>
public static class SmallTalk
{
    /// <summary>
    /// How long a death is talked about.
    /// </summary>
    public const int MournDays = 2;

    /// <summary>
    /// Smalltalk is above all people talking about their lives.
    /// </summary>
    public const double TradeChance = 1.0 / 3;

    /// <summary>
    /// Every line token there is.
    /// </summary>
    public static IEnumerable<string> AllTokens()
    {
        foreach (KeyValuePair<string, int> topic in s_counts)
        {
            for (int n = 1; n <= topic.Value; n++)
            {
                // Tokens are built exactly as in Line, numbered from 1 and formatted with the
                // invariant culture so the digits never depend on the player's locale.
                yield return "$vc_talk_" + topic.Key + "_" + n.ToString(CultureInfo.InvariantCulture);
            }
        }
    }

    /// <summary>
    /// Which topic applies, given what is true.
    /// Order says which truth is worth saying when more than one applies.
    /// </summary>
    public static TalkTopic Topic(TalkContext context, Func<double> roll)
    {
        // The array order is the priority. A topic left out of this array is never returned by
        // Topic.
        foreach (var topic in new[]
        {
            TalkTopic.Mourn, TalkTopic.Hungry, TalkTopic.Weather, TalkTopic.NewHere,
            TalkTopic.Newcomer, TalkTopic.Built, TalkTopic.Repelled, TalkTopic.Evening,
            TalkTopic.Wait, TalkTopic.Jobless, TalkTopic.Trade, TalkTopic.Cheerful,
            TalkTopic.Grumpy, TalkTopic.Boss
        })
        {
            if (!Applies(topic, context))
            {
                continue;
            }

            // The roll is only called for topics that apply. With Mourn and Hungry both applying,
            // Mourn wins half the time, Hungry a quarter, and the rest falls through to later
            // topics or General.
            double chance = topic == TalkTopic.Trade ? TradeChance : 0.5;
            if (roll() < chance)
            {
                return topic;
            }
        }

        // Reached when nothing applied or every applying topic lost its roll.
        return TalkTopic.General;
    }

    private static bool Applies(TalkTopic topic, TalkContext c)
    {
        switch (topic)
        {
            case TalkTopic.Mourn:
                return !string.IsNullOrEmpty(c.DeadName);
            case TalkTopic.Hungry:
                return c.Hungry;
            case TalkTopic.Weather:
                return c.Wet;
            case TalkTopic.NewHere:
                return c.IsNewToday;
            case TalkTopic.Newcomer:
                return !string.IsNullOrEmpty(c.NewcomerName);
            case TalkTopic.Built:
                return !string.IsNullOrEmpty(c.BuiltToken);
            case TalkTopic.Wait:
                // Applies only when the status maps to a key with lines: "$vc_status_no_work"
                // gives "wait_no_work" with 4 lines, while any other status gives a key with no
                // entry.
                return Count(TalkTopic.Wait, c.WaitStatus) > 0;
            case TalkTopic.Jobless:
                return c.Jobless;
            case TalkTopic.Evening:
                return c.Evening;
            // "Quite cheerful" agrees with a content settler, not a sullen one.
            case TalkTopic.Cheerful:
                // A null mood counts as content enough.
                return c.Trait == Trait.Cheerful && (c.Mood == null || c.Mood >= MoodLevel.Content);
            case TalkTopic.Grumpy:
                return c.Trait == Trait.Grumpy;
            case TalkTopic.Trade:
                // A job counts only if a trade_ key exists for it: "lumberjack" has 4 lines, and
                // an unlisted job has none, so Trade does not apply.
                return !string.IsNullOrEmpty(c.Job) && Count(TalkTopic.Trade, "", c.Job) > 0;
            case TalkTopic.Repelled:
                return c.RepelledLately;
            case TalkTopic.Boss:
                return !string.IsNullOrEmpty(c.BossToken);
            default:
                return true;
        }
    }

    /// <summary>
    /// How many lines exist for a topic, so the seed has something to choose from.
    /// </summary>
    public static int Count(TalkTopic topic, string waitStatus, string job = "")
    {
        // Unknown keys give 0 rather than throwing, which Applies and Line rely on.
        return s_counts.TryGetValue(Key(topic, waitStatus, job), out int n) ? n : 0;
    }

    /// <summary>
    /// The line for a topic. Choice by seed, no calls to the framework.
    /// </summary>
    public static TalkLine Line(TalkTopic topic, string waitStatus, int seed, TalkContext context = default)
    {
        // The job only affects the key for Trade; Key ignores it for every other topic.
        string key = Key(topic, waitStatus, context.Job);
        int count = Count(topic, waitStatus, context.Job);
        if (count == 0)
        {
            // Falls back to the general lines so the modulo below never divides by zero. This
            // relies on "general" being present in s_counts.
            key = "general";
            count = s_counts[key];
        }

        // The double modulo keeps the index in 1..count even for a negative seed: seed -7, count 6
        // gives -1, then 5, then 5, plus 1 is 6.
        int index = ((seed % count) + count) % count + 1;
        string name = topic switch
        {
            TalkTopic.Mourn => context.DeadName,
            TalkTopic.Newcomer => context.NewcomerName,
            TalkTopic.Built => context.BuiltToken,
            TalkTopic.Boss => context.BossToken,
            _ => "",
        };
        return new TalkLine("$vc_talk_" + key + "_" + index.ToString(CultureInfo.InvariantCulture), name);
    }

    /// <summary>
    /// A seed that stays the same for one settler through one hour.
    /// </summary>
    public static int Seed(string settlerId, int hour)
    {
        // Each character is mixed in by xor then multiply, then the hour the same way, so the same
        // id and hour always give the same seed. A null id hashes like an empty one.
        uint hash = 2166136261u;
        foreach (char ch in settlerId ?? "")
        {
            hash ^= ch;
            hash *= 16777619u;
        }

        hash ^= (uint)hour;
        hash *= 16777619u;
        // The shift-xor folds high bits into low ones, which matter because Line takes the seed
        // modulo small counts. The mask clears the sign bit so the result is never negative.
        hash ^= hash >> 15;
        return (int)hash & int.MaxValue;
    }

    /// <summary>
    /// The saga, as much of its worth-holding share as there is and no more.
    /// </summary>
    public static TalkContext FromSaga(SagaLog saga, int today, string myName)
    {
        // Every string starts empty, not null, so the Length checks below and callers need no null
        // tests. A null saga returns this empty context.
        var context = new TalkContext { DeadName = "", NewcomerName = "", BuiltToken = "", WaitStatus = "", Job = "", BossToken = "" };
        if (saga == null)
        {
            return context;
        }

        // A "fallenback" entry read before a "died" entry with the same name keeps that death from
        // being mourned.
        var transferred = new HashSet<string>();
        // Sixty is more than any day adds, so no season ages out of reach.
        foreach (SagaEntry entry in saga.Page(0, 60))
        {
            // Entries from a future day are ignored. With today 10 and MournDays 2, days 8 to 10
            // count.
            if (entry.Kind == "repelled" && today - entry.Day >= 0 && today - entry.Day <= MournDays)
            {
                context.RepelledLately = true;
            }

            // The first qualifying entry in page order wins. It is checked before the empty-name
            // skip below.
            if (entry.Kind == "bossfell" && entry.Args.Count > 0 && context.BossToken.Length == 0 && today - entry.Day >= 0 && today - entry.Day <= MournDays)
            {
                context.BossToken = entry.Args[0] ?? "";
            }

            // Entries with no first argument, or an empty one, are skipped for all of the
            // name-based kinds.
            string name = entry.Args.Count > 0 ? (entry.Args[0] ?? "") : "";
            if (name.Length == 0)
            {
                continue;
            }

            if (entry.Kind == "fallenback")
            {
                transferred.Add(name);
            }
            else if (entry.Kind == "died" && context.DeadName.Length == 0 && !transferred.Contains(name) && today - entry.Day >= 0 && today - entry.Day <= MournDays)
            {
                context.DeadName = name;
            }
            else if ((entry.Kind == "arrived" || entry.Kind == "came") && entry.Day == today)
            {
                // The settler's own arrival marks them as new. Another arrival fills NewcomerName,
                // and the first one seen wins.
                if (name == myName)
                {
                    context.IsNewToday = true;
                }
                else if (context.NewcomerName.Length == 0)
                {
                    context.NewcomerName = name;
                }
            }
            else if (entry.Kind == "built" && entry.Day == today && context.BuiltToken.Length == 0)
            {
                context.BuiltToken = name;
            }
        }

        return context;
    }

    private static string Key(TalkTopic topic, string waitStatus, string job = "")
    {
        switch (topic)
        {
            case TalkTopic.Trade:
                return "trade_" + job;
            case TalkTopic.Repelled:
                return "repelled";
            case TalkTopic.Boss:
                return "boss";
            case TalkTopic.Mourn:
                return "mourn";
            case TalkTopic.Hungry:
                return "hungry";
            case TalkTopic.Weather:
                return "weather";
            case TalkTopic.NewHere:
                return "newhere";
            case TalkTopic.Newcomer:
                return "newcomer";
            case TalkTopic.Built:
                return "built";
            case TalkTopic.Jobless:
                return "jobless";
            case TalkTopic.Evening:
                return "evening";
            case TalkTopic.Cheerful:
                return "cheerful";
            case TalkTopic.Grumpy:
                return "grumpy";
            case TalkTopic.Wait:
                // The status prefix is stripped to form the key. A null or unprefixed status
                // yields "wait_", which has no lines.
                string status = waitStatus ?? "";
                return status.StartsWith("$vc_status_", StringComparison.Ordinal)
                    ? "wait_" + status.Substring("$vc_status_".Length)
                    : "wait_";
            default:
                return "general";
        }
    }

    /// <summary>
    /// Keys must match what Key returns. Each count sets how many numbered tokens AllTokens yields
    /// and Line chooses among, so adding a line means raising the count here.
    /// </summary>
    private static readonly Dictionary<string, int> s_counts = new Dictionary<string, int>
    {
        ["mourn"] = 6, ["hungry"] = 6, ["weather"] = 6, ["newhere"] = 6, ["newcomer"] = 6, ["built"] = 6,
        ["wait_no_trees"] = 4, ["wait_crops_growing"] = 4, ["wait_nothing_to_pick"] = 4, ["wait_no_work"] = 4,
        ["jobless"] = 6, ["general"] = 16, ["evening"] = 6, ["cheerful"] = 6, ["grumpy"] = 6,
        ["trade_lumberjack"] = 4, ["trade_builder"] = 4, ["trade_farmer"] = 4, ["trade_forager"] = 4, ["trade_guard"] = 4,
        ["repelled"] = 4, ["boss"] = 4,
    };
}
