using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Jotunn.Managers;
using VikingColonies.Buildings;
using VikingColonies.Citizens;
using VikingColonies.Colony;
using VikingColonies.Config;
using VikingColonies.Core;
using VikingColonies.DevTools;

namespace VikingColonies.Gui
{
    /// <summary>
    /// Words over heads. A settler that needs something says so.
    ///
    /// No new UI: Valheim's own NPC text, shown with Chat.SetNpcText.
    /// Settlers also greet the player and make small talk when idle.
    /// </summary>
    internal sealed class SettlerWords : MonoBehaviour
    {
        const float EverySeconds = 2f;
        const float NearMetres = 15f;
        const float TalkMetres = 10f;
        const float GreetSeconds = 4f;
        const float LineSeconds = 5f;

        float _timer;
        float _screenTimer;
        const float ScreenCheckSeconds = 0.25f;

        /// <summary>What was put above heads last time. 0 when none.</summary>
        public static int ShownCount { get; private set; }

        /// <summary>Greetings put above heads. Status and the mod stats read it.</summary>
        public static int GreetingsShown { get; private set; }

        /// <summary>Small talk put above heads. The status line and the chat logger read it.</summary>
        public static int TalkShown { get; private set; }

        /// <summary>The words above head right now. Shown in status.</summary>
        public static string LastWords { get; private set; } = "";

        /// <summary>Who spoke last. The chat logger prefixes the line with the name.</summary>
        internal static Citizens.Citizen LastSpeaker { get; private set; }

        /// <summary>The small talk above head right now. Shown in status.</summary>
        public static string LastTalk { get; private set; } = "";

        /// <summary>The greeting above head right now. Shown in status.</summary>
        public static string LastGreeting { get; private set; } = "";

        readonly Dictionary<Citizens.Citizen, string> _shown =
            new Dictionary<Citizens.Citizen, string>();
        readonly GreetMemory _greeted = new GreetMemory();

        // Who was shown a greeting this time, and on which world day.
        readonly Dictionary<Citizens.Citizen, int> _greetPending =
            new Dictionary<Citizens.Citizen, int>();

        readonly Dictionary<Citizens.Citizen, float> _greetUntil =
            new Dictionary<Citizens.Citizen, float>();

        readonly Dictionary<Citizens.Citizen, string> _greeting =
            new Dictionary<Citizens.Citizen, string>();

        // Small talk of idle settlers, a beat apart. One line is the
        // five seconds it shows, then waits its own time.
        readonly Dictionary<Citizens.Citizen, float> _talkNext =
            new Dictionary<Citizens.Citizen, float>();

        readonly Dictionary<Citizens.Citizen, float> _talkUntil =
            new Dictionary<Citizens.Citizen, float>();

        readonly Dictionary<Citizens.Citizen, string> _talkLine =
            new Dictionary<Citizens.Citizen, string>();

        // Chat lines said this refresh, counted once they are put above a head.
        readonly Dictionary<Citizens.Citizen, (string Name, string Partner, string Said)> _talkPending =
            new Dictionary<Citizens.Citizen, (string Name, string Partner, string Said)>();

        readonly Dictionary<string, SagaLog> _sagas = new Dictionary<string, SagaLog>();

        void Update()
        {
            // Checked apart from the 2 s refresh: a walking settler
            // crosses the screen edge between two refreshes often enough
            // for its bubble to read as stuck to that edge.
            _screenTimer -= Time.deltaTime;
            if (_screenTimer <= 0f)
            {
                // The timer is reset only when it expires, giving a check every 0.25 s no matter
                // the frame rate.
                _screenTimer = ScreenCheckSeconds;
                HideOffScreen();
            }
            _timer -= Time.deltaTime;
            if (_timer > 0f)
            {
                return;
            }
            // The refresh runs every 2 s. The tips run on the same beat, and they run even when
            // words above heads are turned off.
            _timer = EverySeconds;
            // Hugin's tips.
            HuginTips.CheckNight();
            HuginTips.CheckTrophy();
            HuginTips.CheckFirstSteps();
            Refresh();
        }

        static readonly Vector3 AboveHead = new Vector3(0f, 2.3f, 0f);

