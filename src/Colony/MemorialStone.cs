/*
 * Keeps a colony's camp record up to date: roster, keepsakes, deeds, fallen and Saga lines are
 * stored as strings on the camp's ZDO. When another peer runs the camp, each change goes to that
 * owner as a routed RPC; otherwise it is written through LeftBehindWatch.WriteAsHost. Memorial
 * stones check in every five seconds on their owner: first they join the colony of the building
 * they stand in, then they copy its town hall's fallen onto their own ZDO. Saga lines go straight
 * to a loaded town hall; otherwise the host checks the sender, queues the lines per colony, finds
 * the camp with CampMail.Find and writes them through CampMail.SagaOn.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using VikingColonies.Buildings;
using VikingColonies.Citizens;
using VikingColonies.Core;

namespace VikingColonies.Colony
{
    internal static class CampMail
    {
        /// <summary>
        /// A coroutine that scans the town-hall ZDOs a frame at a time. When the scan ends, it
        /// calls found with the first hall still known to ZDOMan whose colony id matches. It passes
        /// null when none matches or ZDOMan has gone away.
        /// </summary>
        public static System.Collections.IEnumerator Find(string colonyId, Action<ZDO> found)
        {
            var camps = new List<ZDO>();
            // The list and the index carry across yields, so each frame's call resumes the scan
            // where the last one stopped; the iterative call returns true once every ZDO has been
            // visited.
            var index = 0;
            while (ZDOMan.instance != null && !ZDOMan.instance.GetAllZDOsWithPrefabIterative(BuildingTypes.TownHall.PrefabName, camps, ref index)) yield return null;
            // The scan can span many frames, so each hit is looked up again to skip ZDOs removed
            // in the meantime.
            found(camps.FirstOrDefault(z => z != null && ZDOMan.instance != null && ZDOMan.instance.GetZDO(z.m_uid) != null && z.GetString("vc_colony_id", "") == colonyId));
        }

        /// <summary>The host writes a citizen's way back straight into the camp's logbook; whoever has it out does it by a wish for the host to do the same.</summary>
        public static void Coming(ZDO camp, string citizenId, string name, float[] from, double arrives)
        {
            if (camp == null) return;
            if (LeftBehindWatch.RunBySomeone(camp))
            {
                var pkg = new ZPackage();
                pkg.Write(citizenId ?? "");
                pkg.Write(name ?? "");
                // An origin counts only when it has exactly three floats; otherwise the camp's own
                // position is sent.
                pkg.Write(from != null && from.Length == 3 ? new UnityEngine.Vector3(from[0], from[1], from[2]) : camp.GetPosition());
                pkg.Write(arrives);
                // The package holds id, name, origin and arrival time, in that order; whoever
                // reads vc_Coming must read them in the same order.
                ZRoutedRpc.instance.InvokeRoutedRPC(camp.GetOwner(), camp.m_uid, "vc_Coming", pkg);
            }
            else LeftBehindWatch.WriteAsHost(camp, z =>
            {
                var roster = ColonyRoster.Decode(z.GetString("vc_roster", ""));
                // LeftBehind.OnTheWay(arrives) decides between recording the citizen as on the
                // way, stamped with today's day (0 without EnvMan), and taking them off the
                // roster.
                if (LeftBehind.OnTheWay(arrives)) roster.OnTheWay(citizenId, name, from, EnvMan.instance != null ? EnvMan.instance.GetDay(LeftBehindWatch.Now) : 0, arrives);
                else roster.Remove(citizenId);
                z.Set("vc_roster", roster.Encode());
            });
        }

        /// <summary>
        /// Reuses Coming with an empty name, no origin and an arrival of -1. The host path then
        /// records or removes the citizen as LeftBehind.OnTheWay(-1) decides.
        /// </summary>
        public static void NotComing(ZDO camp, string citizenId) => Coming(camp, citizenId, "", null, -1);

        /// <summary>Takes a citizen off the camp's roster, drops the keepsakes of those no longer on it, and notes the sending away in the camp's Saga.</summary>
        public static void Gone(ZDO camp, string citizenId, string name)
        {
            LeftBehindWatch.WriteAsHost(camp, z =>
            {
                var roster = ColonyRoster.Decode(z.GetString("vc_roster", ""));
                roster.Remove(citizenId);
                z.Set("vc_roster", roster.Encode());
                var keepsakes = Keepsakes.Decode(z.GetString("vc_keepsakes", ""));
                // Only citizens still on the roster keep their keepsakes, and the keepsakes are
                // written back only when Retain reports that something was dropped.
                if (keepsakes.Retain(new HashSet<string>(roster.Entries.Select(e => e.CitizenId)))) z.Set("vc_keepsakes", keepsakes.Encode());
            });
            // Written after the roster change. It goes through Saga, so it is dated today and
            // routed by who runs the camp.
            Saga(camp, "sentaway", name);
        }

        /// <summary>Adds a death to the camp's fallen: the owner writes it where someone else runs the camp. True once the line is written or sent.</summary>
        public static bool Fallen(ZDO camp, FallenLine line)
        {
            // A one-line list both checks the line, since a rejected Add returns false, and serves
            // as the RPC payload.
            var one = new FallenList(); if (camp == null || !one.Add(line)) return false;
            if (LeftBehindWatch.RunBySomeone(camp))
            {
                ZRoutedRpc.instance.InvokeRoutedRPC(camp.GetOwner(), camp.m_uid, "vc_Fallen", one.Encode());
                // True here means the line was sent; the owner may still reject it.
                return true;
            }
            // WithDeath builds the new fallen text from the camp's current fallen and Saga plus
            // this line; null means it turned the line down, so nothing is written.
            var account = FallenList.WithDeath(camp.GetString("vc_fallen", ""), camp.GetString("vc_saga", ""), line);
            if (account == null) return false;
            LeftBehindWatch.WriteAsHost(camp, z => z.Set("vc_fallen", account));
            return true;
        }

        /// <summary>A colony-wide deed ticked over from anywhere the colony worked; whoever has the camp out gets the host to make the same note over the camp's logbook, the way every other line reaches it.</summary>
        public static void Deed(ZDO camp, string kind, int amount)
        {
            // Unknown kinds and amounts of zero or less are dropped before any routing.
            if (camp == null || !DeedKinds.IsKnown(kind) || amount < 1) return;
            if (LeftBehindWatch.RunBySomeone(camp))
            {
                ZRoutedRpc.instance.InvokeRoutedRPC(camp.GetOwner(), camp.m_uid, "vc_Deed", kind, amount);
                return;
            }
            LeftBehindWatch.WriteAsHost(camp, z =>
            {
                var deeds = ColonyDeeds.Decode(z.GetString("vc_colony_deeds", ""));
                // The deed is stamped with today's day, and the deeds are written back only when
                // Add accepts it.
                if (deeds.Add(kind, amount, EnvMan.instance != null ? EnvMan.instance.GetDay(LeftBehindWatch.Now) : 0)) z.Set("vc_colony_deeds", deeds.Encode());
            });
        }

        /// <summary>A milestone for the camp's Saga, dated today; the owner writes it where someone else runs the camp.</summary>
        public static void Saga(ZDO camp, string kind, params string[] words) => SagaOn(camp, EnvMan.instance != null ? EnvMan.instance.GetDay(LeftBehindWatch.Now) : 0, kind, words);
        /// <summary>
        /// Takes an explicit day so that lines queued on the host keep the day their sender gave
        /// them rather than the day they are written.
        /// </summary>
        public static void SagaOn(ZDO camp, int day, string kind, params string[] words)
        {
            if (camp == null || !SagaLog.IsKnownKind(kind)) return;
            // Words are clipped once, before either path, so owner and host store the same text.
            var clipped = SagaLog.ClipWords(words);
            if (LeftBehindWatch.RunBySomeone(camp))
            {
                var pkg = new ZPackage();
                pkg.Write(kind);
                pkg.Write(clipped.Length);
                foreach (var word in clipped) pkg.Write(word);
                pkg.Write(day);
                // The package holds kind, word count, words and day, in that order.
                ZRoutedRpc.instance.InvokeRoutedRPC(camp.GetOwner(), camp.m_uid, "vc_Saga", pkg);
            }
            else LeftBehindWatch.WriteAsHost(camp, z =>
            {
                var log = SagaLog.Decode(z.GetString("vc_saga", ""));
                log.Add(new SagaEntry(day, kind, clipped));
                z.Set("vc_saga", log.Encode());
            });
        }
    }

    /// <summary>A memorial stone: it joins the colony of the building it stands in, copies that colony's fallen from the town hall and shows them a page at a time.</summary>
    public class MemorialStone : MonoBehaviour, Hoverable, Interactable
    {
        /// <summary>
        /// Seconds between owner ticks; _timer starts at 1, so the first tick comes about a second
        /// after the stone wakes.
        /// </summary>
        private const float TickSeconds = 5f;
        /// <summary>
        /// Only stones with a valid view are registered, in Awake; OnDestroy removes them.
        /// </summary>
        private static readonly List<MemorialStone> s_all = new List<MemorialStone>();
        public static IReadOnlyList<MemorialStone> All => s_all;

        private ZNetView _nview;
        private float _timer = 1f;
        /// <summary>
        /// Index of the next page to show: it is per instance, moves on with each read and is not
        /// saved.
        /// </summary>
        private int _page;
        /// <summary>
        /// Keeps the refusal message to once per stone instance.
        /// </summary>
        private bool _strangerLogged;

        public bool IsValid => _nview != null && _nview.IsValid();
        private ZDO Zdo => IsValid ? _nview.GetZDO() : null;
        /// <summary>
        /// An empty id means the stone has not joined a colony.
        /// </summary>
        public string ColonyId => Zdo?.GetString("vc_colony_id", "") ?? "";

        /// <summary>The colony the stone counts toward, as the memorial rules decide from its own colony and the building it stands in, where its creator may build.</summary>
        public string CountsFor
        {
            get
            {
                if (!IsValid) return "";
                var hall = ColonyAreas.BuildingAt(transform.position);
                // No building means no permission and a null hall id; MemorialRules.CountsFor
                // weighs these against the stone's own colony.
                return MemorialRules.CountsFor(ColonyId, hall != null && RaiserMayJoin(hall), hall?.ColonyId);
            }
        }

        /// <summary>Whether the stone's creator may build at this spot in the hall's colony; a stone without a creator may.</summary>
        private bool RaiserMayJoin(ColonyBuilding hall)
        {
            // A creator id of 0 means the stone has no creator, and it may always join.
            var raiser = Zdo?.GetLong(ZDOVars.s_creator, 0L) ?? 0L;
            return raiser == 0 || ColonyPermissions.MayBuildAt(hall, transform.position, raiser);
        }

        /// <summary>What is to be read, off the ZDO, fetched again only when the ZDO's data has changed.</summary>
        public FallenList Words
        {
            get
            {
                var zdo = Zdo;
                if (zdo == null) return new FallenList();
                // Decodes again when the cache was dropped or the ZDO's DataRevision has moved on
                // since the last decode. Callers get the cached instance itself, so changes to it
                // show up here.
                if (_words == null || zdo.DataRevision != _wordsRevision)
                {
                    _words = FallenList.Decode(zdo.GetString("vc_memorial_words", ""));
                    _wordsRevision = zdo.DataRevision;
                }
                return _words;
            }
        }
        private FallenList _words;
        private uint _wordsRevision;

        private void Awake()
        {
            _nview = GetComponent<ZNetView>();
            if (!IsValid) return;
            s_all.Add(this);
        }

        private void OnDestroy() => s_all.Remove(this);

        private void Update()
        {
            // Only the owner ticks, so only one peer writes the stone's ZDO.
            if (!IsValid || !_nview.IsOwner()) return;
            _timer -= Time.deltaTime;
            if (_timer > 0) return;
            _timer = TickSeconds;

            // Joining comes first, so a stone that joins on this tick also takes its words on the
            // same tick.
            JoinColony();
            TakeWords();
        }

        /// <summary>Joins the colony of the building the stone stands in, unless its creator may not build there; then it stays out and says so once.</summary>
        private void JoinColony()
        {
            // Once joined, the stone never leaves or changes colony, even if the building around
            // it changes.
            if (ColonyId.Length > 0) return;
            var building = ColonyAreas.BuildingAt(transform.position);
            // With no building or a colony-less building, the stone tries again on the next tick.
            if (building == null || building.ColonyId.Length == 0) return;
            if (!RaiserMayJoin(building))
            {
                if (!_strangerLogged) Log.Info($"Memorial stone at {transform.position}: its raiser may not manage colony {building.ColonyId}; it stays out of it");
                _strangerLogged = true;
                return;
            }
            // Zdo is not null here, since Update returns early on an invalid view.
            Zdo.Set("vc_colony_id", building.ColonyId);
            Log.Info($"Memorial stone at {transform.position} joined colony {building.ColonyId}");
        }

        /// <summary>Copies the town hall's fallen onto the stone, writing only when something was added or nothing is saved yet.</summary>
        private void TakeWords()
        {
            var id = ColonyId; if (id.Length == 0) return;
            var hall = ColonyBuilding.FindTownHall(id);
            var module = hall != null && hall.IsValid ? hall.GetComponent<TownHallModule>() : null; if (module == null) return;
            var words = Words;
            // MergeFrom adds the hall's fallen into the cached list and reports whether anything
            // was added. The stone also writes when its field holds no saved list yet, so a first,
            // empty copy is still stored.
            if (!words.MergeFrom(module.Fallen.WordsOnly()) && FallenList.IsSaved(Zdo.GetString("vc_memorial_words", ""))) return;
            // Dropping the cache makes the next read decode what was just saved instead of the
            // merged working copy.
            Zdo.Set("vc_memorial_words", words.Encode()); _words = null;
        }

        public string GetHoverText()
        {
            if (!IsValid) return "";
            // The count covers every saved line, not just one page.
            var count = Config.Words.Format("$vc_memorial_count", Words.Lines.Count);
            return Localization.instance.Localize("$vc_memorial") + ": " + count + Localization.instance.Localize("\n[<color=yellow><b>$KEY_Use</b></color>] $vc_memorial_read");
        }
        public string GetHoverName() => Localization.instance.Localize("$vc_memorial");
        public float GetHoverOffset() => 0f;

        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            // Held presses are refused, so holding the key does not flip through pages.
            if (hold || !IsValid || TextViewer.instance == null) return false;
            // The stored index is one past the page actually shown, so MemorialText.Page decides
            // what happens after the last page. For example, showing page 2 of 3 (index 1) stores
            // 2.
            var page = MemorialText.Page(Words, _page); _page = page.Page + 1;
            TextViewer.instance.ShowText(TextViewer.Style.Rune, Localization.instance.Localize("$vc_memorial"), Text(page), true);
            return true;
        }
        public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

        /// <summary>A page's text: the heading, the page count where there are several, then a line for each of the fallen.</summary>
        internal static string Text(MemorialPage page)
        {
            var text = new System.Text.StringBuilder(Localization.instance.Localize("$vc_memorial_first"));
            // Page numbers are shown from one: index 0 of 3 pages reads as page 1 of 3. With one
            // page, nothing is shown.
            if (page.Pages > 1) text.Append(' ').Append(Config.Words.Format("$vc_memorial_page", page.Page + 1, page.Pages));
            foreach (var fallen in page.Lines) text.Append('\n').Append(Line(fallen));
            return text.ToString();
        }

        internal static string Line(FallenLine line)
        {
            var localization = Localization.instance;
            // The cause and its argument are each localised before being formatted together.
            var cause = SafeText.Format(localization.Localize(line.Cause), localization.Localize(line.CauseArg));
            var title = Jobs.JobDefinitions.TitleOf(line.Job);
            // An empty job title picks the short format, which has no title slot.
            var text = title.Length > 0
                ? Config.Words.Format("$vc_memorial_line", Citizen.LabelFor(line.Name, line.By), title, line.Day, cause)
                : Config.Words.Format("$vc_memorial_line_short", Citizen.LabelFor(line.Name, line.By), line.Day, cause);
            if (!line.Returned) return text;
            // A returned citizen's line gets their return day appended, and the whole line is
            // wrapped in a colour tag.
            return "<color=#9a9a9a>" + text + " " + Config.Words.Format("$vc_memorial_returned", line.BackDay) + "</color>";
        }
    }

    /// <summary>
    /// A colony's Saga lines: recorded by its town hall where that is loaded, otherwise sent to the world's host, which checks the sender and writes them on the colony's camp.
    /// </summary>
    [HarmonyPatch]
    internal static class Saga
    {
        /// <summary>
        /// The same name is used to register the handler in RegisterRpc and to send in Send.
        /// </summary>
        private const string RpcHost = "vc_SagaHost";

        // At most this many camps are looked for at once, and this many lines wait for each.
        private const int MaxColoniesSearched = 8;
        private const int MaxLinesWaiting = 32;

        /// <summary>A line about nothing in particular: recorded only where the colony's town hall is loaded.</summary>
        public static void Record(string colonyId, string kind, params string[] args)
            => Tell(null, colonyId, kind, args);

        /// <summary>A line about a component's network object, which the host checks the sender runs.</summary>
        public static void Tell(UnityEngine.Component about, string colonyId, string kind, params string[] args)
        {
            var nview = about != null ? about.GetComponent<ZNetView>() : null;
            var zdo = nview != null && nview.IsValid() ? nview.GetZDO() : null;
            // No component, no view or an invalid view gives ZDOID.None. Send then takes only the
            // town-hall path.
            Send(zdo != null ? zdo.m_uid : ZDOID.None, colonyId, kind, args);
        }

        internal static void Send(ZDOID about, string colonyId, string kind, params string[] args)
        {
            if (string.IsNullOrEmpty(colonyId)) return;
            // Where the town hall is loaded, it records the line itself.
            var hall = ColonyBuilding.FindTownHall(colonyId);
            var module = hall != null && hall.IsValid ? hall.GetComponent<TownHallModule>() : null;
            // A loaded hall takes the line as is; the kind check and clipping below apply only to
            // the host route.
            if (module != null) { module.Record(kind, args); return; }
            // Otherwise the host writes it on the camp; a line about nothing can't be checked there.
            if (!SagaLog.IsKnownKind(kind) || ZRoutedRpc.instance == null || about.IsNone()) return;
            var day = 0;
            // The day comes from the network time, and is 0 without EnvMan.
            if (EnvMan.instance != null) day = EnvMan.instance.GetDay(ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : 0);
            ZRoutedRpc.instance.InvokeRoutedRPC(RpcHost, colonyId, Pack(about, day, kind, SagaLog.ClipWords(args)));
            Log.Info("A Saga line (" + kind + ") for colony " + colonyId + " goes to its camp through the world's host: it isn't loaded here");
        }

        /// <summary>The name token of a building's type, or its type id where the type is unknown.</summary>
        public static string HutWord(ColonyBuilding building)
        {
            if (building == null) return "";
            return building.Type != null ? building.Type.NameToken : building.TypeId;
        }

        // Registers the host's RPC each time a game starts.
        [HarmonyPatch(typeof(Game), "Start")]
        [HarmonyPostfix]
        private static void RegisterRpc()
        {
            // Clears queues left from an earlier game, so they neither count against the limits
            // nor reach a new world.
            s_waiting.Clear();
            ZRoutedRpc.instance?.Register<string, ZPackage>(RpcHost, OnHost);
        }

        private static ZPackage Pack(ZDOID about, int day, string kind, string[] words)
        {
            var pkg = new ZPackage();
            pkg.Write(about);
            pkg.Write(day);
            pkg.Write(kind);
            pkg.Write(words.Length);
            // Null words are written as empty strings. OnHost reads about, day, kind, count and
            // words in this order.
            foreach (var word in words) pkg.Write(word ?? "");
            return pkg;
        }

        private static void OnHost(long sender, string colonyId, ZPackage pkg)
        {
            // Only the server handles the line; on any other peer it is ignored.
            if (ZNet.instance == null || !ZNet.instance.IsServer() || string.IsNullOrEmpty(colonyId) || pkg == null) return;
            var about = pkg.ReadZDOID();
            var day = pkg.ReadInt();
            var kind = pkg.ReadString();
            if (!SagaLog.IsKnownKind(kind)) return;
            // What the line is about has to be in this world, and sent by who runs it.
            var zdo = ZDOMan.instance != null ? ZDOMan.instance.GetZDO(about) : null;
            if (zdo == null) { Log.Info("A Saga line (" + kind + ") for colony " + colonyId + " wasn't taken by the host: what it's about isn't in the world's data"); return; }
            if (zdo.GetOwner() != sender) { Log.Info("A Saga line (" + kind + ") for colony " + colonyId + " wasn't taken by the host: its sender doesn't run what it's about"); return; }
            // The count is clamped to 0 through 6: a claimed count of 9 reads six words, and a
            // negative count reads none.
            var count = UnityEngine.Mathf.Clamp(pkg.ReadInt(), 0, 6);
            var words = new string[count];
            for (var i = 0; i < count; i++) words[i] = pkg.ReadString() ?? "";
            // Kind, day, then the clipped words.
            var line = new string[count + 2];
            // Layout: index 0 is the kind, index 1 is the day as invariant text, and the clipped
            // words start at index 2. ToCamp reads this layout back.
            line[0] = kind;
            line[1] = day.ToString(System.Globalization.CultureInfo.InvariantCulture);
            SagaLog.ClipWords(words).CopyTo(line, 2);
            List<string[]> waiting;
            // A colony whose camp is already being looked for takes up to 32 lines in its queue;
            // the rest are logged and dropped.
            if (s_waiting.TryGetValue(colonyId, out waiting))
            {
                if (waiting.Count >= MaxLinesWaiting)
                    Log.Info("A Saga line (" + kind + ") for colony " + colonyId + " wasn't taken by the host: " + MaxLinesWaiting + " wait already");
                else waiting.Add(line);
                return;
            }
            // A new search starts only while fewer than 8 colonies are being looked for.
            if (s_waiting.Count >= MaxColoniesSearched)
            {
                Log.Info("A Saga line (" + kind + ") for colony " + colonyId + " wasn't taken by the host: " + MaxColoniesSearched + " camps are being looked for");
                return;
            }
            // The queue exists before the search starts, so lines arriving during the search join
            // it instead of starting a second search.
            s_waiting[colonyId] = new List<string[]> { line };
            Plugin.Instance.StartCoroutine(ToCamp(colonyId));
        }

        private static System.Collections.IEnumerator ToCamp(string colonyId)
        {
            ZDO camp = null;
            List<string[]> lines;
            try { yield return CampMail.Find(colonyId, z => camp = z); }
            finally { var waiting = s_waiting.TryGetValue(colonyId, out var w) ? w : new List<string[]>(); s_waiting.Remove(colonyId); lines = waiting; }
            if (camp == null)
            {
                Log.Info(lines.Count + " Saga line(s) (" + string.Join(", ", lines.Select(x => x[0]).ToArray()) + ") reached the host, but colony " + colonyId + " has no camp now");
                yield break;
            }
            // Each line is replayed with its own day, kind and words. SagaOn then writes it on the
            // camp or forwards it to the camp's owner.
            foreach (var line in lines) CampMail.SagaOn(camp, int.Parse(line[1], System.Globalization.CultureInfo.InvariantCulture), line[0], line.Skip(2).ToArray());
        }

        /// <summary>Colonies whose camp is being looked for, and the lines waiting for it.</summary>
        private static readonly Dictionary<string, List<string[]>> s_waiting = new Dictionary<string, List<string[]>>();
    }
}
