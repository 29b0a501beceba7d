/*
 * Puts one line above each settler within 15 m of the local player, refreshed every two seconds.
 * Each settler's line is picked by rank: a victory or Yule toast first, then a need, then an
 * unhappy mood, then small talk. The result is cut to the eight nearest on screen, with needs
 * ahead of talk, and handed to the game's chat bubbles. The maps kept between refreshes record
 * what is up, how long a talk line may stay, greetings, and two-settler exchanges tracked by beat
 * and slot. A faster 0.25 s clock takes down bubbles of settlers who left the screen, and static
 * counters, `WhyFor` and the test hooks report what was shown and why.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using VikingColonies.AI;
using VikingColonies.Buildings;
using VikingColonies.Citizens;
using VikingColonies.Colony;
using VikingColonies.Config;
using VikingColonies.Core;
using VikingColonies.DevTools;

namespace VikingColonies.Gui;

/// <summary>
/// Settlers say what they need above their heads — "I'm hungry", "I need food", "I need a bed",
/// "I need something to do" — so the player sees it without standing over them. It uses the
/// game's own speech bubble. Greetings, toasts and small talk between two settlers go up
/// the same way, the nearest few at once.
/// </summary>
internal sealed class SettlerWords : MonoBehaviour {
    /// <summary>
    /// The `Last*` values start empty and are only ever overwritten, never cleared, so each holds
    /// the most recent value of its kind across refreshes.
    /// </summary>
    public static string LastWords { get; private set; } = "";
    public static string LastTalk { get; private set; } = "";
    public static string LastGreeting { get; private set; } = "";
    public static string LastAnswer { get; private set; } = "";
    public static string LastLineGesture { get; private set; } = "";

    /// <summary>When each settler last made a gesture to a line.</summary>
    private static readonly Dictionary<Citizen, float> s_gesturedAt = new();

    /// <summary>
    /// True while `seconds` have not passed since the stamp. After `KeepStill` at t=100 the stamp
    /// is 110, so `GesturedWithin(c, 3)` is true at 105 (-5 &lt; 3) and at 112 (2 &lt; 3), and
    /// false from 113.
    /// </summary>
    internal static bool GesturedWithin(Citizen c, float seconds) =>
        c != null && s_gesturedAt.TryGetValue(c, out float t) && Time.time - t < seconds;
    /// <summary>
    /// Stays empty when `Play` refuses the gesture, even if the answer asked for one.
    /// </summary>
    public static string LastAnswerGesture { get; private set; } = "";
    /// <summary>
    /// The gesture the answer <i>asked</i> for — recorded whether or not it was played,
    /// so a run can tell a line that has no gesture from one refused a body.
    /// </summary>
    public static string LastAnswerWanted { get; private set; } = "";
    /// <summary>Whether the last answerer stood still in the chat when the answer went up.</summary>
    public static bool LastAnswerStanding { get; private set; }

    /// <summary>True while a settler has arrived at a chat and strikes no other pose.</summary>
    private static bool StandingInChat(Citizen c) {
        // Both components must exist. A settler who has arrived at a chat but is in any pose other
        // than `None` reads as not standing.
        FreeTimeRoutine ft = c != null ? c.GetComponent<CitizenAI>()?.FreeTimeState : null;
        SettlerPose pose = c != null ? c.GetComponent<SettlerPose>() : null;
        return ft != null && ft.Doing == Leisure.Chat && ft.Arrived
            && pose != null && pose.Current == SettlerPose.Kind.None;
    }

    /// <summary>
    /// Returns false without touching any state when the settler is missing, the gesture is empty,
    /// or the settler is not standing in a chat. Callers use the result to tell a played gesture
    /// from a refused one.
    /// </summary>
    private static bool Play(Citizen c, string gesture) {
        if (c == null || string.IsNullOrEmpty(gesture) || !StandingInChat(c)) {
            return false;
        }
        c.GetComponent<SettlerPose>().Gesture(gesture);
        // Destroyed settlers compare equal to null in Unity. The map is swept only once it holds
        // more than 100 entries, so its growth stays bounded without a scan on every gesture.
        if (s_gesturedAt.Count > 100) {
            foreach (Citizen gone in s_gesturedAt.Keys.Where(k => k == null).ToList()) {
                s_gesturedAt.Remove(gone);
            }
        }
        // Stamped after the sweep, so the settler who just gestured is never removed by it.
        s_gesturedAt[c] = Time.time;
        LineGesturesShown++;
        LastLineGesture = gesture;
        return true;
    }

    /// <summary>
    /// Counts a settler as gesturing for a while longer, so they hold still through
    /// the exchange.
    /// </summary>
    private static void KeepStill(Citizen c) {
        // Stamps a time TalkMetres (10) seconds ahead of the clock, so `GesturedWithin` reads true
        // for that whole stretch and then for its own window after it.
        if (c != null) {
            s_gesturedAt[c] = Time.time + TalkMetres;
        }
    }

    /// <summary>
    /// After a boss falls: the settlers nearest the hero call out on the way home, and on
    /// the toast day the settler who raises the cup toasts Odin, then the hero (by name,
    /// or as chieftain) and the fallen foe.
    /// </summary>
    internal static string VictoryWords(Citizen c) {
        // Returns nothing unless the colony's victory is in its Home phase. Two windows can give
        // words: a short call right after the return, and cups on the toast day.
        VictoryState v = TownHallModule.VictoryOf(c.ColonyId);
        if (v == null || v.Phase != VictoryPhase.Home || EnvMan.instance == null) {
            return "";
        }
        Localization loc = Localization.instance;
        string feared = loc.Localize(v.Boss);
        double age = TownHallModule.WorldNow - v.HomeTime;
        // During the first 8 world seconds after `HomeTime`, for example from 1000 to before 1008,
        // the three settlers nearest the hero call out. The check `age >= 0` rejects a clock that
        // reads earlier than `HomeTime`.
        if (v.HomeTime > 0 && age >= 0 && age < 8d) {
            Player hero = TownHallModule.HeroOf(v);
            if (hero != null && NearestToHero(hero, c.ColonyId).Contains(c)) {
                string call = Victory.CallLine(c.Id, v.HomeTime);
                // Only the second call line takes the boss's name as an argument; the other calls
                // are localized as they are.
                return call == "$vc_victory_call_2"
                    ? Words.Format(call, feared)
                    : loc.Localize(call);
            }
        }
        int day = EnvMan.instance.GetDay(TownHallModule.WorldNow);
        // Only the settler chosen to raise the cup on the toast day speaks past this point.
        if (v.ToastDay != day || v.Raiser != c.Id) {
            return "";
        }
        double at = EnvMan.instance.GetDayFraction();
        // The Odin toast fills the stretch between fractions 0.3 and 0.5 of the day. The hero
        // toast fills 0.5 to 0.7, both as mapped by `Cups.At`. Outside them the raiser says
        // nothing.
        if (at >= Cups.At(0.3f) && at < Cups.At(0.5f)) {
            return loc.Localize("$vc_toast_odin");
        }
        if (at >= Cups.At(0.5f) && at < Cups.At(0.7f)) {
            // An empty hero name gives the chieftain form of the toast.
            return v.Name.Length > 0
                ? Words.Format("$vc_toast_named", v.Name, feared)
                : Words.Format("$vc_toast_chieftain", feared);
        }
        return "";
    }

    /// <summary>
    /// The Yule night: the settler who raises the cups toasts Odin, the year, the named
    /// dead a few at a time, and closes with a skål.
    /// </summary>
    internal static string YuleWords(Citizen c) {
        if (c == null || EnvMan.instance == null) {
            return "";
        }
        YuleState y = TownHallModule.YuleOf(c.ColonyId);
        int day = EnvMan.instance.GetDay(TownHallModule.WorldNow);
        // `&&` binds tighter than `||`, so a negative `CupsDay` allows any day, while a set
        // `CupsDay` must be today.
        if (y == null || y.Raiser != c.Id || Yule.NightOf(y, day) == 0
            || y.CupsDay >= 0 && y.CupsDay != day) {
            return "";
        }
        var minni = new List<string>();
        // Three names a line.
        for (int i = 0; i < y.Named.Count; i += 3) {
            List<string> heard = y.Named.Skip(i).Take(3)
                .Select(k => TownHallModule.YuleLabel(c.ColonyId, k))
                .Where(t => t.Length > 0)
                .ToList();
            minni.Add(heard.Count > 0
                ? Words.Format("$vc_yule_minni", Words.Join(heard))
                : Localization.instance.Localize("$vc_yule_minni_others"));
        }
        // Guarantees at least one minni line, so the `Minni1` case always has `minni[0]` to
        // return.
        if (minni.Count == 0) {
            minni.Add(Localization.instance.Localize("$vc_yule_minni_none"));
        }
        // A trailing "others" line is added whenever `Others` is above zero, even when named lines
        // exist.
        if (y.Others > 0) {
            minni.Add(Localization.instance.Localize("$vc_yule_minni_others"));
        }
        // The line count is passed so the cup picker can fit the night to it. Only the first three
        // minni lines can ever be returned here, and `Minni2` and `Minni3` give nothing when the
        // list is shorter.
        switch (Cups.YuleLineAt(EnvMan.instance.GetDayFraction(), minni.Count)) {
            case Cups.YuleCup.Odin:
                return Localization.instance.Localize("$vc_yule_cup_odin");
            case Cups.YuleCup.Year:
                return Localization.instance.Localize("$vc_yule_cup_year");
            case Cups.YuleCup.Minni1:
                return minni[0];
            case Cups.YuleCup.Minni2:
                return minni.Count > 1 ? minni[1] : "";
            case Cups.YuleCup.Minni3:
                return minni.Count > 2 ? minni[2] : "";
            case Cups.YuleCup.Skal:
                return Localization.instance.Localize("$vc_yule_skal");
            default:
                return "";
        }
    }

    /// <summary>The colony's settlers near the hero, nearest first.</summary>
    private static List<Citizen> NearestToHero(Player hero, string colony) {
        Vector3 at = hero.transform.position;
        // Keeps the colony's settlers within 30 m of the hero. Ties in distance are broken by
        // ordinal `Id`, so the same three come out on every refresh.
        return Citizen.All
            .Where(o => o != null && o.ColonyId == colony && Vector3.Distance(o.transform.position, at) <= 30f)
            .OrderBy(o => Vector3.Distance(o.transform.position, at))
            .ThenBy(o => o.Id, StringComparer.Ordinal)
            .Take(3)
            .ToList();
    }

    private void Refresh() {
        // Reactions owed from the last answer play now.
        foreach (KeyValuePair<Citizen, string> owed in _reactions) {
            Play(owed.Key, owed.Value);
        }
        _reactions.Clear();
        Chat chat = Chat.instance;
        Player player = Player.m_localPlayer;
        // `now` is this refresh's line per settler. `needs` holds settlers whose line outranks
        // talk at the cap. `kinds` holds the bubble kind of non-talk lines; a settler missing from
        // it is treated as Talk.
        var now = new Dictionary<Citizen, string>();
        // Needs, moods and toasts: these are picked before plain talk when the cap is reached.
        var needs = new HashSet<Citizen>();
        var kinds = new Dictionary<Citizen, BubbleKind>();
        // The camera command overrides the open-window hold, so lines keep showing while it runs.
        bool heldByOpenView = HutSignsView.HiddenNowForWords() && !CamCommand.IsOn;
        // Set on every refresh, so the static readers `WhyFor` and `BubblePartner` always see the
        // instance that is refreshing.
        s_live = this;
        _opening.Clear();
        _talkSeconds.Clear();
        _why.Clear();
        // Stale beats are dropped before any talk is gathered, so an exchange from a past beat
        // cannot supply a line.
        ForgetOldExchanges();
        WaitingNow = 0;
        WaitedForWindowNow = heldByOpenView;
        // Without a chat or a local player, `now` stays empty, and the steps below only expire and
        // take down lines.
        if (chat != null && player != null) {
            Vector3 me = player.transform.position;
            // Saga logs are cached per colony for this refresh only, so `Context` looks each town
            // hall up at most once per refresh.
            _sagas.Clear();
            foreach (Citizen citizen in Citizen.All) {
                if (citizen == null) {
                    continue;
                }
                float dist = Vector3.Distance(citizen.transform.position, me);
                if (dist > NearMetres) {
                    _why[citizen] = $"farther than {NearMetres:0} m ({dist:0.0} m)";
                } else {
                    CitizenRecord record = citizen.Record;
                    // Hunger only counts in colonies where settlers eat.
                    string words = HelpWords.Words(record.Status, record.Hungry && Creative.SettlersEat(record.ColonyId));
                    if (words == "$vc_words_hungry") {
                        // The tip fires whenever the hunger line is chosen, even when
                        // `HungerShows` then suppresses the bubble.
                        HuginTips.Show("vc_tip_hunger"); // noticing the hunger IS the lesson
                        // …and only sometimes a line about it.
                        if (!HelpWords.HungerShows(WorldSeconds(), citizen.Id)) {
                            words = "";
                        }
                    }
                    // Mood is worked out before the words-above-heads setting is checked, so the
                    // hunger and mood tips still fire with bubbles turned off.
                    string moodWords = MoodWords(citizen, record, out MoodReason? moodReason);
                    if (moodWords.Length > 0 && TipRules.MoodTip(moodReason)) {
                        HuginTips.Show("vc_tip_mood");
                    }
                    if (!ColonyConfig.WordsAboveHeads.Value) {
                        _why[citizen] = "words above heads off";
                        continue;
                    }
                    // Off-screen settlers are never counted as occluded, and no wall test runs
                    // while a window holds the words.
                    bool occluded = !heldByOpenView && OnScreen(citizen)
                        && SpeechBubbles.BehindWall(Utils.GetMainCamera(), citizen);
                    if (!_shownKinds.TryGetValue(citizen, out BubbleKind heldKind)) {
                        heldKind = BubbleKind.Talk;
                    }
                    // A line already up that goes behind a wall stays up as it is.
                    if (occluded && _shown.TryGetValue(citizen, out string heldLine)
                        && chat != null && chat.IsDialogVisible(citizen.gameObject)
                        && (heldKind == BubbleKind.Talk
                            || heldLine == (heldKind == BubbleKind.Need ? words : moodWords))) {
                        // Keeping the kind and the `needs` entry keeps the held line's rank at the
                        // cap and its bubble style.
                        now[citizen] = heldLine;
                        if (heldKind != BubbleKind.Talk) {
                            // …and so does its place above the head.
                            kinds[citizen] = heldKind;
                            needs.Add(citizen);
                        }
                        _why[citizen] = "behind a wall, its line held";
                        continue;
                    }
                    if (heldByOpenView || !OnScreen(citizen) || occluded) {
                        WaitingNow++;
                        _why[citizen] = heldByOpenView ? "a window open"
                            : !OnScreen(citizen) ? "off the screen" : "behind a wall";
                    } else {
                        // A victory toast or a Yule cup outranks a need; a need outranks
                        // an unhappy mood; small talk comes last.
                        string victory = VictoryWords(citizen);
                        if (victory.Length == 0) {
                            victory = YuleWords(citizen);
                        }
                        if (victory.Length > 0) {
                            now[citizen] = victory;
                            needs.Add(citizen);
                            // Toasts are drawn as talk bubbles with a reading time, but `needs`
                            // ranks them with needs at the cap.
                            kinds[citizen] = BubbleKind.Talk;
                        } else if (words.Length > 0) {
                            now[citizen] = words;
                            needs.Add(citizen);
                            kinds[citizen] = BubbleKind.Need;
                        } else if (moodWords.Length > 0 && MoodWordsDue(citizen)) {
                            now[citizen] = moodWords;
                            needs.Add(citizen);
                            kinds[citizen] = BubbleKind.Unhappy;
                        } else if (ColonyConfig.SmallTalk.Value) {
                            string anything = Talk(citizen, record, dist, player);
                            if (anything.Length > 0) {
                                now[citizen] = anything;
                            } else if (_begun.TryGetValue(citizen, out Begun why)) {
                                // An exchange under way gave this settler no line: write down why.
                                _why[citizen] = why.Beat != Conversations.Beat(PairSeconds(why.Phase))
                                    ? "the beat over"
                                    : StillBegun(citizen) == null
                                        ? "not there to finish (opener " + Status(why.Opener)
                                            + ", answerer " + Status(why.Answerer) + ")"
                                        : "no line of theirs in this slot";
                            }
                        } else {
                            _why[citizen] = "small talk off";
                        }
                        // Only settlers with a non-talk kind get this reason; a victory line reads
                        // as "Talk".
                        if (kinds.TryGetValue(citizen, out BubbleKind above)) {
                            _why[citizen] = $"{above} words in its place ('{now[citizen]}')";
                        }
                    }
                }
            }
        }
        // A line is never wiped short: a settler's spoken line is kept until its reading
        // time is up, and a line that has been read is not put up again.
        float clock = Time.time;
        // A remembered spoken line is dropped when its settler is destroyed or now says something
        // different. It is also dropped when the settler is silent and its reading time has run
        // out. A line spoken until 110 survives a silent refresh at 108 but not one at 112.
        foreach (Citizen gone in _spokeLine.Keys
            .Where(c => c == null
                || (now.TryGetValue(c, out string d)
                    ? d != _spokeLine[c]
                    : !_spokeUntil.TryGetValue(c, out float u) || clock >= u))
            .ToList()) {
            _spokeLine.Remove(gone);
        }
        // Any remembered line left for a settler in `now` is the same line. Once its reading time
        // is over, that line is withheld rather than shown again.
        foreach (Citizen finished in now.Keys
            .Where(c => _spokeLine.ContainsKey(c)
                && _spokeUntil.TryGetValue(c, out float line)
                && clock >= line)
            .ToList()) {
            now.Remove(finished);
            _why[finished] = "read already";
        }
        // Never more than eight words going at once: the nearest eight win, needs
        // first — a colony with two hundred settlers in it must not light up the
        // screen. An exchange is kept or left out whole.
        if (now.Count > 0 && player != null) {
            // Only settlers whose line would be drawn compete for the eight places.
            List<Citizen> seen = now.Keys.Where(OnScreen).ToList();
            Vector3 me = player.transform.position;
            Dictionary<Citizen, Citizen> partners = PartnersInExchange();
            // An on-screen partner joins the candidates even if it has no line this refresh, so
            // the pair is measured as a unit.
            foreach (Citizen seeing in seen.ToList()) {
                if (partners.TryGetValue(seeing, out Citizen partner) && partner != null && !seen.Contains(partner) && OnScreen(partner)) {
                    seen.Add(partner);
                }
            }
            // Each candidate's partner index in `seen`, or -1 for none, tells the picker which
            // entries must be kept or dropped together.
            List<int> priority = seen.Select(c => {
                Citizen other = partners.TryGetValue(c, out Citizen o) && o != null ? o : null;
                return other != null ? seen.IndexOf(other) : -1;
            }).ToList();
            // Adding 1000 to non-needs ranks every need ahead of all talk, since candidates are
            // within 15 m. A need at 14 m scores 14, while talk at 2 m scores 1002.
            List<int> readTo = Core.WordsOnScreen.Nearest(
                seen.Select(c => Vector3.Distance(c.transform.position, me) + (needs.Contains(c) ? 0f : 1000f)).ToList(),
                8, priority);
            var kept = new HashSet<Citizen>(readTo.Select(i => seen[i]));
            foreach (Citizen cut in now.Keys.Where(c => !kept.Contains(c)).ToList()) {
                now.Remove(cut);
                _why[cut] = OnScreen(cut) ? "left out: only 8 at once" : "off the screen (the cap)";
            }
        }
        // Runs after the cap, so only openers and answers that survived it are counted and
        // gestured.
        NoteExchanges(now, kinds);
        // A greeting that got its time above a head counts as given.
        foreach (KeyValuePair<Citizen, int> pending in _greetPending) {
            if (pending.Key == null) {
                continue;
            }
            // A greeting counts as given only if the same hail text survived to `now`. It is then
            // marked for that settler, player and the day it was made.
            if (player != null && now.TryGetValue(pending.Key, out string print) && _greeting.TryGetValue(pending.Key, out string waved) && print == waved) {
                _greeted.Mark(pending.Key.Id, player.GetPlayerID(), pending.Value);
                LastGreeting = waved;
                GreetingsShown++;
                LogForPictures("greet", pending.Key.CitizenName, "", waved);
            } else {
                // Dropping both maps lets `Talk` hail the player again on a later refresh, if
                // `ShouldGreet` allows it.
                _greetUntil.Remove(pending.Key); // the line lost (passing time, a need); the hail has not been heard
                _greeting.Remove(pending.Key);
            }
        }
        // Pending greetings live for one refresh only, since `Talk` refills them each time it
        // hails.
        _greetPending.Clear();
        // Words for whoever isn't speaking any more are taken down, not left up.
        foreach (KeyValuePair<Citizen, string> gone in _shown.Where(s => s.Key != null && !now.ContainsKey(s.Key)).ToList()) {
            // …unless their spoken line still has reading time left.
            if (!_spokeUntil.TryGetValue(gone.Key, out float line) || Time.time >= line || !_spokeLine.ContainsKey(gone.Key)) {
                chat?.ClearNpcText(gone.Key.gameObject);
            }
        }
        foreach (KeyValuePair<Citizen, string> showing in now) {
            // A missing kind or a Talk kind means a talk line, including toasts and exchange lines.
            bool talk = !kinds.TryGetValue(showing.Key, out BubbleKind kind) || kind == BubbleKind.Talk;
            if (talk) {
                kind = BubbleKind.Talk;
            }
            // A line that is still up is left alone, so it isn't printed again.
            if (_shown.TryGetValue(showing.Key, out string before) && before == showing.Value
                && chat.IsDialogVisible(showing.Key.gameObject)) {
                continue;
            }
            // A talk line whose reading time is up is not repeated, and a new one waits
            // until the game's bubble has faded.
            if (talk && _spokeUntil.TryGetValue(showing.Key, out float until) && clock >= until
                && (_spokeLine.TryGetValue(showing.Key, out string spoken) && spoken == showing.Value
                    || !BubbleRules.MaySpeak(clock, until + GameFadeSeconds))) {
                continue;
            }
            string local = Localization.instance.Localize(showing.Value);
            // A talk line's time is given from its words (or by the exchange); other kinds get none.
            float seconds = !talk ? 0f
                : _talkSeconds.TryGetValue(showing.Key, out float given) ? given
                : BubbleRules.ReadingSeconds(local);
            SpeechBubbles.Show(chat, showing.Key, local, kind, seconds);
            if (talk) {
                _spokeUntil[showing.Key] = clock + seconds; // the watch every word is measured against
                _spokeLine[showing.Key] = showing.Value;
            } else {
                // A need or mood line carries no reading timer, so it is not held up or withheld
                // by the talk-time rules.
                _spokeUntil.Remove(showing.Key);
            }
        }
        // `_shown` is rebuilt from all of `now`, including lines left alone above, so the next
        // refresh compares against exactly this refresh's lines.
        _shown.Clear();
        _shownKinds.Clear();
        foreach (KeyValuePair<Citizen, string> showing in now) {
            _shown[showing.Key] = showing.Value;
            _shownKinds[showing.Key] = kinds.TryGetValue(showing.Key, out BubbleKind above) ? above : BubbleKind.Talk;
        }
        ShownCount = now.Count;
        if (now.Count > 0) {
            // Takes whichever entry the dictionary enumerates last.
            LastWords = Localization.instance.Localize(now.Values.Last());
        }
        // Destroyed settlers are swept from every per-settler timer and line map once per refresh.
        Forget(_greetUntil); Forget(_greeting);
        Forget(_talkNext); Forget(_talkUntil); Forget(_talkLine);
        Forget(_spokeUntil); Forget(_spokeLine);
    }

    /// <summary>Both speakers of every exchange under way, each mapped to the other.</summary>
    private Dictionary<Citizen, Citizen> PartnersInExchange() {
        var partners = new Dictionary<Citizen, Citizen>();
        // Covers both exchanges opening this refresh and those already under way, with each
        // speaker mapped to the other in both directions.
        foreach (Begun begun in _opening.Values.Concat(_begun.Values)) {
            partners[begun.Opener] = begun.Answerer;
            partners[begun.Answerer] = begun.Opener;
        }
        return partners;
    }

    /// <summary>
    /// Counts openers that went up and answers that followed, plays their gestures and
    /// queues the opener's reaction to the answer.
    /// </summary>
    private void NoteExchanges(Dictionary<Citizen, string> now, Dictionary<Citizen, BubbleKind> kinds) {
        var startedNow = new HashSet<Begun>();
        foreach (KeyValuePair<Citizen, Begun> open in _opening) {
            // An opener is counted only once per exchange. Its line must have survived the cap and
            // be a talk line, and the exchange must not already be recorded.
            if (open.Key == null || !now.ContainsKey(open.Key) || kinds.ContainsKey(open.Key) || _begun.ContainsKey(open.Key)) {
                continue;
            }
            Begun begun = open.Value;
            // Stored under both speakers, so `StillBegun`, `BubblePartner` and the answer pass
            // below can find it from either side.
            _begun[begun.Opener] = begun;
            _begun[begun.Answerer] = begun;
            startedNow.Add(begun);
            ExchangesShown++;
            TalkShown++;
            LastSpeaker = begun.Opener;
            LastTalk = now[open.Key];
            LogForPictures("talk", begun.Opener.CitizenName, begun.Answerer.CitizenName, LastTalk);
            Play(begun.Opener, TalkGestures.Opener(begun.Said.Topic));
            // With a default topic, both speakers are stamped as gesturing for the next ten
            // seconds.
            if (begun.Said.Topic == default) {
                KeepStill(begun.Opener);
                KeepStill(begun.Answerer);
            }
            if (CamCommand.IsOn) {
                Log.Event($"exchange: {begun.Opener.CitizenName} -> {begun.Answerer.CitizenName}: {begun.Said.Topic} {begun.Said.Tone}: {begun.Said.Opener.Token} / {begun.Said.Answer.Token}");
            }
        }
        // `Distinct` is needed because each exchange sits in `_begun` twice. Only exchanges whose
        // answer has not yet been counted are checked.
        foreach (Begun begun in _begun.Values.Distinct().Where(b => !b.AnswerSeen).ToList()) {
            int slot = Conversations.Slot(PairSeconds(begun.Phase));
            // The answer does not count when the answerer is gone or has no line. It also does not
            // count when the line is a need, mood or toast, or lacks a stored reading time,
            // meaning it did not come from `ExchangeWords` this refresh.
            if (begun.Answerer == null || !now.TryGetValue(begun.Answerer, out string answer)
                || kinds.ContainsKey(begun.Answerer) || !_talkSeconds.ContainsKey(begun.Answerer)) {
                // Holding back is only logged in the answer slots 1 and 2, and never in the
                // refresh the exchange opened.
                if ((slot == 1 || slot == 2) && !startedNow.Contains(begun)) {
                    NoteHeldBack(begun, begun.Answerer == null ? "the answerer gone"
                        : _why.TryGetValue(begun.Answerer, out string why) ? why
                        : now.ContainsKey(begun.Answerer) ? "other words in its place ('" + now[begun.Answerer] + "')"
                        : "no words this look");
                }
            } else if (slot == 1 || slot == 2) {
                // Marked seen at once, so the answer is counted and gestured a single time even
                // though it stays up across refreshes.
                begun.AnswerSeen = true;
                AnswersShown++;
                LastAnswer = begun.Said.Answer.Token;
                LastAnswered = begun.Said;
                TalkShown++;
                LastSpeaker = begun.Answerer;
                LastTalk = answer;
                LogForPictures("talk", begun.Answerer.CitizenName, begun.Opener != null ? begun.Opener.CitizenName : "", answer);
                // The wanted gesture is recorded before `Play`, so a refused gesture still shows
                // what the line asked for.
                LastAnswerWanted = TalkGestures.Answer(begun.Said.Topic, begun.Said.Tone);
                LastAnswerStanding = StandingInChat(begun.Answerer);
                LastAnswerGesture = Play(begun.Answerer, LastAnswerWanted) ? LastAnswerWanted : "";
                string reaction = TalkGestures.Reaction(begun.Said.Topic, begun.Said.Tone);
                if (reaction.Length > 0 && begun.Opener != null) {
                    // Queued rather than played, so the opener reacts at the start of the next
                    // refresh.
                    _reactions.Add(new KeyValuePair<Citizen, string>(begun.Opener, reaction));
                }
            }
        }
    }

    /// <summary>The world clock shifted by a pair's own phase.</summary>
    private static double PairSeconds(int phase) => WorldSeconds() + phase;

    /// <summary>Logs once why an opener's answer has not gone up.</summary>
    private static void NoteHeldBack(Begun begun, string why) {
        // The same reason twice in a row logs nothing. A new reason is logged and remembered.
        if (begun.HeldBackWhy == why) {
            return;
        }
        begun.HeldBackWhy = why;
        Player player = Player.m_localPlayer;
        string where = "";
        if (begun.Answerer != null && player != null) {
            string opener = begun.Opener != null ? $", opener at {begun.Opener.transform.position:F1}" : "";
            where = $", {Vector3.Distance(begun.Answerer.transform.position, player.transform.position):0.0} m from the player (answerer at {begun.Answerer.transform.position:F1}"
                + $"{opener}, player at {player.transform.position:F1}, slot {Conversations.Slot(PairSeconds(begun.Phase))})";
        }
        Log.Info("small talk: " + (begun.Opener != null ? begun.Opener.CitizenName : "?") + "'s opener waits for "
            + (begun.Answerer != null ? begun.Answerer.CitizenName : "?") + "'s answer: " + why + where);
    }

    /// <summary>
    /// Used only in the logged reasons. A destroyed settler reads "gone", and a settler with a dead
    /// Character reads "dead".
    /// </summary>
    private static string Status(Citizen c) {
        if (c == null) {
            return "gone";
        }
        if (c.GetComponent<Character>()?.IsDead() == true) {
            return "dead";
        }
        return c.Record.Status ?? "";
    }

    /// <summary>Drops exchanges whose beat has passed.</summary>
    private void ForgetOldExchanges() {
        // Removes entries for destroyed settlers and exchanges whose stored beat no longer matches
        // the current beat for their phase.
        foreach (Citizen gone in _begun
            .Where(p => p.Key == null || p.Value.Beat != Conversations.Beat(PairSeconds(p.Value.Phase)))
            .Select(p => p.Key)
            .ToList()) {
            _begun.Remove(gone);
        }
        // Pair keys are dropped on the same beat test, so the next `ChatWords` call starts that
        // pair's new beat fresh.
        foreach (string key in _beats
            .Where(p => p.Value.Beat != Conversations.Beat(PairSeconds(p.Value.Phase)))
            .Select(p => p.Key)
            .ToList()) {
            _beats.Remove(key);
        }
    }

    /// <summary>Alive, awake and not knocked out.</summary>
    private static bool StillHere(Citizen c) {
        if (c == null) {
            return false;
        }
        Character character = c.GetComponent<Character>();
        // A settler without a Character component also counts as gone.
        return character != null && !character.IsDead() && !HelpWords.IsResting(c.Record.Status)
            && c.Record.Status != "$vc_status_knocked_out";
    }

    /// <summary>The settler's exchange in this beat, if both speakers are still there to finish it.</summary>
    private Begun StillBegun(Citizen c) {
        // The exchange must belong to the current beat, and both speakers must pass `StillHere`;
        // otherwise the settler is treated as having no exchange.
        if (!_begun.TryGetValue(c, out Begun begun) || begun.Beat != Conversations.Beat(PairSeconds(begun.Phase))) {
            return null;
        }
        if (!StillHere(begun.Opener) || !StillHere(begun.Answerer)) {
            return null;
        }
        return begun;
    }

    /// <summary>
    /// Used to keep an opener silent unless the partner they address can be seen.
    /// </summary>
    private static bool CanBeSeen(Citizen c) =>
        OnScreen(c) && !SpeechBubbles.BehindWall(Utils.GetMainCamera(), c);

    /// <summary>What the conversation picker knows about a settler.</summary>
    private static ChatSpeaker Speaker(Citizen c) {
        CitizenRecord record = c.Record;
        // With mood off, the picker gets no mood at all. `ShowsMoodWords` follows the same tests
        // `MoodWords` uses before it speaks.
        bool mood = ColonyConfig.Mood.Value;
        ColonyBuilding hall = ColonyBuilding.FindTownHall(record.ColonyId);
        TownHallModule town = hall != null ? hall.GetComponent<TownHallModule>() : null;
        return new ChatSpeaker {
            Id = c.Id,
            Name = record.Name,
            Trait = c.TraitKind,
            Mood = mood ? c.MoodLevel : (MoodLevel?)null,
            Hungry = record.Hungry && Creative.SettlersEat(record.ColonyId),
            ShowsMoodWords = mood && record.HasColony && MoodLevels.ShowsWords(c.MoodLevel)
                && MoodLevels.Worst(MoodLevels.Decode(record.WhyMood)).HasValue,
            Status = record.Status ?? "",
            Job = record.IsEmployed ? record.Job ?? "" : "",
            Saga = town != null ? town.Saga : null,
            Yule = town != null && EnvMan.instance != null
                && Yule.NightOf(town.YuleNow, EnvMan.instance.GetDay(TownHallModule.WorldNow)) > 0,
        };
    }

    /// <summary>
    /// The opener's line of a chat between two settlers who chose each other. <paramref name="taken"/>
    /// is true while an exchange fills this beat.
    /// </summary>
    private string ChatWords(Citizen c, int today, out bool taken) {
        taken = false;
        Citizen partner = ChatPartner(c);
        // Both settlers must have chosen each other; a one-sided chat gives no line.
        if (partner == null || ChatPartner(partner) != c) {
            return "";
        }
        string key = Conversations.PairKey(c.Id, partner.Id);
        int phase = Conversations.Phase(key);
        double at = PairSeconds(phase);
        int beat = Conversations.Beat(at);
        int slot = Conversations.Slot(at);
        // A pair gets one record per beat. A new exchange is picked only in slot 0 with the two
        // within 3 m on the ground plane. Later slots store a record with no exchange, so a pair
        // that met mid-beat waits for the next beat.
        if (!_beats.TryGetValue(key, out Begun begun) || begun.Beat != beat) {
            bool together = Utils.DistanceXZ(c.transform.position, partner.transform.position) <= TogetherMetres;
            // Returning before storing lets a later refresh in the same slot 0 try again once the
            // two come together.
            if (slot == 0 && !together) {
                return "";
            }
            Exchange said = slot == 0
                ? Conversations.Pick(Speaker(c), Speaker(partner), beat, today, EnvMan.IsWet(), phase)
                : null;
            // When no exchange was picked, the roles are arbitrary and unused.
            bool opens = said != null && said.OpenerId == c.Id;
            begun = new Begun {
                Said = said,
                Beat = beat,
                Phase = phase,
                Opener = opens ? c : partner,
                Answerer = opens ? partner : c,
            };
            _beats[key] = begun;
        }
        // Slots 0 to 2 of a picked exchange fill the beat, which stops `Talk` from greeting over
        // it.
        taken = begun.Said != null && slot < 3;
        // Only the opener speaks here, and only in slots 0 and 1. The answerer's line reaches
        // `Talk` through `StillBegun` once the exchange is recorded.
        if (begun.Said == null || c.Id != begun.Said.OpenerId || slot >= 2 || !CanBeSeen(partner)) {
            return "";
        }
        string words = ExchangeWords(begun, c);
        if (words.Length > 0) {
            // Marks the opener whose line went up this refresh, for `NoteExchanges` and the pair
            // map.
            _opening[c] = begun;
        }
        return words;
    }

    /// <summary>This settler's line of an exchange in the current slot, with its reading time noted.</summary>
    private string ExchangeWords(Begun begun, Citizen c) {
        double at = PairSeconds(begun.Phase);
        TalkLine line = begun.Said.LineOf(c.Id, Conversations.Slot(at), out ChatPart part);
        // An empty token means this speaker has nothing to say in this slot.
        if (line.Token.Length == 0) {
            return "";
        }
        // Byname tokens take a settler label built from both arguments; other tokens take the
        // localized first argument.
        string arg = Conversations.IsByname(line.Token)
            ? Citizen.LabelFor(line.Arg, line.Arg2)
            : Localization.instance.Localize(line.Arg);
        string words = SafeText.Format(Localization.instance.Localize(line.Token), arg, Localization.instance.Localize(line.Arg2));
        // The shown time depends on the speaker's part and the position inside a 20-second cycle,
        // with at = 1234.5 giving 14.5. It also depends on the text's reading time. The result is
        // stored for `Refresh` to use.
        _talkSeconds[c] = Conversations.SecondsUp(part, (float)(at % 20d), BubbleRules.ReadingSeconds(words));
        return words;
    }

    /// <summary>
    /// A settler's small talk: a greeting for the player, a line of an exchange, or now and
    /// then something of their own.
    /// </summary>
    private string Talk(Citizen c, CitizenRecord record, float distance, Player player) {
        float now = Time.time;
        // A hail keeps returning its same text until its four seconds are up.
        if (_greetUntil.TryGetValue(c, out float greetUntil) && now < greetUntil) {
            return _greeting[c];
        }
        int today = EnvMan.instance != null && ZNet.instance != null
            ? EnvMan.instance.GetDay(ZNet.instance.GetTimeSeconds())
            : 0;
        Begun begun = StillBegun(c);
        // A recorded exchange in slots 0 to 2 always wins over greetings and own talk, and may
        // give an empty line for this slot.
        if (begun != null && Conversations.Slot(PairSeconds(begun.Phase)) < 3) {
            return ExchangeWords(begun, c);
        }
        bool doing = ActivityWords.Decode(c.Doing, out string what, out string with, out _);
        bool chatting = doing && what == ActivityWords.Token(Leisure.Chat);
        string chatWords = "";
        bool taken = false;
        if (chatting) {
            Citizen partner = ChatPartner(c);
            // The pair can talk when either of them is within 10 m of the player.
            float nearest = partner != null
                ? Mathf.Min(distance, Vector3.Distance(partner.transform.position, player.transform.position))
                : distance;
            if (nearest <= TalkMetres) {
                chatWords = ChatWords(c, today, out taken);
            }
        }
        // A greeting is skipped while an exchange fills the beat or the settler is resting, and
        // otherwise only when `ShouldGreet` agrees for this player, day and distance.
        if (!taken && !HelpWords.IsResting(record.Status) && _greeted.ShouldGreet(c.Id, player.GetPlayerID(), today, distance)) {
            string hail = Words.Format("$vc_greet", player.GetPlayerName());
            _greetUntil[c] = now + GreetSeconds;
            _greeting[c] = hail;
            _greetPending[c] = today;
            return hail;
        }
        // A chatting settler never falls through to its own small talk, even when the chat gave no
        // line.
        if (chatting) {
            return chatWords;
        }
        if (distance > TalkMetres || !doing) {
            return "";
        }
        TalkContext context = Context(record, today, SmallTalk.Seed(c.Id, today));
        context.Trait = c.TraitKind;
        if (ColonyConfig.Mood.Value) {
            context.Mood = c.MoodLevel;
        }
        context.Evening = what == ActivityWords.Token(Leisure.Evening);
        context.Yule = Yule.NightOf(TownHallModule.YuleOf(record.ColonyId), today) > 0;
        context.Pastime = SmallTalk.PastimeOf(what, out bool listening);
        context.Listening = listening;
        context.PastimeWith = context.Pastime != default ? with : "";
        // The settler's own line is repeated for five seconds after it was picked.
        if (_talkUntil.TryGetValue(c, out float until) && now < until) {
            return _talkLine[c];
        }
        // The first time a settler is seen, its first line is scheduled 3 to 20 seconds ahead and
        // nothing is said yet.
        if (!_talkNext.TryGetValue(c, out float next)) {
            _talkNext[c] = now + ModRandom.Range("talk", c.CitizenName, 3f, 20f);
            return "";
        }
        if (now < next) {
            return "";
        }
        // Later gaps are 120 to 240 seconds, scaled by the trait's talk factor.
        _talkNext[c] = now + ModRandom.Range("talk", c.CitizenName, 120f, 240f) * Traits.TalkEvery(c.TraitKind);
        // The seed changes every five world seconds, so 1234 s gives bucket 246.
        string line = Say(context, SmallTalk.Seed(c.Id, (int)(WorldSeconds() / 5d)));
        _talkUntil[c] = now + LineSeconds;
        _talkLine[c] = line;
        TalkShown++;
        LastSpeaker = c;
        LogForPictures("talk", record.Name, "", line);
        LastTalk = line;
        return line;
    }

    /// <summary>Writes a shown line to the log while the picture camera runs.</summary>
    private static void LogForPictures(string kind, string name, string partner, string line) {
        // Nothing is logged unless the picture camera is on.
        if (!CamCommand.IsOn) {
            return;
        }
        Log.Event(kind + ": " + name + (string.IsNullOrEmpty(partner) ? "" : " (" + partner + ")") + ": " + line);
    }

    /// <summary>What an unhappy settler says about the worst reason for it.</summary>
    private static string MoodWords(Citizen c, CitizenRecord record, out MoodReason? worst) {
        worst = null;
        // `worst` stays null whenever no mood words are due, which `TipRules.MoodTip` receives
        // as-is.
        if (!ColonyConfig.Mood.Value || !record.HasColony || !MoodLevels.ShowsWords(c.MoodLevel)) {
            return "";
        }
        worst = MoodLevels.Worst(MoodLevels.Decode(record.WhyMood));
        if (!worst.HasValue) {
            return "";
        }
        string words = Localization.instance.Localize(MoodLevels.WordsToken(worst.Value));
        // Text without a `{0}` placeholder is returned as localized. Otherwise the reason's name
        // fills it, and a malformed format falls back to the raw text.
        if (words.IndexOf("{0}", StringComparison.Ordinal) < 0) {
            return words;
        }
        try {
            return string.Format(words, worst.Value.Name);
        } catch (FormatException) {
            return words;
        }
    }

    private static bool MoodWordsDue(Citizen c) => MoodLevels.WordsDue(WorldSeconds(), c.Id);

    /// <summary>
    /// Falls back to Unity's own clock when there is no network instance.
    /// </summary>
    private static double WorldSeconds() =>
        ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : Time.time;

    /// <summary>What a settler's small talk can be about, from the colony's saga and their own state.</summary>
    private TalkContext Context(CitizenRecord record, int today, int seed) {
        // A colony without a town hall gets an empty saga, which is cached for the rest of the
        // refresh too.
        if (!_sagas.TryGetValue(record.ColonyId, out SagaLog saga)) {
            ColonyBuilding hall = ColonyBuilding.FindTownHall(record.ColonyId);
            TownHallModule town = hall != null ? hall.GetComponent<TownHallModule>() : null;
            saga = town != null ? town.Saga : new SagaLog();
            _sagas[record.ColonyId] = saga;
        }
        TalkContext context = SmallTalk.FromSaga(saga, today, record.Name, seed);
        context.Hungry = record.Hungry && Creative.SettlersEat(record.ColonyId);
        context.Wet = EnvMan.IsWet();
        context.WaitStatus = record.Status ?? "";
        context.Jobless = !record.IsEmployed;
        context.Job = record.IsEmployed ? record.Job ?? "" : "";
        return context;
    }

    private static string Say(TalkContext context, int seed) {
        // One seeded generator feeds both the topic draw, passed as a method, and the line pick,
        // so the same seed and context give the same line.
        var random = new System.Random(seed);
        TalkLine line = SmallTalk.Line(SmallTalk.Topic(context, random.NextDouble), context.WaitStatus, random.Next(), context);
        string words = Localization.instance.Localize(line.Token);
        if (line.Arg.Length == 0) {
            return words;
        }
        try {
            return string.Format(words, Localization.instance.Localize(line.Arg));
        } catch (FormatException) {
            return words;
        }
    }

    /// <summary>The settler this one has gone to chat with, if any.</summary>
    internal static Citizen ChatPartner(Citizen c) {
        if (c == null || !ActivityWords.Decode(c.Doing, out string what, out string withName, out string withId)) {
            return null;
        }
        if (what != ActivityWords.Token(Leisure.Chat)) {
            return null;
        }
        foreach (Citizen other in Citizen.All) {
            // A stored id is matched first; the name is used only when no id was recorded. The
            // first match in `Citizen.All` wins.
            if (other != null && other != c
                && (withId.Length > 0 ? other.Id == withId : other.CitizenName == withName)) {
                return other;
            }
        }
        return null;
    }

    /// <summary>The chat partner, or else the other speaker of an exchange under way.</summary>
    internal static Citizen BubblePartner(Citizen c) {
        Citizen partner = ChatPartner(c);
        // Falls back to the exchange record only when there is no chat partner and an instance has
        // refreshed.
        if (partner != null || c == null || s_live == null || !s_live._begun.TryGetValue(c, out Begun begun)) {
            return partner;
        }
        return begun.Opener == c ? begun.Answerer : begun.Opener;
    }

    /// <summary>
    /// Counts the lines left after the cap and the "read already" removal, including lines left up
    /// unchanged.
    /// </summary>
    public static int ShownCount { get; private set; }
    /// <summary>How many settlers' words wait: a window open, off the screen or behind a wall.</summary>
    public static int WaitingNow { get; private set; }
    /// <summary>True while words are held because a window is open (the player can wait and see).</summary>
    public static bool WaitedForWindowNow { get; private set; }
    public static int GreetingsShown { get; private set; }
    public static int TalkShown { get; private set; }
    /// <summary>The settler whose talk line was most recently shown.</summary>
    internal static Citizen LastSpeaker { get; private set; }
    public static int ExchangesShown { get; private set; }
    public static int AnswersShown { get; private set; }
    /// <summary>The exchange behind the answer just shown.</summary>
    internal static Exchange LastAnswered { get; private set; }

    /// <summary>
    /// Each settler's line and kind as of the last refresh. `HideOffScreen` also removes entries
    /// between refreshes.
    /// </summary>
    private readonly Dictionary<Citizen, string> _shown = new();
    private readonly Dictionary<Citizen, BubbleKind> _shownKinds = new();
    private readonly GreetMemory _greeted = new();
    private readonly Dictionary<Citizen, int> _greetPending = new(); // the day the player was hailed
    private readonly Dictionary<Citizen, float> _greetUntil = new();
    private readonly Dictionary<Citizen, string> _greeting = new();
    /// <summary>
    /// `_talkNext` holds when a settler's own next line is due, and `_talkUntil` with `_talkLine`
    /// hold that line for five seconds.
    /// </summary>
    private readonly Dictionary<Citizen, float> _talkNext = new();
    private readonly Dictionary<Citizen, float> _talkUntil = new();
    private readonly Dictionary<Citizen, string> _talkLine = new();
    /// <summary>
    /// The end of a shown talk line's reading time and its token. Non-talk lines remove the timer.
    /// </summary>
    private readonly Dictionary<Citizen, float> _spokeUntil = new();
    private readonly Dictionary<Citizen, string> _spokeLine = new();
    private readonly Dictionary<string, SagaLog> _sagas = new();
    private readonly Dictionary<Citizen, string> _why = new();
    /// <summary>
    /// One exchange between a pair within one beat. `AnswerSeen` stops the answer being counted
    /// twice, and `HeldBackWhy` is the last logged reason.
    /// </summary>
    private sealed class Begun {
        public Exchange Said;
        public int Beat;
        public int Phase;
        public Citizen Opener, Answerer;
        public bool AnswerSeen;
        public string HeldBackWhy = "";
    }
    /// <summary>
    /// Exchanges whose opener line went up, stored under both speakers until their beat passes.
    /// </summary>
    private readonly Dictionary<Citizen, Begun> _begun = new();
    private readonly Dictionary<Citizen, Begun> _opening = new(); // openers whose first line goes up this refresh
    /// <summary>
    /// Every pair record for the current beat, keyed by pair key, including records with no
    /// exchange picked.
    /// </summary>
    private readonly Dictionary<string, Begun> _beats = new();
    private readonly Dictionary<Citizen, float> _talkSeconds = new(); // a spoken chat line's own reading time
    /// <summary>
    /// A list of reactions queued by `NoteExchanges` and played and cleared at the start of the
    /// next refresh.
    /// </summary>
    private readonly List<KeyValuePair<Citizen, string>> _reactions = new();
    private const float EverySeconds = 2f;
    private const float NearMetres = 15f; // lets words appear and vanish as settlers pass by
    /// <summary>
    /// Also used as seconds by `KeepStill`.
    /// </summary>
    private const float TalkMetres = 10f;
    private const float GreetSeconds = 4f; // a greeting shows this long
    private const float LineSeconds = 5f; // a settler's own small-talk line shows this long
    private const float GameFadeSeconds = 0.5f; // the game's fade after a bubble ends
    private static readonly Vector3 AboveHead = new(0f, 2.3f, 0f); // roughly the name tag's height
    private const float TogetherMetres = 3f; // how near two settlers must stand to start an exchange
    /// <summary>
    /// Both timers start at zero, so the first `Update` runs the screen check and a full refresh at
    /// once.
    /// </summary>
    private float _timer;
    private float _screenTimer;
    private const float ScreenCheckSeconds = 0.25f;
    private static SettlerWords s_live; // the live instance, for the readers of _why

    /// <summary>Drops destroyed settlers from a map.</summary>
    private static void Forget<T>(Dictionary<Citizen, T> map) {
        if (map.Count == 0) {
            return;
        }
        foreach (Citizen gone in map.Keys.Where(k => k == null).ToList()) {
            map.Remove(gone);
        }
    }

    /// <summary>Why a settler's words are or aren't shown, as of the last refresh.</summary>
    internal static string WhyFor(Citizen c) =>
        s_live != null && c != null && s_live._why.TryGetValue(c, out string why) ? why : "";

    /// <summary>The words shown above a settler (used by the picture check).</summary>
    internal static string ShownForTest(Citizen c) {
        // Looks up any live instance rather than `s_live`, so it works before the first refresh.
        var w = UnityEngine.Object.FindAnyObjectByType<SettlerWords>();
        return w != null && c != null && w._shown.TryGetValue(c, out string said) ? said : "";
    }
    /// <summary>Whether a settler is where the words are drawn — inside the screen and ahead of the
    /// camera.</summary>
    internal static bool OnScreenForTest(Citizen c) => c != null && OnScreen(c);
    /// <summary>Rebuilds the words now, for the picture run.</summary>
    internal static void RefreshForTest() {
        var w = UnityEngine.Object.FindAnyObjectByType<SettlerWords>();
        if (w != null) {
            w.Refresh();
        }
    }

    private void Update() {
        // The screen check runs every 0.25 s, eight times per refresh.
        _screenTimer -= Time.deltaTime;
        if (_screenTimer <= 0f) {
            _screenTimer = ScreenCheckSeconds;
            // Lines of settlers who left the screen are cleared on their own, faster clock.
            HideOffScreen();
        }
        _timer -= Time.deltaTime;
        if (_timer > 0f) {
            return;
        }
        // Tips are checked just before each two-second refresh, on the same clock.
        _timer = EverySeconds;
        HuginTips.CheckNight();
        HuginTips.CheckTrophy();
        HuginTips.CheckFirstSteps();
        HuginTips.Pace();
        Refresh();
    }

    private static bool OnScreen(Citizen c) {
        Camera cam = Utils.GetMainCamera();
        if (cam == null) {
            return false;
        }
        // The spot tested is 2.3 m above the settler's position, where the bubble sits. Unity's
        // viewport z is the depth from the camera, which `WordsOnScreen.Shows` receives along with
        // x and y.
        Vector3 view = cam.WorldToViewportPoint(c.transform.position + AboveHead);
        return Core.WordsOnScreen.Shows(view.x, view.y, view.z);
    }

    /// <summary>
    /// Clears a settler's line once it has left the screen, on its own clock, and clears
    /// a still-timed spoken line of a settler who is off the screen.
    /// </summary>
    private void HideOffScreen() {
        // Nothing is shown and no line is timed, so there is nothing to check.
        if (_shown.Count == 0 && _spokeUntil.Count == 0) {
            return;
        }
        Chat chat = Chat.instance;
        foreach (Citizen gone in _shown.Keys.Where(c => c == null || !OnScreen(c)).ToList()) {
            if (gone != null) {
                chat?.ClearNpcText(gone.gameObject);
            }
            // Removing the entry means the next `Refresh` puts the line up again only if the
            // settler is back on screen.
            _shown.Remove(gone);
        }
        float clock = Time.time;
        // A talk line still within its reading time is cleared on every check while its settler
        // stays off screen.
        foreach (KeyValuePair<Citizen, float> spoken in _spokeUntil) {
            if (spoken.Key != null && clock < spoken.Value && !_shown.ContainsKey(spoken.Key) && !OnScreen(spoken.Key)) {
                chat?.ClearNpcText(spoken.Key.gameObject);
            }
        }
    }
    /// <summary>
    /// Incremented by `Play` for every gesture it plays.
    /// </summary>
    public static int LineGesturesShown { get; private set; }
}