        // A bubble by a settler off the screen says nothing to whoever is
        // playing, and the game's own text keeps tracking the NPC at the
        // screen edge. So a line stays for someone watching it, and
        // reappears when they look that way.
        static bool OnScreen(Citizens.Citizen c)
        {
            Camera camera = Utils.GetMainCamera();
            if (camera == null)
            {
                return false;
            }

            // The point is taken at head height. The z value tells whether it lies in front of the
            // camera, so a settler behind the player does not count as on screen.
            Vector3 point = camera.WorldToViewportPoint(c.transform.position + AboveHead);
            return WordsOnScreen.Shows(point.x, point.y, point.z);
        }

        /// <summary>Take down what no one playing can see.</summary>
        void HideOffScreen()
        {
            if (_shown.Count == 0)
            {
                return;
            }

            Chat chat = Chat.instance;
            // Take them down first, then forget.
            foreach (Citizens.Citizen gone in _shown.Keys.Where(c => c == null || !OnScreen(c)).ToList())
            {
                // A destroyed citizen compares equal to null under Unity, so there is no object
                // left to clear text from. It is only forgotten.
                if (gone != null)
                {
                    chat?.ClearNpcText(gone.gameObject);
                }
                _shown.Remove(gone);
            }
        }

        void Refresh()
        {
            Chat chat = Chat.instance;
            Player player = Player.m_localPlayer;
            Dictionary<Citizens.Citizen, string> now = new Dictionary<Citizens.Citizen, string>();
            // The settlers whose words are needs or mood. They go before
            // small talk when only a few may speak.
            HashSet<Citizens.Citizen> needs = new HashSet<Citizens.Citizen>();
            if (chat != null && player != null)
            {
                Vector3 ours = player.transform.position;
                // The saga cache lives for one refresh only, so each refresh reads the town hall
                // saga once per colony.
                _sagas.Clear();

                foreach (Citizens.Citizen c in Citizens.Citizen.All)
                {
                    if (c == null)
                    {
                        continue;
                    }

                    float distance = Vector3.Distance(c.transform.position, ours);
                    if (distance > NearMetres)
                    {
                        continue;
                    }

                    CitizenRecord record = c.Record;
                    // Hunger counts only where settlers eat.
                    string words = HelpWords.Words(record.Status,
                        record.Hungry && Creative.SettlersEat(record.ColonyId));

                    // Hunger words show now and then, not on every refresh.
                    if (words == "$vc_words_hungry")
                    {
                        HuginTips.Show("vc_tip_hunger");
                        // The hunger line is shown only on some refreshes, chosen by world time
                        // and citizen Id. The tip is still shown every time.
                        if (!HelpWords.HungerShows(WorldSeconds(), c.Id))
                        {
                            words = "";
                        }
                    }

                    string mood = MoodWords(c, record);
                    if (mood.Length > 0)
                    {
                        HuginTips.Show("vc_tip_mood");
                    }

                    // Hunger and mood are worked out before this check, so their tips still show
                    // when the words option is off.
                    if (!ColonyConfig.WordsAboveHeads.Value)
                    {
                        continue;
                    }

                    // Not on screen: nothing to say above a head they
                    // cannot see. The bubble is checked in Update, so
                    // it follows them back as they turn.
                    if (!OnScreen(c))
                    {
                        continue;
                    }

                    if (words.Length > 0)
                    {
                        now[c] = words;
                        needs.Add(c);
                    }
                    else if (mood.Length > 0 && MoodWordsDue(c))
                    {
                        // Good or bad in the colony, said every now and
                        // then.
                        now[c] = mood;
                        needs.Add(c);
                    }
                    else if (ColonyConfig.SmallTalk.Value)
                    {
                        string talk = Talk(c, record, distance, player);
                        if (talk.Length > 0)
                        {
                            now[c] = talk;
                        }
                    }
                }
            }

            if (now.Count > 0 && player != null)
            {
                // At most a handful at once, the ones nearest us, and only
                // if they would not be offscreen.
                List<Citizens.Citizen> seen = now.Keys.Where(OnScreen).ToList();
                Vector3 me = player.transform.position;
                // Needs and mood sort ahead of all small talk: a settler with small talk gets 1000
                // added to its distance. A hungry settler at 12 m scores 12 and a chatting one at
                // 3 m scores 1003, so the hungry one keeps its place when only 8 may speak.
                List<int> kept = WordsOnScreen.Nearest(seen.Select(c =>
                        Vector3.Distance(c.transform.position, me)
                        + (needs.Contains(c) ? 0f : 1000f)).ToList(), 8);
                HashSet<Citizens.Citizen> keep = new HashSet<Citizens.Citizen>(kept.Select(i => seen[i]));
                foreach (Citizens.Citizen off in now.Keys.Where(c => !keep.Contains(c)).ToList())
                {
                    now.Remove(off);
                }
            }

            // Greetings that made it above a head are remembered; the
            // rest are dropped.
            foreach (KeyValuePair<Citizens.Citizen, int> greeted in _greetPending)
            {
                if (greeted.Key == null)
                {
                    continue;
                }

                // A greeting counts as given only if it survived the cap above and the text now
                // shown is still the greeting itself. A greeting cut for room is not marked, so it
                // can be tried again.
                if (player != null && now.TryGetValue(greeted.Key, out string shown)
                    && _greeting.TryGetValue(greeted.Key, out string said) && shown == said)
                {
                    _greeted.Mark(greeted.Key.Id, player.GetPlayerID(), greeted.Value);
                    LastGreeting = said;
                    GreetingsShown++;
                    LogForPictures("greet", greeted.Key.CitizenName, "", said);
                    continue;
                }

                // Dropping the timer and text lets the settler fall through to greet or talk
                // afresh next refresh, instead of holding a greeting nobody saw.
                _greetUntil.Remove(greeted.Key);
                _greeting.Remove(greeted.Key);
            }
            // Pending greetings only last from the Talk call to this check within one refresh.
            _greetPending.Clear();

            // A chat line counts once: when it made it above a head and was not already there.
            foreach (KeyValuePair<Citizens.Citizen, (string Name, string Partner, string Said)> talked in _talkPending)
            {
                if (talked.Key != null && now.TryGetValue(talked.Key, out string put) && put == talked.Value.Said
                    && !(_shown.TryGetValue(talked.Key, out string before) && before == put))
                {
                    TalkShown++;
                    LastSpeaker = talked.Key;
                    LogForPictures("talk", talked.Value.Name, talked.Value.Partner, put);
                }
            }
            _talkPending.Clear();

            // Gone, or no longer worth their words.
            foreach (KeyValuePair<Citizens.Citizen, string> shown in _shown
                .Where(s => s.Key != null && !now.ContainsKey(s.Key)).ToList())
            {
                chat?.ClearNpcText(shown.Key.gameObject);
            }

            // A null check on chat is not needed here, because now only gets entries inside the
            // block that checked chat and player.
            foreach (KeyValuePair<Citizens.Citizen, string> word in now)
            {
                // A line the player had moved away from is still marked
                // shown here but gone from the dialog. Put it back.
                if (!_shown.TryGetValue(word.Key, out string was) || was != word.Value
                    || !chat.IsDialogVisible(word.Key.gameObject))
                {
                    chat.SetNpcText(word.Key.gameObject, AboveHead, 20f, 0f, "",
                        Localization.instance.Localize(word.Value), false);
                }
            }

            // _shown is rebuilt from now, so it always mirrors what this refresh put up.
            // HideOffScreen trims it between refreshes.
            _shown.Clear();
            foreach (KeyValuePair<Citizens.Citizen, string> word in now)
            {
                _shown[word.Key] = word.Value;
            }

            ShownCount = now.Count;
            if (now.Count > 0)
            {
                // LastWords is only updated when something is shown, so it keeps the old line when
                // now is empty.
                LastWords = Localization.instance.Localize(now.Values.Last());
            }

            // Greetings and timers of anyone no longer there.
            Forget(_greetUntil);
            Forget(_greeting);
            Forget(_talkNext);
            Forget(_talkUntil);
            Forget(_talkLine);
        }

