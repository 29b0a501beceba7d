/*
 * Every two seconds Update runs Refresh, which walks colony huts within 70 m that the local player
 * may manage and builds facts for each one through Facts. Facts draws on a worker index built once
 * per refresh and a per-colony cache of free settlers. HutSigns picks each hut's sign and then the
 * nearest few, and Show binds those to a pool of UI parts under the enemy HUD root. Every frame
 * LateUpdate places each bound part over its hut's roof, where it bobs, scales and fades with
 * distance. Roof heights come from downward raycasts, cached per hut for 30 s, and the static
 * properties hold a text summary of the last refresh and frame.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;
using VikingColonies.Buildings;
using VikingColonies.Construction;
using VikingColonies.Core;
using VikingColonies.DevTools;

namespace VikingColonies.Gui
{
    // SPEC.md: "a sign floats over every hut a player could want to name - an empty
    // chest asking for what it is for, a job hut with nobody holding the job, a
    // builder's hut whose site is waiting on something".
    //
    // The idle signs already live on the settler, where the people are. Hut signs
    // live on the building, where the problems are. Only the one with the problem
    // shows one - the hut that is meant to flow around itself does not speak to
    // anybody - and only the nearest few of those, because the point of naming a
    // hut is to find it, not to put an icon over every thatch roof in the valley.
    internal sealed class HutSignsView : MonoBehaviour
    {
        /// <summary>
        /// Rebuilt each refresh with one entry per kept sign: hut name, sign name, rounded distance
        /// and roof height above the hut origin, joined by "; ".
        /// </summary>
        public static string Describe { get; private set; } = "";
        /// <summary>
        /// Lists every unfinished hut in range, including ones with no sign, with what it needs and
        /// how long _siteHold reports that need held.
        /// </summary>
        public static string SitesNow { get; private set; } = "";
        /// <summary>
        /// Counts the parts that were actually visible in the last LateUpdate.
        /// </summary>
        public static int DrawnNow { get; private set; }
        public static bool HiddenNow { get; private set; }

        /// <summary>
        /// The sine in LateUpdate swings the sign 3 px up and down once every 2.4 s.
        /// </summary>
        private const float BobPixels = 3f;
        private const float BobSeconds = 2.4f;
        // A piece can be placed or torn down without fixing the hut that holds it,
        // and the sign must still meet the roof a wall higher up has become.
        // Nothing in the build flow names that fact, so this says it every half minute.
        private const float RoofEverySeconds = 30f;

        /// <summary>
        /// Filled on the first roof raycast; zero means the "piece" layer has not been looked up
        /// yet.
        /// </summary>
        private static int s_pieceMask;
        /// <summary>
        /// The signs bound to parts by the last Show, read every frame by LateUpdate.
        /// </summary>
        private readonly List<Shown> _shown = new List<Shown>();
        /// <summary>
        /// A pool of parts that grows to the largest kept count and never shrinks; parts beyond the
        /// current count are deactivated.
        /// </summary>
        private readonly List<HutSignPart> _parts = new List<HutSignPart>();
        /// <summary>
        /// Both holds are keyed by hut id and are given the ids seen in each refresh through Keep.
        /// </summary>
        private readonly IdleHold _siteHold = new IdleHold();
        private readonly IdleHold _emptyHold = new IdleHold();
        /// <summary>
        /// Maps a hut id to its roof y and the Time.time when that y was measured.
        /// </summary>
        private readonly Dictionary<string, KeyValuePair<float, float>> _roofs =
            new Dictionary<string, KeyValuePair<float, float>>();
        /// <summary>
        /// Keyed by item name or prefab; null sprites are stored too, so a failed lookup is not
        /// tried again.
        /// </summary>
        private readonly Dictionary<string, Sprite> _icons = new Dictionary<string, Sprite>();
        private Transform _layer;
        /// <summary>
        /// Starts at zero, so the first Update with a player refreshes at once.
        /// </summary>
        private float _timer;

        private sealed class Shown
        {
            public ColonyBuilding Hut;
            public HutSign Sign;
            public HutSignPart Part;
            public float Metres;
        }

        private void Update()
        {
            // With no local player the timer does not run, and the signs keep their last binding
            // until LateUpdate hides them.
            if (Player.m_localPlayer == null) return;
            _timer -= Time.deltaTime;
            if (_timer > 0f) return;
            _timer = 2f;
            IdleWatch.Look();
            Refresh();
        }

        private void LateUpdate()
        {
            // Whether the signs are hidden is decided once per frame, and it hides every sign
            // together.
            bool hide = Hidden() || CamNames.On;
            HiddenNow = hide;
            bool global = hide;
            Camera cam = Utils.GetMainCamera();
            Player player = Player.m_localPlayer;
            int drawn = 0;
            foreach (Shown s in _shown)
            {
                // A part destroyed elsewhere is skipped here, and Show replaces it on the next
                // refresh.
                if (s.Part.Root == null) continue;
                bool show = !global && cam != null && player != null
                    && s.Hut != null && s.Hut.IsValid;
                if (show)
                {
                    // Once a hut's 30 s stamp has run out, this call raycasts again, so the
                    // physics work can happen inside LateUpdate.
                    Vector3 top = RoofTop(s.Hut);
                    float metres = Vector3.Distance(top, player.transform.position);
                    Vector3 screen = Utils.WorldToScreenPointScaled(cam, top);
                    // z > 0 keeps only points in front of the camera; the 60 m limit is tighter
                    // than the 70 m one in Refresh, so a sign chosen at 65 m stays hidden until
                    // the player is within 60 m.
                    show = screen.z > 0f && metres < 60f;
                    if (show)
                    {
                        // At Time.time 0.6 s this is sin(2π·0.6/2.4) = sin(π/2) = 1, which gives
                        // +3 px.
                        float bob = Mathf.Sin(Time.time * 2f * Mathf.PI / BobSeconds) * BobPixels;
                        s.Part.Rect.position = new Vector3(screen.x, screen.y + bob, 0f);
                        float size = HutSigns.Scale(metres);
                        s.Part.Rect.localScale = new Vector3(size, size, 1f);
                        s.Part.Fade.alpha = HutSigns.Alpha(metres);
                    }
                }
                // SetActive is called only when the state changes.
                if (s.Part.Root.activeSelf != show) s.Part.Root.SetActive(show);
                // activeInHierarchy also needs the HUD parent to be active, so signs under a
                // hidden layer are not counted.
                if (show && s.Part.Root.activeInHierarchy) drawn++;
            }
            DrawnNow = drawn;
        }

        internal static bool HiddenNowForWords() { return Hidden(words: true); }

        /// <summary>
        /// Returns true when there is no player; otherwise it passes HutSigns.Hidden whether any
        /// overlay or menu is open, whether the player is placing pieces, and the words flag.
        /// </summary>
        private static bool Hidden(bool words = false)
        {
            Player player = Player.m_localPlayer;
            if (player == null) return true;
            return HutSigns.Hidden(
                Hud.IsUserHidden() || Minimap.IsOpen() || InventoryGui.IsVisible() || Menu.IsVisible()
                    || TextInput.IsVisible() || StoreGui.IsVisible()
                    || Hud.IsPieceSelectionVisible() || Windows.AnyOpen(),
                player.InPlaceMode(), words);
        }

        private void Refresh()
        {
            Player player = Player.m_localPlayer;
            // When there is no player, found stays empty and Show deactivates every part.
            List<Shown> found = new List<Shown>();
            if (player != null)
            {
                Vector3 mine = player.transform.position;
                List<string> seen = new List<string>();
                List<string> sites = new List<string>();
                // Caches, per colony id, whether that colony has a free settler, and lasts only
                // for this refresh.
                Dictionary<string, bool> free = new Dictionary<string, bool>();
                Dictionary<string, List<string>> workers = WorkersByHut();
                foreach (ColonyBuilding hut in ColonyBuilding.All)
                {
                    // Huts without an id are skipped because the id keys the holds, the roof cache
                    // and the worker index.
                    if (hut == null || !hut.IsValid || hut.IsTownHall || string.IsNullOrEmpty(hut.Id)) continue;
                    float metres = Vector3.Distance(hut.transform.position, mine);
                    if (metres >= 70f || !Buildings.ColonyPermissions.LocalMayManage(hut)) continue;
                    // Huts that end up with no sign are still recorded as seen, so their hold
                    // entries are kept through Keep.
                    seen.Add(hut.Id);
                    HutSignFacts facts = Facts(hut, free, workers);
                    HutSign sign = HutSigns.For(facts);
                    if (!facts.Finished)
                    {
                        sites.Add(string.Format("{0} needs '{1}' held {2:0} s",
                            hut.TypeId, facts.SiteNeeds,
                            _siteHold.HeldFor(hut.Id, ZNet.instance != null
                                ? ZNet.instance.GetTimeSeconds() : Time.time)));
                    }
                    // A hut with no sign still added its site line above before being dropped
                    // here.
                    if (sign.Kind == HutSignKind.None) continue;
                    found.Add(new Shown { Hut = hut, Sign = sign, Metres = metres });
                }
                _siteHold.Keep(seen);
                _emptyHold.Keep(seen);
                SitesNow = string.Join("; ", sites);
            }

            // Nearest returns indices into found, and Show later binds part i to keep[i] in that
            // order.
            List<Shown> keep = HutSigns.Nearest(found.Select(f => f.Metres).ToList())
                .Select(i => found[i]).ToList();
            Show(keep);
            // RoofTop is called here as well, so a summary can also trigger a fresh raycast.
            Describe = string.Join("; ", keep.Select(s =>
                string.Format("{0}: {1} {2} m", s.Hut.Type != null
                    ? Localization.instance.Localize(s.Hut.Type.NameToken) : s.Hut.TypeId,
                    SignName(s.Sign), Mathf.RoundToInt(s.Metres))
                + " (" + (RoofTop(s.Hut).y - s.Hut.transform.position.y).ToString("0.0", CultureInfo.InvariantCulture) + " m up)"));
        }

        private static string SignName(HutSign sign)
        {
            // A site-item sign is named by its item name, a Mark by "!", and any other sign by its
            // prefab.
            if (sign.Kind == HutSignKind.SiteItem) return sign.ItemName;
            if (sign.Kind == HutSignKind.Mark) return "!";
            return sign.Prefab;
        }

        /// Built once a tick, not once a hut - the roster walk the index was there to avoid.
        private static Dictionary<string, List<string>> WorkersByHut()
        {
            // Every roster entry that has both a workplace and a citizen id is filed under the
            // workplace hut id; for example, two entries naming hut "h1" give workers["h1"] = [c1,
            // c2].
            Dictionary<string, List<string>> workers = new Dictionary<string, List<string>>();
            foreach (ColonyBuilding townHall in ColonyBuilding.TownHalls())
            {
                TownHallModule module = townHall.GetComponent<TownHallModule>();
                if (module == null) continue;
                foreach (RosterEntry e in module.Roster.Entries)
                {
                    if (e == null || string.IsNullOrEmpty(e.Workplace) || string.IsNullOrEmpty(e.CitizenId)) continue;
                    List<string> people;
                    if (!workers.TryGetValue(e.Workplace, out people)) workers[e.Workplace] = people = new List<string>();
                    people.Add(e.CitizenId);
                }
            }
            return workers;
        }

        private HutSignFacts Facts(ColonyBuilding hut, Dictionary<string, bool> free,
            Dictionary<string, List<string>> workers)
        {
            HutSignFacts facts = new HutSignFacts();
            // Uses network time when a ZNet instance exists and falls back to Time.time, the same
            // clock Refresh uses for its site line.
            double now = ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : Time.time;
            WorkerModule worker = hut.GetComponent<WorkerModule>();
            ConstructionModule site = hut.GetComponent<ConstructionModule>();

            facts.JobHut = worker != null && !string.IsNullOrEmpty(worker.JobId);
            facts.BuildsForOthers = hut.TypeId == "builder_hut";
            // A hut without a construction module counts as finished.
            facts.Finished = site == null || site.IsBuilt;
            BuildOrderRecord order = site != null ? site.Order : null;
            // Needs counts only while the order is not Done; a null Needs becomes "", so the
            // Length check below cannot fail.
            facts.SiteNeeds = order != null && order.State != BuildState.Done ? order.Needs ?? "" : "";
            // The site hold is given WaitingForMaterials or None, and the need counts as held
            // whenever See answers with anything but None.
            facts.SiteNeedsHeld = _siteHold.See(hut.Id, (facts.SiteNeeds.Length > 0
                ? IdleReason.WaitingForMaterials : IdleReason.None), now) != IdleReason.None;
            if (facts.JobHut)
            {
                List<string> people;
                workers.TryGetValue(hut.Id, out people);
                // When the hut has no roster entry, people stays null and the loop runs over an
                // empty list.
                foreach (string id in people ?? new List<string>())
                {
                    IdleReason listed = IdleWatch.Listed(id);
                    // Settlers listed with no reason or as Stuck add no status.
                    if (listed == IdleReason.None || listed == IdleReason.Stuck) continue;
                    facts.WorkerStatuses.Add(IdleWatch.StatusOf(id));
                }
                // A worker is wanted only for a finished job hut with nobody assigned, auto-hire
                // on, and no teardown in progress.
                bool wanted = facts.Finished && (people == null || people.Count == 0)
                    && worker.AutoHire && (site == null || !site.IsTakingDown);
                // Because of the &&, HasFreeSettler runs only for wanted huts, so the free cache
                // fills only for those huts' colonies.
                bool claimable = wanted && HasFreeSettler(hut.ColonyId, free);
                facts.NoWorkerHeld = _emptyHold.See(hut.Id, claimable
                    ? IdleReason.Unclaimed : IdleReason.None, now) != IdleReason.None;
                facts.ColonyHasFreeSettler = claimable;
            }
            return facts;
        }

        private static bool HasFreeSettler(string colonyId, Dictionary<string, bool> free)
        {
            // An empty colony id returns false without being cached.
            if (string.IsNullOrEmpty(colonyId)) return false;
            bool found;
            if (free.TryGetValue(colonyId, out found)) return found;
            ColonyBuilding townHall = ColonyBuilding.FindTownHall(colonyId);
            TownHallModule module = townHall != null ? townHall.GetComponent<TownHallModule>() : null;
            // A free settler is an entry that is not missing, has no job, and has Arrives exactly
            // equal to -1.
            bool any = module != null && module.Roster.Entries.Any(e =>
                e != null && !e.IsMissing && string.IsNullOrEmpty(e.Job) && e.Arrives == -1d);
            free[colonyId] = any;
            return any;
        }

        private void Show(List<Shown> keep)
        {
            // The HUD root is taken lazily and kept once it has been found.
            if (_layer == null) _layer = EnemyHud.instance != null ? EnemyHud.instance.m_hudRoot.transform : null;
            // With no layer, nothing is bound and LateUpdate has nothing to draw; existing parts
            // are left as they are.
            if (_layer == null) { _shown.Clear(); return; }
            while (_parts.Count < keep.Count) _parts.Add(UiKit.HutSign(_layer));
            for (int i = 0; i < _parts.Count; i++)
            {
                // A pooled part whose root was destroyed is replaced with a new one before it is
                // reused.
                if (_parts[i].Root == null) _parts[i] = UiKit.HutSign(_layer);
                if (i >= keep.Count) { _parts[i].Root.SetActive(false); continue; }
                keep[i].Part = _parts[i];
                UiKit.SetSign(_parts[i], Icon(keep[i].Sign));
            }
            _shown.Clear();
            _shown.AddRange(keep);
        }

        /// What the chest holds, or what the work wants - the same sprite InventoryGui
        /// drew in the row. A chest that lost the piece keeps its last answer until
        /// restart.
        private Sprite Icon(HutSign sign)
        {
            string key = sign.Kind == HutSignKind.SiteItem ? sign.ItemName : sign.Prefab;
            // A Mark sign or an empty key gets no sprite, and this result is not cached.
            if (string.IsNullOrEmpty(key) || sign.Kind == HutSignKind.Mark) return null;
            Sprite found;
            if (_icons.TryGetValue(key, out found)) return found;
            Sprite sprite = null;
            // A full chest shows the build icon of the piece prefab named by the key.
            if (sign.Kind == HutSignKind.ChestFull)
            {
                GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(key) : null;
                sprite = prefab != null ? prefab.GetComponent<Piece>()?.m_icon : null;
            }
            else if (ObjectDB.instance != null)
            {
                // A site item is named by its item name, anything else by prefab.
                ItemDrop item = sign.Kind == HutSignKind.SiteItem
                    ? ObjectDB.instance.m_items.Select(p => p != null ? p.GetComponent<ItemDrop>() : null)
                        .FirstOrDefault(d => d != null && d.m_itemData.m_shared.m_name == key)
                    : ObjectDB.instance.GetItemPrefab(key)?.GetComponent<ItemDrop>();
                // The sprite comes from the matched item's data and may be null.
                sprite = item != null ? item.m_itemData.GetIcon() : null;
            }
            // The result is cached even when it is null.
            _icons[key] = sprite;
            return sprite;
        }

        /// Where the sign goes. A piece can be placed or torn down without fixing the
        /// hut, and nothing in the build flow says which hut that was, so this runs on
        /// a 30 s stamp.
        private Vector3 RoofTop(ColonyBuilding hut)
        {
            Vector3 hutHere = hut.transform.position;
            KeyValuePair<float, float> stamped;
            // A height measured at 100 s is reused until Time.time reaches 130 s.
            if (_roofs.TryGetValue(hut.Id, out stamped) && Time.time - stamped.Value < RoofEverySeconds)
                return new Vector3(hutHere.x, stamped.Key, hutHere.z);
            if (s_pieceMask == 0) s_pieceMask = LayerMask.GetMask("piece");
            ConstructionModule module = hut.GetComponent<ConstructionModule>();
            // Houses measure over their placed pieces, other sites over their valid plan
            // positions, and huts without a module fall back to the hut centre.
            List<Vec3> spots = module == null ? new List<Vec3>()
                : module.IsHouse ? HutSigns.RoofSpots(module.HousePieces.Select(p => p.Position))
                : HutSigns.RoofSpots(module.Plan.Where(p => p.IsValid).Select(p => p.Position));
            if (spots.Count == 0) spots.Add(new Vec3(hutHere.x, 0f, hutHere.z));
            List<float> tops = new List<float>();
            foreach (Vec3 spot in spots)
            {
                RaycastHit hitInfo;
                // The ray starts 40 m above the hut origin and travels 45 m, so it only hits
                // pieces between 40 m above and 5 m below that origin.
                if (Physics.Raycast(new Vector3(spot.X, hutHere.y + 40f, spot.Z),
                        Vector3.down, out hitInfo, 45f, s_pieceMask))
                    tops.Add(hitInfo.point.y);
            }
            float localY = HutSigns.SignHeight(hutHere.y, tops);
            // The height is stamped even when no ray hit anything, so a miss is retried only after
            // 30 s.
            _roofs[hut.Id] = new KeyValuePair<float, float>(localY, Time.time);
            return new Vector3(hutHere.x, localY, hutHere.z);
        }
    }
}
