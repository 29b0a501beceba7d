/*
 * Runs one working settler's gear-mending errand and is ticked each frame. While the settler
 * works, Tick counts down to a look every ten seconds. Look checks each gear kind the job needs:
 * it swaps broken pieces for better or spare ones from the workplace chest, or starts a trip to
 * the nearest station that can mend a broken or worn piece. If nothing else is under way, it sends
 * a sound piece to be mended. Once Start has set _item, Tick hands every frame to Walk, which
 * reaches the station, stands for three seconds, marks the piece repaired, ends the errand and
 * looks again. A station that couldn't be reached rests for this settler, and a fetch that found
 * no station rests for the whole colony.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using VikingColonies.AI;
using VikingColonies.Buildings;
using VikingColonies.Colony;
using VikingColonies.Core;
using VikingColonies.Gui;

namespace VikingColonies.Citizens
{
    /// <summary>
    /// A working settler mends their gear: broken or worn mendable gear is
    /// walked to the nearest crafting station that can repair it and
    /// mended there. A broken piece may be swapped for a better or spare
    /// one from the workplace's chest instead. When nothing needs mending,
    /// the best allowed piece is taken to the station and back. Where no
    /// station can repair a piece, this is logged and shown as a note and
    /// a tip.
    /// </summary>
    internal sealed class RepairErrand
    {
        /// <summary>
        /// A settler who hasn't reached the station 90 s after starting gives up. That station is
        /// then skipped by this settler for RestSeconds.
        /// </summary>
        private const float GiveUpSeconds = 90f;
        private const float RestSeconds = 120f;

        /// <summary>A fetch that found no station rests per (colony, kind):
        /// the settlers share their colony's hut and chest, so one settler's
        /// failure is the whole colony's.</summary>
        private const float FetchRestSeconds = 600f;
        /// <summary>
        /// Static, so shared by every settler's errand. It maps "colonyId/kind" to the Time.time
        /// before which a fetch isn't tried. Example: a rest started at time 100 lasts until 700.
        /// </summary>
        private static readonly Dictionary<string, float> s_noFetchUntil =
            new Dictionary<string, float>();
        private static string FetchKey(string colonyId, GearKind kind) => colonyId + "/" + kind;
        /// <summary>
        /// An absent key or a past time lets the fetch go ahead.
        /// </summary>
        private static bool FetchResting(string colonyId, GearKind kind) =>
            s_noFetchUntil.TryGetValue(FetchKey(colonyId, kind), out float until)
            && Time.time < until;
        private static void RestFetch(string colonyId, GearKind kind) =>
            s_noFetchUntil[FetchKey(colonyId, kind)] = Time.time + FetchRestSeconds;
        /// <summary>
        /// Seconds spent standing at the station. The mend completes when this reaches 3.
        /// </summary>
        private float _by;
        /// <summary>
        /// Countdown to the next look. At zero or below, the next working tick performs one.
        /// </summary>
        private float _check;
        private CraftingStation _station;
        /// <summary>
        /// Time.time at Start, which Walk measures against GiveUpSeconds.
        /// </summary>
        private float _since;
        /// <summary>
        /// Starting at negative infinity means the first LookSoon always passes the two-second
        /// check.
        /// </summary>
        private float _lookedAt = float.NegativeInfinity;
        private readonly ReachClock _clock = new ReachClock();
        private string _itemId = "";
        /// <summary>
        /// Maps a station's instance ID to the time before which this settler skips it.
        /// </summary>
        private readonly Dictionary<int, float> _restUntil = new Dictionary<int, float>();
        /// <summary>
        /// Maps a piece's tag to the day its "no station" line was last logged.
        /// </summary>
        private readonly Dictionary<string, int> _toldNone = new Dictionary<string, int>();
        /// <summary>
        /// Kinds that were missing at the previous look. A missing piece is reported only if it is
        /// still missing at the next look.
        /// </summary>
        private readonly HashSet<GearKind> _missingBefore = new HashSet<GearKind>();
        private ItemDrop.ItemData _item;
        /// <summary>
        /// Set once the station is reached. From then on only the standing timer runs, and the
        /// give-up timer no longer applies.
        /// </summary>
        private bool _standing;
        /// <summary>
        /// True only for errands begun by StartMend, so that giving up also rests the colony's
        /// fetch of _fetchedKind.
        /// </summary>
        private bool _fetched;
        private GearKind _fetchedKind;
        /// <summary>
        /// The piece a chest piece is mended in place of, and the hut it goes back to once mended.
        /// </summary>
        private ItemDrop.ItemData _replaces;
        private ColonyBuilding _replacesHut;
        private SettlerGear _gear;

        /// <summary>Two seconds: the soonest a requested look may follow the last one.</summary>
        private const float SoonestSeconds = 2f;

        /// <summary>
        /// Asks for a look at the gear on the next tick, unless an errand is
        /// running or the last look was less than
        /// <see cref="SoonestSeconds" /> ago.
        /// </summary>
        public void LookSoon()
        {
            // Zeroing the countdown makes the next working tick perform a look.
            if (!Running && Time.time - _lookedAt >= SoonestSeconds) _check = 0f;
        }

        /// <summary>
        /// A non-null item means an errand is under way. End is what clears it.
        /// </summary>
        public bool Running => _item != null;
        public CraftingStation Station => _station;
        public void Reset()
        {
            End();
            // Clearing the missing-kind memory means a piece missing after a reset waits one
            // further look before it is reported.
            _check = 0f;
            _missingBefore.Clear();
        }

        /// <summary>Returns true if this settler's walking was drawn (repairing).</summary>
        public bool Tick(Citizen citizen, CitizenAI ai, bool working, float dt)
        {
            if (citizen == null || ai == null || citizen.Body == null) return false;
            // A settler who isn't working has nothing to repair: a running
            // errand stops with the shift.
            if (!working)
            {
                // The note is cleared on every non-working tick, so no repair message outlives the
                // shift.
                if (Running) End();
                citizen.Gear.SetNote("");
                return false;
            }
            // While an errand runs, no looks happen; Walk alone drives the settler.
            if (Running) return Walk(citizen, ai, dt);

            // Example: _check set to 10 with 0.02 s frames runs out after about 500 working ticks.
            _check -= dt;
            if (_check > 0f) return false;
            // No look in the middle of an attack: try again shortly.
            if (citizen.Body.InAttack())
            {
                // During an attack the look is retried half a second later instead of after the
                // full ten seconds.
                _check = 0.5f;
                return false;
            }
            // The countdown is set before Look runs, so the next look is ten seconds away whether
            // or not this one starts anything.
            _check = 10f;
            _lookedAt = Time.time;
            return Look(citizen);
        }

        /// <summary>One look at the gear: set what's wrong aside, keep the best, mend any of it.</summary>
        private bool Look(Citizen citizen)
        {
            SettlerGear gear = citizen.Gear;
            CitizenRecord record = citizen.Record;
            IReadOnlyList<GearKind> needs = GearRules.Needs(record.Job);
            ColonyBuilding hut = ColonyBuilding.FindById(record.Workplace);
            // Without a workplace, the tier caps use level 1, and every step below that needs the
            // hut is skipped.
            int level = hut != null ? hut.WorkLevel : 1;
            string colonyId = citizen.ColonyId;
            // When the wear percent is zero, an unbroken piece is never due; only broken pieces
            // are handled.
            int worn = Creative.GearWearPercent(colonyId);
            // Only the first problem found sets the note, so later kinds don't overwrite it.
            string placeNote = "";
            // Once an errand has started, no other can start during this look.
            bool fetching = false;
            var due = new List<KeyValuePair<GearKind, ItemDrop.ItemData>>();

            // A missing piece of a single-piece job is the problem carried
            // to the next look: only when it is still missing then is it
            // noted and tipped.
            var problems = new HashSet<GearKind>();
            foreach (GearKind kind in needs)
            {
                List<ItemDrop.ItemData> owned = gear.Owned(kind);
                // An empty kind clears its stop status. It is recorded as a problem only when the
                // job needs exactly one kind.
                if (owned.Count == 0)
                {
                    gear.SetStop(kind, "");
                    if (needs.Count == 1)
                    {
                        problems.Add(kind);
                        if (_missingBefore.Contains(kind))
                        {
                            if (placeNote.Length == 0) placeNote = GearWords.Note(
                                GearNeed.Missing, kind, "", 0);
                            Hugin(citizen, GearNeed.Missing, kind, "", 0);
                        }
                    }
                    continue;
                }
                // The piece in hand is judged, or the first owned piece if nothing is held.
                ItemDrop.ItemData held = gear.Held(kind) ?? owned[0];
                if (!GearItems.Mendable(held))
                {
                    gear.SetStop(kind, "");
                    continue;
                }
                bool broken = GearItems.IsBroken(held);
                // With a wear percent above zero, GearWear.RepairDue decides from the piece's
                // current and maximum durability whether an unbroken piece is due.
                if (!broken && !(worn > 0 && GearWear.RepairDue(
                        held.m_durability, held.GetMaxDurability(), true)))
                {
                    // Mendable and in one piece: a candidate for the fetch
                    // below.
                    gear.SetStop(kind, "");
                    due.Add(new KeyValuePair<GearKind, ItemDrop.ItemData>(kind, held));
                    continue;
                }

                // A broken piece first looks for a better one in the hut's
                // chest before anything is taken to a station.
                if (GearRules.MayLookForBetter(broken, true, false, false)
                    && hut != null
                    && gear.TakeBetter(held, Cap(kind, level), hut, out _) != null)
                {
                    // The broken piece goes back into the chest once a better one has been taken.
                    gear.PutBack(held, hut, out _);
                    gear.SetStop(kind, "");
                    continue;
                }

                // The Resting filter lets Nearest skip stations this settler recently failed to
                // reach. The out values feed the need, the note and the chest fallbacks below.
                CraftingStation station = GearStations.Nearest(held, colonyId,
                    citizen.transform.position, Resting, out string stationName,
                    out int levelNeeded, out bool stationFuel, out bool chestFuel);
                GearNeed need = GearWords.Need(true, broken, true,
                    station != null || chestFuel, stationFuel);
                if (placeNote.Length == 0)
                    placeNote = GearWords.Note(need, kind, stationName, stationFuel ? levelNeeded : 0);

                // When chestFuel is set, a broken piece is first swapped for a chest spare without
                // any walk.
                if (broken && chestFuel && hut != null
                    && gear.Take(kind, 0, Cap(kind, level), hut, out _) != null)
                {
                    gear.PutBack(held, hut, out _);
                    gear.SetStop(kind, "");
                    continue;
                }
                // Only the first such piece per look starts a trip; the others wait for a later
                // look. With chestFuel but no station, no trip starts and the kind carries no
                // stop.
                if (station != null || chestFuel)
                {
                    gear.SetStop(kind, "");
                    if (!fetching && station != null) fetching = Start(citizen, held, station);
                    continue;
                }
                // A broken piece must not immobilise the settler: a spare
                // from the chest is taken instead, else the lack is reported.
                if (broken && hut != null
                    && gear.Take(kind, 0, Cap(kind, level), hut, out _) != null)
                {
                    gear.PutBack(held, hut, out _);
                    gear.SetStop(kind, "");
                    continue;
                }

                // Nothing could be done here. The lack is logged at most once a day, a stop status
                // is set only for a broken piece, and a tip is shown when the need stops work.
                TellNone(citizen, held, stationName, levelNeeded);
                gear.SetStop(kind, broken
                    ? GearWords.StopStatus(held.m_shared.m_name, stationName, stationFuel ? levelNeeded : 0) : "");
                if (GearWords.Stops(need)) Hugin(citizen, need, kind, stationName, levelNeeded);
            }

            // With nothing else under way, a piece that's fine goes to the
            // station, mended, and back — capped to what this level's hut
            // allows.
            if (hut != null)
            {
                // The first due piece whose colony fetch isn't resting gets the trip, and the scan
                // ends once one has started.
                foreach (var pair in due)
                {
                    if (fetching) break;
                    if (!FetchResting(colonyId, pair.Key))
                        fetching = StartMend(citizen, gear, pair.Value, pair.Key,
                            Cap(pair.Key, level), hut, colonyId);
                }
            }
            // This look's missing kinds are kept for the next look to compare against.
            _missingBefore.Clear();
            _missingBefore.UnionWith(problems);
            gear.SetNote(placeNote);
            return fetching;
        }

        /// <summary>
        /// The tool tier cap for a gear kind at the hut's level: the hut's
        /// cap for axe, pickaxe and hoe, and nothing for the rest.
        /// </summary>
        private static int Cap(GearKind kind, int level)
        {
            // Example: an axe at level 1 is capped by HutLevels.ToolTierCap(ToolKind.Axe, 1),
            // while every other kind is uncapped at int.MaxValue.
            switch (kind)
            {
                case GearKind.Axe: return HutLevels.ToolTierCap(ToolKind.Axe, level);
                case GearKind.Pickaxe: return HutLevels.ToolTierCap(ToolKind.Pickaxe, level);
                case GearKind.Hoe: return HutLevels.ToolTierCap(ToolKind.Hoe, level);
                default: return int.MaxValue;
            }
        }

        /// <summary>
        /// Only this settler's own give-ups rest a station, and rests from other settlers don't
        /// apply.
        /// </summary>
        private bool Resting(CraftingStation station) =>
            _restUntil.TryGetValue(station.GetInstanceID(), out float until) && Time.time < until;

        private CraftingStation StationFor(ItemDrop.ItemData item, string colonyId, Vector3 from) =>
            GearStations.Nearest(item, colonyId, from, Resting,
                out _, out _, out _, out _);

        /// <summary>
        /// Takes a piece of this kind to the station and brings it back
        /// mended: one the settler owns if a station can mend it, else the
        /// best allowed one from the hut's chest. With no station the fetch
        /// rests for the colony.
        /// </summary>
        private bool StartMend(Citizen citizen, SettlerGear gear, ItemDrop.ItemData held,
            GearKind kind, int cap, ColonyBuilding hut, string colonyId)
        {
            Vector3 at = citizen.transform.position;
            // A piece the settler owns is preferred over one from the chest. The predicate accepts
            // only pieces that some non-resting station can mend.
            ItemDrop.ItemData item = gear.OwnToMend(held, it => StationFor(it, colonyId, at) != null);
            bool fromChest = item == null;
            if (fromChest) item = gear.TakeToMend(held, cap, hut, it => StationFor(it, colonyId, at) != null, out _);
            if (item == null) return false;
            // The station is looked up again for the chosen item. If it is null, the colony's
            // fetch of this kind rests for ten minutes.
            CraftingStation station = StationFor(item, colonyId, at);
            if (station == null)
            {
                RestFetch(colonyId, kind);
                return false;
            }
            bool started = Start(citizen, item, station);
            // Start always returns true, so _fetched records that this errand came from a fetch.
            _fetched = started;
            _fetchedKind = kind;
            // A piece from the chest is mended in place of the one held, which goes back once it is.
            _replaces = fromChest ? held : null;
            _replacesHut = hut;
            return started;
        }

        private bool Start(Citizen citizen, ItemDrop.ItemData item, CraftingStation station)
        {
            // Both the item and its tag are stored, and Walk abandons the errand if either stops
            // matching the inventory.
            _item = item;
            _itemId = GearItems.TagOf(item);
            _gear = citizen.Gear;
            // MendingId marks the piece on the settler's gear as under repair until End releases
            // it.
            _gear.MendingId = _itemId;
            _station = station;
            _since = Time.time;
            _by = 0f;
            _standing = false;
            float max = item.GetMaxDurability();
            // Example: durability 45 out of a maximum of 200 is 22.5%, which the "0" format rounds
            // to "(23%)". A maximum of zero logs 0%.
            Log.Info(citizen.CitizenName + " goes to repair their " + Prefab(item)
                   + " at the " + Localization.instance.Localize(station.m_name)
                   + " " + string.Format("({0:0}%)", max > 0f ? (item.m_durability / max * 100f) : 0f));
            citizen.Status = GearWords.RepairingStatus(item.m_shared.m_name);
            return true;
        }

        /// <summary>Walks to the station and spends a few seconds mending. Always owns the frame.</summary>
        private bool Walk(Citizen citizen, CitizenAI ai, float dt)
        {
            // Drop/eat and similar clear the recorded item: abandon the errand
            // rather than hold a reference the inventory no longer backs.
            if (_station == null || !citizen.Body.GetInventory().GetAllItems().Contains(_item)
                || GearItems.TagOf(_item) != _itemId) { End(); return false; }
            // The status is refreshed every frame while the errand runs.
            citizen.Status = GearWords.RepairingStatus(_item.m_shared.m_name);
            Vector3 at = _station.transform.position;
            if (!_standing)
            {
                // Only the approach is timed. Once the settler is standing, the three-second mend
                // always runs to the end.
                if (Time.time - _since > GiveUpSeconds)
                {
                    Log.Info(citizen.CitizenName + " couldn't get to the "
                           + Localization.instance.Localize(_station.m_name)
                           + " to repair their " + Prefab(_item)
                           + " " + string.Format("in {0:0} s; they try again later", GiveUpSeconds));
                    // This settler skips the unreachable station for two minutes. A fetch errand
                    // also rests the colony's fetch of its kind.
                    _restUntil[_station.GetInstanceID()] = Time.time + RestSeconds;
                    if (_fetched) RestFetch(citizen.ColonyId, _fetchedKind);
                    End();
                    // Zeroing the countdown makes the next working tick look again, so another
                    // station or a spare can be tried.
                    _check = 0f;
                    return false;
                }
                // Until the reach rules allow it, the frame is spent walking, and Tick reports the
                // walking as drawn.
                if (!ReachRules.MayTake(ai.Reach(at, ReachKind.Station, _clock, "the station", "repair at it"))) return true;
                _standing = true;
            }
            ai.Idle();
            ai.Face(at);
            _by += dt;
            // Example: at a dt of 0.02, 150 frames of standing complete the mend.
            if (_by < 3f) return true;

            citizen.Gear.Repaired(_item);
            Log.Info(citizen.CitizenName + " repaired their " + Prefab(_item)
                   + " at the " + Localization.instance.Localize(_station.m_name));
            if (_replaces != null) citizen.Gear.PutBack(_replaces, _replacesHut, out _);
            // End runs first and releases the mended piece, so the follow-up Look can start the
            // next errand at once. Its result is ignored and false is returned.
            End();
            Look(citizen);
            return false;
        }

        /// <summary>Ends the errand and releases the piece being mended.</summary>
        private void End()
        {
            // MendingId is cleared only while it still names this errand's piece, so a newer mark
            // is left alone.
            if (_gear != null && _gear.MendingId == _itemId) _gear.MendingId = "";
            _gear = null;
            _fetched = false;
            _replaces = null;
            _replacesHut = null;
            _item = null;
            _itemId = "";
            _station = null;
            _standing = false;
            _by = 0f;
        }

        /// <summary>Logs that no station can repair this piece, at most once per day per piece.</summary>
        private void TellNone(Citizen citizen, ItemDrop.ItemData item,
            string stationName, int levelNeeded)
        {
            string id = GearItems.TagOf(item);
            int today = Today();
            // A second report for the same piece on the same day returns here without logging.
            if (_toldNone.TryGetValue(id, out int last) && last == today) return;
            _toldNone[id] = today;
            Log.Info(citizen.CitizenName + "'s " + Prefab(item)
                   + " needs a " + Localization.instance.Localize(stationName)
                   + " (level " + levelNeeded + ") for repairs; none in the colony");
        }

        /// <summary>
        /// The Hugin tip of an unmet gear need: the token's text, localized,
        /// with the settler's name and the localized arguments.
        /// </summary>
        private static void Hugin(Citizen citizen, GearNeed need, GearKind kind,
            string stationName, int levelNeeded)
        {
            string token = GearWords.HuginToken(need);
            // A need with no tip token shows nothing.
            if (token.Length == 0) return;
            string[] args = GearWords.HuginArgs(
                need, citizen.CitizenName, kind, stationName, levelNeeded);
            var localized = new object[args.Length];
            for (int i = 0; i < args.Length; i++)
                localized[i] = i == 0 ? (object)args[i] : Localization.instance.Localize(args[i]);
            // The tip's text is the localized "$" + token, filled in by SafeText.Format, and it is
            // shown per colony.
            HuginTips.ShowRepeating(token, citizen.ColonyId,
                SafeText.Format(Localization.instance.Localize("$" + token), localized));
        }

        private static string Prefab(ItemDrop.ItemData item)
        {
            // The drop prefab's name is used for logs, or the shared item name if there is no
            // prefab.
            return item.m_dropPrefab != null ? item.m_dropPrefab.name : item.m_shared.m_name;
        }

        /// <summary>The day number of the world's timeline — a "once per day" stamp.</summary>
        private static int Today()
        {
            // The day is 0 when EnvMan or ZNet is missing, so every once-a-day check then falls on
            // that same day.
            return EnvMan.instance != null && ZNet.instance != null
                ? EnvMan.instance.GetDay(ZNet.instance.GetTimeSeconds()) : 0;
        }
    }
}