        // Small talk: a greeting first, then lines near the speaker, a
        // beat apart.
        string Talk(Citizens.Citizen c, CitizenRecord record, float distance, Player player)
        {
            // The greeting first: short, it ends before small talk.
            float now = Time.time;
            // A fresh greeting holds for 4 s. During that time nothing else is said by this
            // settler.
            if (_greetUntil.TryGetValue(c, out float until) && now < until)
            {
                return _greeting[c];
            }

            // A resting settler does not get up to greet us.
            bool unwinding = VikingColonies.Core.HelpWords.IsResting(record.Status);
            // Without the environment or network, the day is 0, so greetings are kept as if on the
            // first day.
            int today = EnvMan.instance != null && ZNet.instance != null
                ? EnvMan.instance.GetDay(ZNet.instance.GetTimeSeconds()) : 0;
            // A resting settler skips the greeting but can still make small talk below.
            if (!unwinding && _greeted.ShouldGreet(
                    c.Id, player.GetPlayerID(), today, distance))
            {
                string greeting = string.Format(
                    Localization.instance.Localize("$vc_greet"), player.GetPlayerName());
                _greetUntil[c] = now + GreetSeconds;
                _greeting[c] = greeting;
                _greetPending[c] = today;
                return greeting;
            }

            // Small talk only close by, and only while the walker says
            // what they are doing.
            if (distance > TalkMetres
                || !ActivityWords.Decode(c.Doing, out string leisure, out string line, out string asking))
            {
                return "";
            }

            TalkContext context = Context(record, today);
            // The settler's trait and mood colour what is said, and so
            // does the time of day.
            context.Trait = c.TraitKind;
            if (ColonyConfig.Mood.Value)
            {
                context.Mood = c.MoodLevel;
            }
            context.Evening = leisure == ActivityWords.Token(Leisure.Evening);
            if (leisure == ActivityWords.Token(Leisure.Chat))
            {
                // Two by two: one asks, the other answers, a beat apart.
                // When the walker names the partner, the pair decides who
                // asks.
                int beat = (int)(WorldSeconds() / 5);
                // When the partner is named, both sides decide by their own Id and that name.
                // Otherwise they decide by record name and line, so the two ends of the pair must
                // come to opposite answers.
                bool asks = asking.Length > 0
                    ? ChatPairing.Asks(c.Id, asking)
                    : ChatPairing.Asks(record.Name, line);
                // Both partners share the same 5 s beat. The asker speaks only on even beats and
                // the other only on odd ones, so the two never talk at once. At beat 7, only the
                // one for whom asks is false speaks.
                if ((beat % 2 == 0) != asks)
                {
                    return "";
                }

                LastTalk = Say(context, SmallTalk.Seed(c.Id, beat));
                _talkPending[c] = (record.Name, line, LastTalk);
                return LastTalk;
            }

            // Away, or idle: one line for five seconds, then quiet for a
            // while.
            if (_talkUntil.TryGetValue(c, out float saidUntil) && now < saidUntil)
            {
                return _talkLine[c];
            }

            if (!_talkNext.TryGetValue(c, out float nextTime))
            {
                // Not straight away: the first line comes a little later.
                _talkNext[c] = now + UnityEngine.Random.Range(3f, 20f);
                return "";
            }

            if (now < nextTime)
            {
                return "";
            }

            // Two to four minutes between lines, stretched or shortened
            // by the settler's trait.
            _talkNext[c] = now + UnityEngine.Random.Range(120f, 240f)
                * VikingColonies.Core.Traits.TalkEvery(c.TraitKind);
            // The same 5 s beat seeds the line, so calls within one beat pick the same line for
            // this settler.
            string fact = Say(context, SmallTalk.Seed(c.Id, (int)(WorldSeconds() / 5)));
            // The line holds 5 s, then the settler is quiet until _talkNext.
            _talkUntil[c] = now + LineSeconds;
            _talkLine[c] = fact;
            TalkShown++;
            LastSpeaker = c;
            LogForPictures("talk", record.Name, "", fact);
            string saidLine = fact;
            LastTalk = saidLine;

            return saidLine;
        }

