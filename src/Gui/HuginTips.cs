/*
 * Keeps the colony's Hugin hints in a paced queue and passes them to the game's tutorial raven.
 * Callers and the Check methods offer hints through Show, ShowNear or ShowRepeating. These go
 * through Offer into the HuginPace queue, and s_where keeps a place for a hint when one is given.
 * Pace is called again and again: it drops hints that lapsed, were seen or stopped being true,
 * then hands at most one to Player.ShowTutorial. Harmony hooks on the raven and on
 * Player.SetSeenTutorial log lines, stamp s_lastSaidAt so the pause can be measured, clear
 * everything when a game starts, and add a tutorial text for every key in s_all. All state is
 * static and shared by these paths.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using VikingColonies.Buildings;
using VikingColonies.Citizens;
using VikingColonies.Colony;
using VikingColonies.Config;
using VikingColonies.Construction;
using VikingColonies.Core;

namespace VikingColonies.Gui
{
    /// <summary>
    /// The colony's hints, said by Hugin: offered tips are held and handed to the game's tutorial raven one
    /// at a time. A hint the player already saw (SetSeenTutorial remembers it) is not offered again.
    /// </summary>
    internal static class HuginTips
    {
        /// <summary>
        /// Tutorial keys for the hints. Each one must also appear in s_all, or it gets no tutorial
        /// text and is not recognised as ours in the raven's lines.
        /// </summary>
        public const string Colony = "vc_tip_colony", Builder = "vc_tip_builder", Needs = "vc_tip_needs", Worker = "vc_tip_worker";
        public const string Night = "vc_tip_night", Hunger = "vc_tip_hunger", Death = "vc_tip_death", FreeTime = "vc_tip_freetime", Evening = "vc_tip_evening";
        public const string Field = "vc_tip_field", Stock = "vc_tip_stock", Storehouse = "vc_tip_storehouse";
        public const string MeadHall = "vc_tip_meadhall", Kitchen = "vc_tip_kitchen", Mood = "vc_tip_mood", Trophy = "vc_tip_trophy", Idle = "vc_tip_idle";
        public const string Knocked = "vc_tip_knocked";
        public const string DoorSign = "vc_tip_doorsign";

        /// <summary>How near the player must be to the place a hint speaks of.</summary>
        private const float NearMetres = 40f;

        /// <summary>
        /// Every key we own. Unqueue(null) and OurLineWithHugin use it to pick our lines out of the
        /// raven's shared list, Registered checks it, and AddTexts creates a text for each entry,
        /// the step lines from StepLines included.
        /// </summary>
        private static readonly string[] s_all = new[]
        {
            Colony, Builder, Needs, Worker, Night, Hunger, Death, FreeTime, Evening, Field, Mood, Stock, Trophy, Storehouse,
            MeadHall, Kitchen, Idle, "vc_hugin_gear_broken", "vc_hugin_gear_level", "vc_hugin_gear_missing", Knocked, DoorSign,
        }.Concat(StepLines()).ToArray();

        /// <summary>The game's temporary Hugin lines, reached by reflection.</summary>
        private static readonly AccessTools.FieldRef<List<Raven.RavenText>> s_tempTexts = TempTextsRef();

        /// <summary>Hints held back until their moment.</summary>
        private static readonly VikingColonies.Core.HuginPace s_pace = new VikingColonies.Core.HuginPace();

        /// <summary>The place a held hint is about.</summary>
        private static readonly Dictionary<string, UnityEngine.Vector3> s_where = new Dictionary<string, UnityEngine.Vector3>();

        /// <summary>When the player last saw a hint, by the run's clock.</summary>
        private static double s_lastSaidAt = double.NegativeInfinity;

        /// <summary>Lines whose landing has been logged once.</summary>
        private static readonly HashSet<string> s_landingLogged = new HashSet<string>();

        /// <summary>Every tip any of our hooks was asked to say — there or not, on any run.</summary>
        internal static readonly HashSet<string> OfferedForTest = new HashSet<string>();

        /// <summary>The set of tips this player has already seen — Player keeps it private.</summary>
        private static readonly AccessTools.FieldRef<Player, HashSet<string>> s_heard = HeardRef();

        /// <summary>The words shown for repeating names, which change every day.</summary>
        private static readonly Dictionary<string, string> s_words = new Dictionary<string, string>();

        /// <summary>The day each repeating name last spoke, for the colony it was about.</summary>
        private static readonly Dictionary<string, int> s_repeatedOn = new Dictionary<string, int>();

        /// <summary>
        /// The intro hints walk through the guide, steps 1–7.
        /// </summary>
        private static IEnumerable<string> StepLines()
        {
            // Walks the enum from BuilderHut up to CampLevel2, the last step, inclusive, so this
            // relies on those steps being declared in that order.
            for (var s = StartStep.BuilderHut; s <= StartStep.CampLevel2; s++)
            {
                // Drops the first character of each step token, the same stripping CheckFirstSteps
                // uses, so both places produce the same key.
                yield return GuidedStart.LineToken(s).Substring(1);
            }
        }

        private static AccessTools.FieldRef<List<Raven.RavenText>> TempTextsRef()
        {
            // Every reader of s_tempTexts checks it for null, so failing to find the static list
            // only turns the raven checks off.
            try { return AccessTools.StaticFieldRefAccess<List<Raven.RavenText>>(AccessTools.Field(typeof(Raven), "m_tempTexts")); }
            catch (Exception) { return null; } // a game without the temporary lines has nothing of ours to clear
        }

        /// <summary>True when the tip is held by us or already with Hugin, so the same tip is offered once only.</summary>
        public static bool Queued(string tip) => s_pace.Holds(tip) || WithHugin(tip);

        /// <summary>True when a line with this key is in the game's temporary lines.</summary>
        private static bool WithHugin(string tip)
        {
            // With no reachable list, nothing counts as with Hugin, and only our own hold makes a
            // tip Queued.
            var lines = s_tempTexts == null ? null : s_tempTexts();
            return lines != null && lines.Any(t => t != null && t.m_key == tip);
        }

        /// <summary>
        /// Drop one hint that hasn't been shown yet — or every one of ours, with no name given (a new run).
        /// Returns how many went.
        /// </summary>
        public static int Unqueue(string tip = null)
        {
            // The count adds the held hint or hints dropped here to the raven lines removed below.
            // With no name, every held hint and every line whose key is in s_all goes, but lines
            // of the game's own are kept.
            var dropped = 0;
            if (tip == null)
            {
                // The places are cleared with the queue so no stale place outlives its hint.
                dropped = s_pace.Clear();
                s_where.Clear();
            }
            else if (DropHeld(tip))
            {
                dropped = 1;
            }
            var lines = s_tempTexts == null ? null : s_tempTexts();
            // RemoveAll returns how many lines it took out. With no reachable list, only the held
            // hints count.
            return dropped + (lines?.RemoveAll(t => t != null && t.m_key != null && (tip == null ? s_all.Contains(t.m_key) : t.m_key == tip)) ?? 0);
        }

        /// <summary>Drop one held hint, with the place it is meant for.</summary>
        private static bool DropHeld(string tip)
        {
            // The place is removed even when the pace no longer holds the hint, so s_where never
            // keeps an entry for a dropped key.
            s_where.Remove(tip);
            return s_pace.Remove(tip);
        }

        /// <summary>A line of ours the player hasn't seen is with Hugin right now.</summary>
        private static bool OurLineWithHugin(Player player)
        {
            var lines = s_tempTexts == null ? null : s_tempTexts();
            // A line the player has already seen does not count, so a leftover seen line never
            // blocks the next hint.
            return lines != null && lines.Any(t => t != null && t.m_key != null && s_all.Contains(t.m_key) && !player.HaveSeenTutorial(t.m_key));
        }

        /// <summary>When this world's run is here — the game's own second count (computed, saved nowhere).</summary>
        private static double Now()
        {
            // Uses the world's network time when a world is up and Unity's time otherwise, so
            // s_lastSaidAt is only comparable within one run. The reset below deals with going
            // back to an earlier time.
            return ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : Time.time;
        }

        /// <summary>
        /// Drops held hints that lapsed, were seen or no longer hold, hands one to Hugin if its moment is
        /// right, and says in the log why the rest wait.
        /// </summary>
        public static void Pace()
        {
            var player = Player.m_localPlayer;
            if (player == null) { return; }
            // Switching the option off empties our queue at the next call. Lines already handed to
            // the raven stay.
            if (!ColonyConfig.HuginTips.Value)
            {
                s_pace.Clear();
                s_where.Clear();
                return;
            }
            var now = Now();
            if (s_lastSaidAt > now) // a reloaded earlier run: its clock is behind this one's
            {
                s_lastSaidAt = double.NegativeInfinity;
            }
            if (!Raven.m_tutorialsEnabled) // the game withdrew Hugin: only let lapsed hints go, quietly
            {
                foreach (var key in s_pace.Lapse(now, false))
                {
                    s_where.Remove(key);
                }
                return;
            }
            // Lapsed hints go first, then seen ones, then stale ones, all before Next chooses, so
            // Next can never pick a hint that should already be gone.
            foreach (var key in s_pace.Lapse(now, true))
            {
                s_where.Remove(key);
                LogPace("vc_hugin: dropped (waited 10 minutes)", key);
            }
            // ToList copies the keys first, because DropHeld changes the held collection while
            // this loop runs. The same holds for the stale loop below.
            foreach (var key in s_pace.Held.Where(player.HaveSeenTutorial).ToList())
            {
                DropHeld(key);
            }
            // Position, hall, permission and night are read once per call and captured by
            // SituationFor, so every key is judged against the same moment.
            var me = player.transform.position;
            var hall = StepsHall(me);
            // Being inside a hall's perk radius is not enough: the local player must also be
            // allowed to manage that colony.
            var inColony = hall != null && ColonyPermissions.LocalMayManage(hall);
            var night = EnvMan.instance != null && EnvMan.IsNight();
            // If what the hint was about is no longer true, drop it; Stale/Sayable
            // share one situation so this and the speak test below cannot disagree.
            VikingColonies.Core.PaceSituation SituationFor(string key)
            {
                var hasPlace = s_where.TryGetValue(key, out var place);
                return new VikingColonies.Core.PaceSituation
                {
                    HasPlace = hasPlace,
                    NearPlace = hasPlace && Vector3.Distance(me, place) <= NearMetres,
                    InColony = inColony,
                    Night = night,
                    ColonyHasBuilderHut = key == Builder && hasPlace && ColonyHasBuilderHut(place),
                };
            }
            foreach (var key in s_pace.Held.Where(k => HuginPace.Stale(k, SituationFor(k))).ToList())
            {
                if (DropHeld(key))
                {
                    LogPace("vc_hugin: dropped (no longer true)", key);
                }
            }
            // Next gets whether an unseen line of ours is already with the raven and when the last
            // hint was said, and returns at most one key, or null when nothing may speak now.
            var tip = s_pace.Next(now, OurLineWithHugin(player), s_lastSaidAt, key =>
                HuginPace.Sayable(key, SituationFor(key)));
            if (tip != null)
            {
                s_where.Remove(tip); // spoken; Offer puts it back, with this place, if it holds again
                // This must come before ShowTutorial so the tutorial text already holds the day's
                // words when the game reads it.
                WordsFor(tip);      // a repeating hint gets the words it was offered with
                player.ShowTutorial(tip);
            }
            // Why each held hint waits right now, with how many lines are waiting.
            foreach (var waiting in s_pace.NewWaits(now, OurLineWithHugin(player), s_lastSaidAt, key =>
                HuginPace.Sayable(key, SituationFor(key))))
            {
                Log.Event(string.Format("vc_hugin: waits {0} ({1}; {2}; {3} waiting)",
                    waiting.Key, WaitWords(waiting.Value), When(), Waiting()));
            }
        }

        /// <summary>Words for each reason a held hint waits.</summary>
        private static string WaitWords(PaceWait why)
        {
            switch (why)
            {
                case PaceWait.OurLineWithHugin: return "a line of ours is with Hugin";
                case PaceWait.Pause: return "the pause";
                case PaceWait.PlayerAway: return "not here or now";
                // Any other wait reason is logged with empty words.
                default: return "";
            }
        }

        private static bool ColonyHasBuilderHut(Vector3 at)
        {
            // The hall is looked up at the hint's place, not at the player. A valid builder_hut of
            // that colony counts here whether or not its construction is finished, unlike in
            // StepFacts.
            var hall = StepsHall(at);
            return hall != null && ColonyBuilding.All.Any(b => b != null && b.IsValid && b.TypeId == "builder_hut" && b.ColonyId == hall.ColonyId);
        }

        /// <summary>How many lines are with Hugin that the player has not seen yet.</summary>
        public static int Waiting()
        {
            var lines = s_tempTexts == null ? null : s_tempTexts();
            var player = Player.m_localPlayer;
            if (lines != null)
            {
                // A line with no key, or any line when there is no local player, counts as unseen.
                return lines.Count(t => t != null && (player == null || string.IsNullOrEmpty(t.m_key) || !player.HaveSeenTutorial(t.m_key)));
            }
            return 0;
        }

        /// <summary>The run's day and time of day, for saying how far along a wait is — question marks with no world.</summary>
        private static string When()
        {
            if (EnvMan.instance == null || ZNet.instance == null)
            {
                return "day ? ?";
            }
            // For example, on day 12 at a fraction of 0.4321 this gives "day 12 0.43". The
            // invariant culture keeps the decimal point the same whatever the system locale.
            return "day " + EnvMan.instance.GetDay(ZNet.instance.GetTimeSeconds())
                + " " + EnvMan.instance.GetDayFraction().ToString("0.00", CultureInfo.InvariantCulture);
        }

        /// <summary>One line per hint leaving or landing.</summary>
        internal static void LogPace(string what, string key)
        {
            if (string.IsNullOrEmpty(key))
            {
                return;
            }
            // A key outside s_all gets " (the game's)" after it. For example: "vc_hugin: said
            // vc_tip_night (day 3 0.50; 1 waiting)".
            Log.Event(string.Format("{0} {1}{2} ({3}; {4} waiting)",
                what, key, s_all.Contains(key) ? "" : " (the game's)", When(), Waiting()));
        }

        /// <summary>Lets each line's landing be logged once more.</summary>
        internal static void ForgetLandings()
        {
            s_landingLogged.Clear();
        }

        /// <summary>True once the game's tutorial registry holds every one of our tips.</summary>
        public static bool Registered
        {
            get
            {
                if (Tutorial.instance == null)
                {
                    return false;
                }
                // Stops at the first key with no text. Because AddTexts adds any that are missing,
                // this becomes true once the registry has gone through Tutorial.Awake with our
                // hook.
                foreach (var name in s_all)
                {
                    bool have = Tutorial.instance.m_texts.Any(t => t != null && t.m_name == name);
                    if (!have)
                    {
                        return false;
                    }
                }
                return true;
            }
        }

        /// <summary>Every tip of ours.</summary>
        public static IEnumerable<string> All => s_all;

        /// <summary>
        /// Hugin speaks, once per player. Everything said is offered; the speak box shows one thing at its
        /// own pace, the rest wait at ours. A tip the player has already seen (saved in save.fch, so the
        /// offer is safe on every run) is not queued — but an offer is still counted.
        /// </summary>
        public static void Show(string tip) { Offer(tip, null); }

        /// <summary>
        /// Like Show, but only when the player is near the place the hint is about — Hugin flies between
        /// colonies, and a player with more than one shouldn't hear about a far one.
        /// </summary>
        public static void ShowNear(Vector3 where, string tip)
        {
            // A far offer is dropped before Offer is reached, so it is neither queued nor added to
            // OfferedForTest.
            if (Player.m_localPlayer != null && Vector3.Distance(Player.m_localPlayer.transform.position, where) <= NearMetres)
            {
                Offer(tip, where);
            }
        }

        /// <summary>For the offline harness — what the previous offers left behind says nothing about this one.</summary>
        internal static void ForgetOffersForTest()
        {
            OfferedForTest.Clear();
        }

        /// <summary>
        /// Everything that queues a hint goes through here. It records the offer, then accepts the
        /// tip only if the player exists, tips are on, the tip is unseen, and it is neither held
        /// nor with Hugin.
        /// </summary>
        private static void Offer(string tip, Vector3? where)
        {
            // Recorded before any check, so refused offers still show up here.
            OfferedForTest.Add(tip);
            var player = Player.m_localPlayer;
            if (player == null || !ColonyConfig.HuginTips.Value || player.HaveSeenTutorial(tip) || Queued(tip))
            {
                return;
            }
            // The pace may refuse the tip as well. In that case no place is stored.
            if (!s_pace.Offer(tip, Now()))
            {
                return;
            }
            if (where.HasValue)
            {
                // A hint offered without a place keeps no entry here, and SituationFor then
                // reports HasPlace false for it.
                s_where[tip] = where.Value;
            }
        }

        /// <summary>A seen-once set that can be reached, or null (a game without it loses nothing).</summary>
        private static AccessTools.FieldRef<Player, HashSet<string>> HeardRef()
        {
            // A private field of Player, reached by name. When it cannot be found, the field ref
            // is null and ShowRepeating skips unmarking the tip as seen.
            try { return AccessTools.FieldRefAccess<Player, HashSet<string>>("m_shownTutorials"); }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// Hugin says a thing whose words change each time it is spoken — not once, but once an in-game day
        /// for each colony and <see cref="GearWords"/> name. The words given here are set on the
        /// tutorial text when Pace shows it.
        /// </summary>
        public static void ShowRepeating(string tip, string colonyId, string words)
        {
            OfferedForTest.Add(tip);
            var player = Player.m_localPlayer;
            // There is no HaveSeenTutorial check here: a repeating tip is allowed to be said
            // again, but only if GearWords says it repeats.
            if (player == null || !ColonyConfig.HuginTips.Value || !GearWords.Repeats(tip) || Queued(tip))
            {
                return;
            }
            // Without a world the day is 0, so a repeating tip then speaks at most once for each
            // colony until a world gives real days.
            var day = EnvMan.instance != null && ZNet.instance != null ? EnvMan.instance.GetDay(ZNet.instance.GetTimeSeconds()) : 0;
            // One entry per colony and tip. For example, colony "c1" and tip
            // "vc_hugin_gear_broken" make "c1|vc_hugin_gear_broken". A second call on the same day
            // returns early, and a call on the next day goes through. Queued still checks only the
            // tip, so one colony's turn can hold back another's.
            var key = colonyId + "|" + tip;
            if (s_repeatedOn.TryGetValue(key, out var said) && said == day)
            {
                return;
            }
            // The day is stamped before Offer runs, so an offer the pace refuses still uses up
            // that day's turn.
            s_repeatedOn[key] = day;
            // Unmark it as seen, so the day's new words may be said again.
            if (s_heard != null)
            {
                s_heard(player)?.Remove(tip);
            }
            // Only one text is kept per tip, so the last words offered win, whichever colony they
            // are for. Null becomes empty, and WordsFor leaves the game's text alone for empty
            // words.
            s_words[tip] = words ?? "";
            Offer(tip, null);
        }

        /// <summary>The words the player is about to hear win over the game's.</summary>
        private static void WordsFor(string tip)
        {
            if (!s_words.TryGetValue(tip, out var words) || Tutorial.instance == null)
            {
                return;
            }
            var text = Tutorial.instance.m_texts.FirstOrDefault(t => t != null && t.m_name == tip);
            if (text != null && words.Length > 0)
            {
                // This overwrites the shared tutorial text itself, so the words stay until a later
                // WordsFor replaces them.
                text.m_text = words;
            }
        }
        /// <summary>
        /// Near a hall the player may manage, with a trophy for its next level in the bags: the trophy
        /// hint, once per player.
        /// </summary>
        public static void CheckTrophy()
        {
            var player = Player.m_localPlayer;
            if (player == null || !ColonyConfig.HuginTips.Value || !Raven.m_tutorialsEnabled || !ColonyConfig.HallLevels.Value
                || player.HaveSeenTutorial(Trophy) || Queued(Trophy))
            {
                return;
            }
            var me = player.transform.position;
            // Picks the nearest hall within a fixed 100 m, not NearMetres and not the hall's perk
            // radius.
            var hall = ColonyBuilding.TownHalls().Where(h => Vector3.Distance(h.transform.position, me) <= 100f).OrderBy(h => Vector3.Distance(h.transform.position, me)).FirstOrDefault();
            if (hall == null || !ColonyPermissions.LocalMayManage(hall))
            {
                return;
            }
            // Looks at the trophies for the level after the hall's current one. Any one of them in
            // the inventory is enough to offer the hint.
            var next = TownHallLevels.TrophiesFor(hall.Level + 1);
            bool has = next.Any(t => player.GetInventory().GetItem(t, -1, true) != null);
            if (has)
            {
                Show(Trophy);
            }
        }

        /// <summary>
        /// Offers the guide line for the first unfinished founding step of the colony whose perk
        /// radius the player stands in, after first dropping the queued lines of steps that are
        /// already done.
        /// </summary>
        public static void CheckFirstSteps()
        {
            var player = Player.m_localPlayer;
            if (player == null || !ColonyConfig.HuginTips.Value || !Raven.m_tutorialsEnabled)
            {
                return;
            }
            var hall = StepsHall(player.transform.position);
            if (hall == null || !ColonyPermissions.LocalMayManage(hall))
            {
                return;
            }
            var facts = StepFacts(hall);
            // Drop the queued lines of steps already done.
            foreach (var line in GuidedStart.StaleLines(facts))
            {
                // Unqueue returns more than 0 only when something was actually held or with Hugin,
                // so only real drops are logged.
                if (Unqueue(line.Substring(1)) > 0)
                {
                    LogPace("vc_hugin: dropped (its step is done)", line.Substring(1));
                }
            }
            // The guide reads from where the colony is: the first step not done, by its own test.
            var step = GuidedStart.Next(facts);
            // The second argument is whether the Colony hint was already seen or is queued.
            // LineToken uses it to choose the token.
            var next = GuidedStart.LineToken(step,
                player.HaveSeenTutorial(Colony) || Queued(Colony));
            if (next.Length == 0)
            {
                return; // no line for this step
            }
            var tip = next.Substring(1);
            // With every step done, the line is said only to a player who already heard another step's line.
            if (step == StartStep.None && !StepLines().Any(l => l != tip && player.HaveSeenTutorial(l)))
            {
                return;
            }
            Show(tip);
        }

        /// <summary>The nearest hall whose perk radius reaches this point.</summary>
        internal static ColonyBuilding StepsHall(Vector3 me)
        {
            // Each hall is tested against its own perk radius at its level, so a higher-level hall
            // reaches further. When radii overlap, the nearest hall wins. When none reaches, the
            // result is null.
            return ColonyBuilding.TownHalls()
                .Where(h => Vector3.Distance(h.transform.position, me) <= HallRules.PerksAt(h.Level).Radius)
                .OrderBy(h => Vector3.Distance(h.transform.position, me))
                .FirstOrDefault();
        }

        /// <summary>What the guide needs to know of a hall's colony.</summary>
        internal static StartFacts StepFacts(ColonyBuilding hall)
        {
            var colony = hall.ColonyId;
            // Only valid buildings of this colony with a ConstructionModule that reports them
            // built count. A building still under construction does not count.
            var built = ColonyBuilding.All.Where(b => b != null && b.IsValid && b.ColonyId == colony
                && b.GetComponent<ConstructionModule>() is ConstructionModule construction && construction.IsBuilt).ToList();
            var townHall = hall.GetComponent<TownHallModule>();
            return new StartFacts
            {
                HasCamp = townHall != null && townHall.Founded,
                BuiltBuilderHut = built.Any(b => b.TypeId == "builder_hut"),
                HasWorker = Citizen.All.Any(c => c != null && c.Record.ColonyId == colony && GuidedStart.CountsAsWorker(c.Record.Job)),
                BuiltLonghouse = built.Any(b => b.TypeId == "longhouse"),
                BuiltWatchtower = built.Any(b => b.TypeId == "watchtower"),
                CampFood = townHall != null ? townHall.Needs().Food : 0,
                FoodEach = townHall != null ? townHall.NewcomerRules.FoodEach : 1,
                CampLevel = hall.Level,
                LevelsOn = ColonyConfig.HallLevels.Value,
                SettlersEat = Creative.SettlersEat(colony),
            };
        }

        public static void CheckNight()
        {
            var player = Player.m_localPlayer;
            if (player == null || EnvMan.instance == null || !ColonyConfig.HuginTips.Value || !Raven.m_tutorialsEnabled
                || !EnvMan.IsNight() || player.HaveSeenTutorial(Night) || Queued(Night))
            {
                return;
            }
            var me = player.transform.position;
            // Takes the nearest hall at any distance. TipRules then decides, using the distance
            // and that hall's perk radius, whether the player is near enough.
            var hall = ColonyBuilding.TownHalls().OrderBy(h => Vector3.Distance(h.transform.position, me)).FirstOrDefault();
            if (hall == null)
            {
                return;
            }
            // Only if someone actually lives here — an empty hall's colony isn't worth a hint.
            var hasSettlers = Citizen.All.Any(c => c != null && c.Record.ColonyId == hall.ColonyId);
            // The perk radius is a hall stat.
            float perkRadius = HallRules.PerksAt(hall.Level).Radius;
            // The settler count is only ever passed as 1 or 0, which tells TipRules whether anyone
            // lives there.
            bool nearColony = VikingColonies.Core.TipRules.NightNearColony(EnvMan.IsNight(), Vector3.Distance(hall.transform.position, me), perkRadius, hasSettlers ? 1 : 0);
            if (nearColony)
            {
                Show(Night);
            }
        }

        [HarmonyPatch]
        private static class PaceQueuedHook
        {
            /// <summary>Logs each line newly handed to Hugin.</summary>
            [HarmonyPatch(typeof(Raven), nameof(Raven.AddTempText))]
            [HarmonyPrefix]
            private static void Queued(string key, out bool __state)
            {
                // Evaluated before AddTempText runs, because afterwards the key is with Hugin and
                // Queued would be true. The method's own name hides HuginTips.Queued, so the call
                // is written out in full.
                __state = key != null && key.Length > 0 && !HuginTips.Queued(key);
            }

            [HarmonyPatch(typeof(Raven), nameof(Raven.AddTempText))]
            [HarmonyPostfix]
            private static void QueuedAfter(string key, bool __state)
            {
                if (__state)
                {
                    LogPace("vc_hugin: queued", key);
                }
            }
        }

        /// <summary>When Hugin lands with a line — the wait the player feels runs to the landing.</summary>
        [HarmonyPatch]
        private static class PaceLandsHook
        {
            [HarmonyPatch(typeof(Raven), "Spawn")]
            [HarmonyPrefix]
            private static void Lands(Raven __instance, out UnityEngine.Vector3 __state)
            {
                // Records where the raven stood before Spawn, so the postfix can tell whether it
                // actually moved to land.
                __state = __instance.transform.position;
            }

            [HarmonyPatch(typeof(Raven), "Spawn")]
            [HarmonyPostfix]
            private static void LandsAfter(Raven __instance, Raven.RavenText text, UnityEngine.Vector3 __state)
            {
                // Logs only a text that is not static, has a key, comes with a raven that changed
                // position during Spawn, and whose key is seen here for the first time since
                // ForgetLandings last ran.
                if (text != null && !text.m_static && __instance.transform.position != __state
                    && !string.IsNullOrEmpty(text.m_key) && s_landingLogged.Add(text.m_key))
                {
                    LogPace("vc_hugin: lands with", text.m_key);
                }
            }
        }

        /// <summary>When a hint is said — every one, ours and the game's: the pause runs from the last one.</summary>
        [HarmonyPatch]
        private static class PaceSaidHook
        {
            [HarmonyPatch(typeof(Player), nameof(Player.SetSeenTutorial))]
            [HarmonyPrefix]
            private static void Heard(Player __instance, string name, out bool __state)
            {
                // Decided before SetSeenTutorial marks the name. Only the local player's first
                // hearing of a name counts, so repeated calls never restart the pause.
                __state = __instance == Player.m_localPlayer && !string.IsNullOrEmpty(name)
                    && !__instance.HaveSeenTutorial(name);
            }

            [HarmonyPatch(typeof(Player), nameof(Player.SetSeenTutorial))]
            [HarmonyPostfix]
            private static void HeardAfter(string name, bool __state)
            {
                if (!__state)
                {
                    return;
                }
                // The pause that Next measures runs from here, and this covers the game's own
                // hints as well as ours.
                s_lastSaidAt = Now();
                LogPace("vc_hugin: said", name);
            }
        }

        /// <summary>A new run: the game empties the lines when it starts, so the queue is dropped with them.</summary>
        [HarmonyPatch]
        private static class ClearQueuedHook
        {
            [HarmonyPatch(typeof(Game), "Start")]
            [HarmonyPostfix]
            private static void ClearQueued()
            {
                // Runs after Game.Start. This drops our held hints and any of our lines still in
                // the raven's list, then resets the clock so the first hint of the run does not
                // wait for an old pause.
                Unqueue(null);
                s_lastSaidAt = double.NegativeInfinity;
            }
        }

        /// <summary>Adds a tutorial text for each of our tips the game doesn't have yet.</summary>
        [HarmonyPatch]
        private static class AddTextsHook
        {
            [HarmonyPatch(typeof(Tutorial), "Awake")]
            [HarmonyPostfix]
            private static void AddTexts(Tutorial __instance)
            {
                // A tutorial without a text list is left alone, and Registered then stays false
                // for it.
                if (__instance == null || __instance.m_texts == null)
                {
                    return;
                }
                foreach (var name in s_all)
                {
                    bool has = __instance.m_texts.Any(t => t != null && t.m_name == name);
                    if (!has)
                    {
                        // The topic, label and text are "$" tokens built from the name, which the
                        // game's localization turns into words. WordsFor may later replace m_text.
                        __instance.m_texts.Add(new Tutorial.TutorialText
                        {
                            m_name = name,
                            m_topic = "$" + name + "_topic",
                            m_label = "$" + name + "_topic",
                            m_text = "$" + name,
                            // So it can never fire on its own — Hugin only speaks what we ask for.
                            m_globalKeyTrigger = "",
                            m_tutorialTrigger = "",
                        });
                    }
                }
            }
        }
    }
}
