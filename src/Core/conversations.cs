/*
 * Picks, for each neighbouring pair and each twenty-second beat, one repeatable exchange of
 * localization tokens: an opener, an answer in a tone, and sometimes a last word. Pick reads the
 * speaker's recent saga through News. It then walks s_order, gives each topic that Group finds
 * true a coin toss, and takes an opener from that group's day-shuffled list; AnswerToken derives
 * the reply from that opener. All chance comes from System.Random seeded with the pair key and the
 * beat or the day, so the same inputs always give the same exchange. Beat, Slot, SecondsToQuiet
 * and SecondsUp place world seconds on the beat's four five-second slots, and Exchange.LineOf
 * tells each settler which line a slot shows.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace VikingColonies.Core
{
    // What your neighbours are saying, during the day. The opener says something to the
    // one beside him and the other answers in his own tone; sometimes the opener has a
    // last word. Nothing happens in the world because of it; it is small talk.
    // Pure rules, no engine: the lines, the schedule, the tone and the choice of topic.
    public static class Conversations
    {
        /// <summary>
        /// Tokens are built as prefix, group and number. AnswerToken strips OpenerPrefix by its
        /// length, so these prefixes must match the localization keys exactly.
        /// </summary>
        const string OpenerPrefix = "$vc_talk_";
        const string AnswerPrefix = "$vc_reply_";
        const string LastWordPrefix = "$vc_lastword_";

        /// <summary>
        /// Last words are numbered 1 to LastWordCount in each tone. Pick draws rng.Next(4) + 1 and
        /// AllTokens lists the same range.
        /// </summary>
        public const int LastWordCount = 4;

        // The general group's extra evening line.
        const string EveningOpener = "$vc_talk_evening_3";

        // A beat is twenty seconds, shown 15; slots are five wide.
        public const int BeatSeconds = 20;
        /// <summary>
        /// Four slots of five seconds make up one beat; Slot clamps its result to 0..3.
        /// </summary>
        public const int SlotSeconds = 5;
        /// <summary>
        /// Only the first 15 seconds of a beat show bubbles. Busy samples this window and
        /// SecondsToQuiet counts down to its end.
        /// </summary>
        const float ShownInBeat = 15f;

        // How far into the beat each line may stay up.
        const float OpenerEnds = 10f;
        /// <summary>
        /// The answer's part runs to second 15, the end of the shown window. The last word also
        /// uses this end, because SecondsUp treats every part other than Opener as an answer.
        /// </summary>
        const float AnswerEnds = 15f;
        /// <summary>
        /// Busy's sampling step: 0 to 15 inclusive gives 31 samples.
        /// </summary>
        const double SampleSeconds = 0.5;

        /// <summary>
        /// For example, Opener("mourn", 3) gives "$vc_talk_mourn_3".
        /// </summary>
        static string Opener(string group, int n) { return OpenerPrefix + group + "_" + n.ToString(CultureInfo.InvariantCulture); }
        /// <summary>
        /// These are the groups of s_openers. Group returns one of them or null.
        /// </summary>
        public static IEnumerable<string> OpenerGroups() { return s_openers.Keys; }
        // One group's openers. The general group also carries the evening line, last.
        public static IReadOnlyList<string> Openers(string group)
        {
            List<string> list = new List<string>();
            // A null group becomes "" so the lookup misses instead of throwing, and an unknown
            // group yields an empty list.
            if (!s_openers.TryGetValue(group ?? "", out int[] ns)) { return list; }
            foreach (int n in ns) { list.Add(Opener(group, n)); }
            // The evening line is added after the numbered ones, so it is shuffled along with the
            // rest of the general group.
            if (group == "general") { list.Add(EveningOpener); }
            return list;
        }
        /// <summary>
        /// Every opener of every group, in the dictionary's enumeration order.
        /// </summary>
        public static IEnumerable<string> OpenerTokens()
        {
            foreach (string g in s_openers.Keys)
                foreach (string o in Openers(g)) { yield return o; }
        }
        static string ToneWord(ChatTone tone)
        {
            // Every tone other than Glum and Glad reads as "plain".
            switch (tone) { case ChatTone.Glum: return "glum"; case ChatTone.Glad: return "glad"; }
            return "plain";
        }
        // An opener's answer: talk_general_4 becomes reply_general_4_plain in the given tone.
        public static string AnswerToken(string openerToken, ChatTone tone)
        {
            // Cuts OpenerPrefix off by length and appends the tone word. For example,
            // "$vc_talk_evening_3" with Glad becomes "$vc_reply_evening_3_glad".
            return AnswerPrefix + (openerToken ?? "").Substring(OpenerPrefix.Length) + "_" + ToneWord(tone);
        }
        /// <summary>
        /// For example, LastWordToken(Glum, 2) gives "$vc_lastword_glum_2".
        /// </summary>
        public static string LastWordToken(ChatTone tone, int n)
        { return LastWordPrefix + ToneWord(tone) + "_" + n.ToString(CultureInfo.InvariantCulture); }
        // A line that carries a settler's name.
        public static bool IsByname(string token)
        {
            // Ordinal prefix match on both the opener form and the answer form of the byname
            // group.
            return token != null && (token.StartsWith("$vc_talk_byname_", StringComparison.Ordinal) || token.StartsWith("$vc_reply_byname_", StringComparison.Ordinal));
        }

        // Every line there is, for the localization to be checked against instead of
        // a list of its own.
        public static IEnumerable<string> AllTokens()
        {
            // Each opener yields four tokens: itself and its three answers. The general group
            // alone, with seven numbered openers plus the evening line, gives 32.
            foreach (string o in OpenerTokens()) { yield return o; yield return AnswerToken(o, ChatTone.Glad); yield return AnswerToken(o, ChatTone.Plain); yield return AnswerToken(o, ChatTone.Glum); }
            // Then three tones times LastWordCount last words, which is 12 tokens.
            foreach (ChatTone t in new[] { ChatTone.Glad, ChatTone.Plain, ChatTone.Glum }) { for (int n = 1; n <= LastWordCount; n++) { yield return LastWordToken(t, n); } }
        }

        /// <summary>
        /// Whole beats since world time zero. For example, 65 seconds is beat 3.
        /// </summary>
        public static int Beat(double worldSeconds) { return (int)(worldSeconds / BeatSeconds); }
        // Where a pair's beat starts: its hash, as a number of seconds, so not every
        // pair in the town opens at the same second.
        public static int Phase(string pairKey) { return SmallTalk.Seed(pairKey, 0) % BeatSeconds; }
        /// <summary>
        /// Orders the two ids by the same ChatPairing.Asks test that Pick uses for its opener.
        /// Either argument order therefore yields the same key, and it matches Pick's own pair
        /// string.
        /// </summary>
        public static string PairKey(string one, string other)
        { return ChatPairing.Asks(one, other) ? one + "|" + other : other + "|" + one; }
        // How long is left of the shown part of the pair's beat; zero once it is past.
        public static float SecondsToQuiet(double pairSeconds)
        {
            // C# % keeps the sign of the dividend, so negative times are shifted into 0..20. For
            // example, -3 becomes 17, past the window, so the result is 0; 7 leaves 8 seconds.
            double into = pairSeconds % BeatSeconds; if (into < 0) { into += BeatSeconds; }
            // Bubbles only show in the first 15 seconds; past that the pair is quiet until the
            // next beat.
            double window = ShownInBeat; // 15
            return into < window ? (float)(window - into) : 0f;
        }
        /// <summary>
        /// For example, 13 seconds gives 13 / 5 = 2.6, which is slot 2. A negative time gives a
        /// negative slot and clamps to 0.
        /// </summary>
        public static int Slot(double worldSeconds) { int s = (int)(worldSeconds % BeatSeconds / SlotSeconds); return s < 0 ? 0 : (s > 3 ? 3 : s); }
        // How long a bubble has to stay for the line put in it: the later of when the
        // line's part ends and when it has been read, but never past the beat.
        public static float SecondsUp(ChatPart part, float secondsIntoBeat, float readingSeconds)
        {
            // The opener may stay up to second 10. The answer and the last word may stay up to
            // second 15.
            float ends = part == ChatPart.Opener ? OpenerEnds : AnswerEnds;
            // The bubble stays for the longer of the part's remaining time and the reading time.
            // For example, an answer placed 6 seconds into the beat with 12 seconds of reading:
            // max(15 - 6, 12) = 12.
            float left = System.Math.Max(ends - secondsIntoBeat, readingSeconds);
            // The result is capped at the beat's end and floored at zero. For example, at second
            // 17 with 4 seconds of reading: min(4, 20 - 17) = 3.
            return System.Math.Max(0f, System.Math.Min(left, BeatSeconds - secondsIntoBeat));
        }

        // The answerer's tone: a low mood first, then how his trait takes the topic.
        public static ChatTone ToneOf(ChatTopic topic, Trait trait, MoodLevel? mood)
        {
            // A low mood overrides trait and topic. A null mood skips this check.
            if (mood == MoodLevel.Unhappy || mood == MoodLevel.Miserable) { return ChatTone.Glum; }
            // Danger topics split Brave from Timid; other traits fall through to the general trait
            // rules below.
            if (topic == ChatTopic.Raid || topic == ChatTopic.Boss)
            {
                if (trait == Trait.Brave) { return ChatTone.Glad; }
                if (trait == Trait.Timid) { return ChatTone.Glum; }
            }
            else if (topic == ChatTopic.Waiting || topic == ChatTopic.NoJob)
            {
                // Idle topics please the Lazy and irk the Hardworking.
                if (trait == Trait.Lazy) { return ChatTone.Glad; }
                if (trait == Trait.Hardworking) { return ChatTone.Glum; }
            }
            else if (topic == ChatTopic.Trade && trait == Trait.Hardworking) { return ChatTone.Glad; }
            // The general trait leanings apply only when no topic rule above has answered.
            if (trait == Trait.Grumpy) { return ChatTone.Glum; }
            if (trait == Trait.Cheerful) { return ChatTone.Glad; }
            // A neutral trait is lifted to Glad only by a Joyful mood.
            return mood == MoodLevel.Joyful ? ChatTone.Glad : ChatTone.Plain;
        }

        // The news the speaker can talk about, read from the recent saga entries. Names
        // of the two speakers themselves are left out.
        public static ChatNews News(SagaLog saga, int today, string openerName, string answererName, int seed)
        {
            // Every string starts empty, so Group and Arg can test Length without null checks.
            ChatNews news = new ChatNews { Dead = "", Newcomer = "", Back = "", Byname = "", BynameId = "", Built = "", FirstJobName = "", FirstJobHut = "", Boss = "" };
            if (saga == null) { return news; }
            List<string> gone = new List<string>(), memory = new List<string>();
            HashSet<string> wintered = new HashSet<string>(), died = new HashSet<string>();
            List<string> newcomers = new List<string>();
            List<SagaEntry> notes = new List<SagaEntry>(), firstJobs = new List<SagaEntry>();
            HashSet<string> hiredEarlier = new HashSet<string>();
            bool openerHere = false, answererHere = false;
            // Filters out the two speakers, so no line tells a settler about himself.
            bool NotSpeaker(string n) { return n != openerName && n != answererName; }
            // The died and wintered checks only see entries read earlier in this loop. Which of a
            // death and a return wins therefore depends on the order Page yields them.
            foreach (SagaEntry e in saga.Page(0, 60))
            {
                // Age in days. A future day gives a negative age, which never counts as fresh.
                int age = today - e.Day;
                string name = e.Args.Count > 0 ? e.Args[0] : "";
                // Fresh means today, yesterday or the day before.
                bool fresh = age >= 0 && age <= 2;
                // Raid and Grown need no name, so they are set before entries without a first
                // argument are skipped.
                if (e.Kind == "repelled" && fresh) { news.Raid = true; }
                else if (e.Kind == "raised" && age == 0) { news.Grown = true; }
                if (name.Length == 0) { continue; }
                switch (e.Kind)
                {
                    // The first fresh bossfell names the boss. Later ones are ignored.
                    case "bossfell": if (!fresh || news.Boss.Length > 0) { continue; } news.Boss = name; break;
                    case "victory":
                        // The boss's name is in args[1].
                        if (!fresh || e.Args.Count < 2 || (news.Boss.Length > 0 && news.Boss != e.Args[1]) || news.BossHome) { continue; }
                        news.Boss = e.Args[1]; news.BossHome = true; break;
                    // Only a building from today counts, and the first one seen wins.
                    case "built": if (age != 0 || news.Built.Length > 0) { continue; } news.Built = name; break;
                    case "returned": case "fallenback":
                        // Recorded even when stale, so any return, old or new, keeps that name out
                        // of the mourning list.
                        wintered.Add(name);
                        if (!fresh || died.Contains(name) || !NotSpeaker(name) || memory.Contains(name)) { continue; }
                        memory.Add(name);
                        break;
                    case "byname":
                        // Args[1] is the byname's id, and it must pass Bynames.IsKnown.
                        if (!fresh || died.Contains(name) || !NotSpeaker(name) || e.Args.Count < 2 || !Bynames.IsKnown(e.Args[1])) { continue; }
                        notes.Add(e);
                        break;
                    case "died":
                        // Recorded before the freshness test, so even an old death keeps the name
                        // out of the returned list.
                        died.Add(name);
                        if (!fresh || wintered.Contains(name) || !NotSpeaker(name) || gone.Contains(name)) { continue; }
                        gone.Add(name);
                        break;
                    case "arrived": case "came":
                        // Only today's arrivals count. The speakers' own arrivals set flags
                        // instead of joining the newcomers.
                        if (age != 0) { continue; }
                        if (name == openerName) { openerHere = true; }
                        else if (name == answererName) { answererHere = true; }
                        else if (!newcomers.Contains(name)) { newcomers.Add(name); }
                        break;
                    case "hired":
                        // A hire on an earlier day marks the settler as not starting a first job
                        // today. Several hires of one name today keep only the last one seen.
                        if (age != 0) { hiredEarlier.Add(name); }
                        else
                        {
                            firstJobs.RemoveAll(n => n.Args[0] == name);
                            firstJobs.Add(e);
                        }
                        break;
                }
            }
            // A first job needs its hut, and a settler hired on an earlier day is not starting one.
            firstJobs.RemoveAll(e => e.Args.Count < 2 || e.Args[1].Length == 0 || hiredEarlier.Contains(e.Args[0]) || !NotSpeaker(e.Args[0]));
            // All picks use the same seed, each taken modulo its own list's length.
            news.Dead = Pick(gone, seed);
            news.Back = Pick(memory, seed);
            // The opener counts as new only if he arrived today and the answerer did not. When he
            // is new himself, the newcomer topic is left empty.
            news.OpenerNewHere = openerHere && !answererHere;
            news.Newcomer = openerHere ? "" : Pick(newcomers, seed);
            // Byname carries the settler's name plus the byname id, which Pick passes on as the
            // line's third argument.
            if (notes.Count > 0) { SagaEntry e = notes[Index(seed, notes.Count)]; news.Byname = e.Args[0]; news.BynameId = e.Args[1]; }
            if (firstJobs.Count > 0) { SagaEntry e = firstJobs[Index(seed, firstJobs.Count)]; news.FirstJobName = e.Args[0]; news.FirstJobHut = e.Args[1]; }
            return news;
        }

        /// <summary>
        /// Modulo that is never negative. For example, seed -7 with count 3: -7 % 3 = -1, then (-1
        /// + 3) % 3 = 2. The count must be above zero.
        /// </summary>
        static int Index(int seed, int count) { return ((seed % count) + count) % count; }
        static string Pick(List<string> names, int seed) { return names.Count == 0 ? "" : names[Index(seed, names.Count)]; }

        // A group's openers in the pair's own order for the day.
        public static List<string> ShuffledOpeners(string group, string pairKey, int day)
        {
            List<string> list = new List<string>(Openers(group));
            // Seeded by the pair, the group and the day, so the order holds for the whole day.
            // Pick then steps through it by beat.
            System.Random rng = new System.Random(SmallTalk.Seed(pairKey + "|" + group, day));
            // Fisher–Yates: each position swaps with a random index at or below it.
            for (int i = list.Count - 1; i > 0; i--)
            {
                int j = rng.Next(i + 1);
                string tmp = list[i]; list[i] = list[j]; list[j] = tmp;
            }
            return list;
        }

        static string WaitGroup(string status)
        {
            // For example, "$vc_status_no_trees" becomes "wait_no_trees". Any other status gives
            // "", which Has rejects.
            return status != null && status.StartsWith("$vc_status_", StringComparison.Ordinal) ? "wait_" + status.Substring("$vc_status_".Length) : "";
        }
        /// <summary>
        /// Null-safe membership in the opener table.
        /// </summary>
        static bool Has(string group) { return s_openers.ContainsKey(group ?? ""); }

        // The opener's topic group, or null when the topic is not true of him.
        static string Group(ChatTopic topic, ChatNews news, ChatSpeaker opener, bool wet)
        {
            // A null result makes Pick skip this candidate without drawing for it.
            switch (topic)
            {
                case ChatTopic.Mourn: return news.Dead.Length > 0 ? "mourn" : null;
                case ChatTopic.NewHere: return news.OpenerNewHere ? "newhere" : null;
                case ChatTopic.Newcomer: return news.Newcomer.Length > 0 ? "newcomer" : null;
                case ChatTopic.Back: return news.Back.Length > 0 ? "back" : null;
                case ChatTopic.Yule: return opener.Yule ? "yule" : null;
                case ChatTopic.Byname: return news.Byname.Length > 0 ? "byname" : null;
                case ChatTopic.Built: return news.Built.Length > 0 ? "built" : null;
                case ChatTopic.Grown: return news.Grown ? "grown" : null;
                case ChatTopic.FirstJob: return news.FirstJobName.Length > 0 ? "firstjob" : null;
                case ChatTopic.Raid: return news.Raid ? "repelled" : null;
                // A victory entry turns the boss topic into the homecoming group.
                case ChatTopic.Boss: return news.Boss.Length > 0 ? (news.BossHome ? "bosshome" : "boss") : null;
                case ChatTopic.Hungry: return opener.Hungry ? "hungry" : null;
                case ChatTopic.Weather: return wet ? "weather" : null;
                // Only statuses that have their own wait group qualify.
                case ChatTopic.Waiting: string w = WaitGroup(opener.Status); return Has(w) ? w : null;
                case ChatTopic.NoJob: return string.IsNullOrEmpty(opener.Job) ? "jobless" : null;
                case ChatTopic.Trade:
                    // For example, job "farmer" gives "trade_farmer". A job with no table entry
                    // yields null.
                    string trade = string.IsNullOrEmpty(opener.Job) ? "" : "trade_" + opener.Job;
                    return Has(trade) ? trade : null;
                case ChatTopic.Grumble: return opener.Trait == Trait.Grumpy ? "grumpy" : null;
                // Nullable enum comparison: the topic needs the mood to be unknown or at least
                // Content in the enum's order.
                case ChatTopic.Cheer: return opener.Trait == Trait.Cheerful && (!opener.Mood.HasValue || opener.Mood >= MoodLevel.Content) ? "cheerful" : null;
                // Everyday and any other topic fall to the general group.
                default: return "general";
            }
        }

        // The name a topic's line carries: the settler the news is about.
        static string Arg(ChatTopic topic, ChatNews news)
        {
            // Topics with no settler attached give an empty argument.
            switch (topic)
            {
                case ChatTopic.Mourn: return news.Dead;
                case ChatTopic.Newcomer: return news.Newcomer;
                case ChatTopic.Back: return news.Back;
                case ChatTopic.Byname: return news.Byname;
                case ChatTopic.Built: return news.Built;
                case ChatTopic.FirstJob: return news.FirstJobName;
                case ChatTopic.Boss: return news.Boss;
                default: return "";
            }
        }

        // A settler whose hunger or mood words show during the beat is not talking to
        // the neighbour — the bubbles would hold two of them at once.
        static bool Busy(ChatSpeaker who, int beat, int phase)
        {
            // Settlers who show neither kind of words are never busy, and no sampling is done for
            // them.
            if (!who.Hungry && !who.ShowsMoodWords) { return false; }
            // The beat's start shifted back by the pair's phase. For example, beat 10 with phase 7
            // gives 193, and samples run from 193 to 208.
            double worldSeconds = beat * (double)BeatSeconds - phase;
            for (double s = 0; s <= ShownInBeat; s += SampleSeconds)
            { if ((who.Hungry && HelpWords.HungerShows(worldSeconds + s, who.Id)) || (who.ShowsMoodWords && MoodLevels.WordsDue(worldSeconds + s, who.Id))) { return true; } }
            return false;
        }

        // The beat's exchange for a pair, or null when the pair cannot speak this beat.
        public static Exchange Pick(ChatSpeaker one, ChatSpeaker other, int beat, int day, bool wet, int phase = 0)
        {
            // The opener and answerer roles are fixed per pair. The speaking side swaps every
            // beat: the opener opens on even beats and the answerer on odd ones.
            ChatSpeaker opener = ChatPairing.Asks(one.Id, other.Id) ? one : other;
            ChatSpeaker answerer = ChatPairing.Asks(one.Id, other.Id) ? other : one;
            ChatSpeaker speaker = (beat & 1) == 0 ? opener : answerer;
            ChatSpeaker reply = (beat & 1) == 0 ? answerer : opener;
            // Only the side that opens this beat needs a saga.
            if (speaker.Saga == null) { return null; }
            if (Busy(opener, beat, phase) || Busy(answerer, beat, phase)) { return null; }
            string pair = opener.Id + "|" + answerer.Id;
            // The order of draws matters. The first draw seeds News, then there is one NextDouble
            // per true candidate, then the last-word draws. Adding a draw anywhere shifts every
            // later result.
            System.Random rng = new System.Random(SmallTalk.Seed(pair, beat));
            ChatNews news = News(speaker.Saga, day, speaker.Name, reply.Name, rng.Next());
            ChatTopic topic = ChatTopic.Everyday;
            string group = "general";
            // Candidates are tried in priority order, and the first to win its toss ends the loop.
            // For example, with Mourn and Hungry both true: Mourn 50%, Hungry 25%, general 25%.
            foreach (ChatTopic candidate in s_order)
            {
                string g = Group(candidate, news, speaker, wet);
                if (g == null) { continue; }
                if (rng.NextDouble() < (candidate == ChatTopic.Trade ? 1.0 / 3 : 0.5)) { topic = candidate; group = g; break; }
            }
            List<string> shuffled = ShuffledOpeners(group, pair, day);
            // Consecutive beats on the same group step through the day's shuffled list, wrapping
            // around.
            string token = shuffled[Index(beat, shuffled.Count)];
            // The tone belongs to the one who replies, not the one who opens.
            ChatTone tone = ToneOf(topic, reply.Trait, reply.Mood);
            string arg = Arg(topic, news);
            // The third argument carries the hut for a first job or the byname id for a byname
            // line.
            string job = topic == ChatTopic.FirstJob ? news.FirstJobHut : topic == ChatTopic.Byname ? news.BynameId : "";
            Exchange ex = new Exchange { Topic = topic, Tone = tone, OpenerId = speaker.Id, AnswererId = reply.Id, Opener = new TalkLine(token, arg, job), Answer = new TalkLine(AnswerToken(token, tone), arg, job) };
            // Never after everyday talk. Chatty speakers always add a last word, Quiet ones never;
            // anyone else draws, and only that case consumes a random number.
            if (topic != ChatTopic.Everyday && (speaker.Trait == Trait.Chatty || (speaker.Trait != Trait.Quiet && rng.NextDouble() < 0.5)))
            { ex.LastWord = new TalkLine(LastWordToken(tone, rng.Next(LastWordCount) + 1), "", ""); }
            return ex;
        }

        // The opener numbers of each group.
        static readonly Dictionary<string, int[]> s_openers = new Dictionary<string, int[]> {
            { "mourn", new[] { 3, 4, 5 } }, { "newhere", new[] { 2, 5, 6 } },
            { "newcomer", new[] { 1, 2, 3 } }, { "back", new[] { 1, 2 } },
            { "byname", new[] { 1, 2 } }, { "built", new[] { 1, 3, 5 } },
            { "grown", new[] { 1, 2 } }, { "firstjob", new[] { 1, 2 } },
            { "repelled", new[] { 1, 2, 4 } }, { "boss", new[] { 1, 2, 3 } },
            { "bosshome", new[] { 1, 2 } }, { "yule", new[] { 1, 2, 3 } },
            { "hungry", new[] { 1, 2, 5 } }, { "weather", new[] { 1, 2, 3 } },
            { "wait_no_trees", new[] { 1, 4 } }, { "wait_crops_growing", new[] { 1, 3 } },
            { "wait_nothing_to_pick", new[] { 2, 3 } }, { "wait_no_work", new[] { 1, 3 } },
            { "jobless", new[] { 1, 6 } }, { "trade_lumberjack", new[] { 1, 3 } },
            { "trade_builder", new[] { 1, 3 } }, { "trade_farmer", new[] { 2, 4 } },
            { "trade_forager", new[] { 1, 2 } }, { "trade_guard", new[] { 1, 4 } },
            { "trade_courier", new[] { 1, 2 } }, { "trade_cook", new[] { 1, 2 } },
            { "grumpy", new[] { 1, 5 } }, { "cheerful", new[] { 1, 4 } },
            { "general", new[] { 2, 4, 5, 7, 10, 17, 18 } }
        };

        /// <summary>
        /// Priority order for Pick. Earlier topics get their toss first, so news outranks moods and
        /// trades.
        /// </summary>
        static readonly ChatTopic[] s_order = {
            ChatTopic.Mourn, ChatTopic.NewHere, ChatTopic.Newcomer, ChatTopic.Back,
            ChatTopic.Yule, ChatTopic.Byname, ChatTopic.Built, ChatTopic.Grown,
            ChatTopic.FirstJob, ChatTopic.Raid, ChatTopic.Boss,
            ChatTopic.Hungry, ChatTopic.Weather, ChatTopic.Waiting, ChatTopic.NoJob, ChatTopic.Trade,
            ChatTopic.Grumble, ChatTopic.Cheer
        };
    }

    /// <summary>
    /// One beat's lines and who says them. Every line starts empty, so an exchange without a last
    /// word yields an empty LastWord.
    /// </summary>
    public sealed class Exchange
    {
        public string OpenerId = "";
        public string AnswererId = "";
        public TalkLine Opener = new TalkLine("", "", "");
        public TalkLine Answer = new TalkLine("", "", "");
        public TalkLine LastWord = new TalkLine("", "", "");
        public ChatTopic Topic;
        public ChatTone Tone;

        // Each settler speaks his own lines: the opener holds slots 0-1 and his last
        // word at slot 2, the answerer holds slots 1-2.
        public TalkLine LineOf(string settlerId, int slot, out ChatPart part)
        {
            // The part stays Opener for empty results too.
            part = ChatPart.Opener;
            if (settlerId == OpenerId)
            {
                // Slot 1 shows both the opener's and the answerer's bubbles at once.
                if (slot == 0 || slot == 1) { return Opener; }
                if (slot == 2) { part = ChatPart.LastWord; return LastWord; }
            }
            else if (settlerId == AnswererId)
            {
                if (slot == 1 || slot == 2) { part = ChatPart.Answer; return Answer; }
            }
            // Slot 3, other slots and settlers in neither role get an empty line.
            return new TalkLine("", "", "");
        }
    }
}