        // With the camera command on, every line said is logged too.
        // Off, this prints nothing.
        static void LogForPictures(string kind, string name, string partner, string line)
        {
            if (!CamCommand.IsOn)
            {
                return;
            }

            Log.Event(kind + ": " + name
                + (string.IsNullOrEmpty(partner) ? "" : " (" + partner + ")")
                + ": " + line);
        }

        /// <summary>
        /// A line above the head that needs no new wording: good or bad in the
        /// colony.
        /// </summary>
        static string MoodWords(Citizens.Citizen c, CitizenRecord record)
        {
            if (!ColonyConfig.Mood.Value || !record.HasColony)
            {
                return "";
            }
            // Only a mood worth a word is said.
            if (!MoodLevels.ShowsWords(c.MoodLevel))
            {
                return "";
            }

            // The worst reason behind the mood, in its own words. No
            // reason, no words. Only words with a {0} take its name.
            MoodReason? reason = MoodLevels.Worst(MoodLevels.Decode(record.WhyMood));
            // If no reason can be decoded, nothing is said even when the mood level would show
            // words.
            if (reason is null)
            {
                return "";
            }
            string words = Localization.instance.Localize(MoodLevels.WordsToken(reason.Value));
            // Only a token with a {0} placeholder is formatted. A malformed placeholder in a
            // translation falls back to the plain words instead of throwing.
            if (words.IndexOf("{0}", StringComparison.Ordinal) < 0)
            {
                return words;
            }
            try
            {
                return string.Format(words, reason.Value.Name);
            }
            catch (FormatException)
            {
                return words;
            }
        }

        /// <summary>
        /// Once every few minutes, different for each citizen and landing on no
        /// particular second, so the colony does not speak in a chorus every
        /// time the mood changes.
        /// </summary>
        static bool MoodWordsDue(Citizens.Citizen c) =>
            ((int)(WorldSeconds() / 6) + (SmallTalk.Seed(c.Id, 0) & 0x7fffffff)) % 10 == 0;

        static double WorldSeconds() =>
            ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : (double)Time.time;

        TalkContext Context(CitizenRecord record, int today)
        {
            // A colony without a town hall, or a hall without the module, gets an empty saga. That
            // empty saga is cached too, so the lookup is not repeated this refresh.
            if (!_sagas.TryGetValue(record.ColonyId, out SagaLog log))
            {
                ColonyBuilding hall = ColonyBuilding.FindTownHall(record.ColonyId);
                TownHallModule module = hall != null ? hall.GetComponent<TownHallModule>() : null;
                log = _sagas[record.ColonyId] = module != null ? module.Saga : new SagaLog();
            }

            TalkContext context = SmallTalk.FromSaga(log, today, record.Name);
            // Hunger is only counted where settlers eat, as in Refresh.
            context.Hungry = record.Hungry && VikingColonies.Colony.Creative.SettlersEat(record.ColonyId);
            context.Wet = EnvMan.IsWet();
            context.WaitStatus = record.Status ?? "";
            context.Jobless = !record.IsEmployed;
            context.Job = record.IsEmployed ? record.Job ?? "" : "";
            return context;
        }

        static string Say(TalkContext context, int seed)
        {
            // The random source is seeded, so the same seed always gives the same topic and line.
            System.Random random = new System.Random(seed);
            TalkLine line = SmallTalk.Line(
                SmallTalk.Topic(context, random.NextDouble),
                context.WaitStatus, random.Next(), context);
            string text = Localization.instance.Localize(line.Token);
            if (line.Arg.Length == 0)
            {
                return text;
            }

            // A translation whose placeholders do not match falls back to the unformatted text.
            try
            {
                return string.Format(text, Localization.instance.Localize(line.Arg));
            }
            catch (FormatException)
            {
                return text;
            }
        }

        /// <summary>
        /// Forget only drops destroyed citizens, which compare equal to null under Unity. Living
        /// settlers who walk away keep their timers.
        /// </summary>
        static void Forget<T>(Dictionary<Citizens.Citizen, T> map)
        {
            if (map.Count == 0)
            {
                return;
            }

            // The keys are copied before removal, because the dictionary cannot change while it is
            // being enumerated.
            foreach (Citizens.Citizen gone in map.Keys.Where(k => k == null).ToList())
            {
                map.Remove(gone);
            }
        }

        /// <summary>Tests only: the words above this citizen's head right now.</summary>
        internal static string ShownForTest(Citizens.Citizen c)
            => FindAnyObjectByType<SettlerWords>() is SettlerWords words && c != null
                && words._shown.TryGetValue(c, out string text) ? text : "";

        /// <summary>
        /// Tests only: refresh at once, instead of waiting for the timer.
        /// </summary>
        internal static void RefreshForTest()
        {
            // This does nothing when no SettlerWords exists in the scene.
            if (UnityEngine.Object.FindAnyObjectByType<SettlerWords>() is SettlerWords words)
            {
                words.Refresh();
            }
        }
    }
}
