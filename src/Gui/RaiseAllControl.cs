/*
 * Drives the town hall's raise-all button through the states RaiseAll.Button picks: a disabled
 * "needs builder" label, a Start that must be pressed twice, and a Stop. Refresh recomputes the
 * state, label, interactability and cost tooltip from the hall each time it runs. Click moves the
 * arming and pending timers that Refresh reads back, and _shown carries Refresh's choice into
 * Click. Cost totals what the rising sites need up to the hall's hut cap and how much of that must
 * still be fetched. CostLine words it for chat and CostTip for the hover. Build must run before
 * Refresh does anything.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using VikingColonies.Buildings;
using VikingColonies.Config;
using VikingColonies.Construction;
using VikingColonies.Core;

namespace VikingColonies.Gui
{
    // “Raise all sites”: asks the town hall to raise every site that can still go up to the
    // hall's hut cap. The first press names the cost, a second press inside the window confirms.
    internal sealed class RaiseAllControl
    {
        private readonly Func<ColonyBuilding> _building;
        /// <summary>
        /// Posts a chat line; it is called with an empty string to take the cost question back.
        /// </summary>
        private readonly Action<string> _say;
        private Button _button;
        /// <summary>
        /// Set when the first press posted a cost line, so the timeout clears the chat only in that
        /// case.
        /// </summary>
        private bool _saidCost;
        /// <summary>
        /// The state Refresh last chose, or Stop right after a confirming press. Click acts only on
        /// Stop and Start.
        /// </summary>
        private RaiseAllButton _shown;

        /// <summary>
        /// Static, so it is shared by all instances and overwritten by every press that passes
        /// Click's guards.
        /// </summary>
        internal static RaiseAllControl LastAsker;               // the flash lands only where it was asked

        /// <summary>
        /// The end of the confirm window and the end of the start wait. Negative infinity means
        /// neither is running.
        /// </summary>
        private float _armedUntil = float.NegativeInfinity;
        private float _startSentUntil = float.NegativeInfinity;

        // How long a sent Start shows as Stop before the hall answers, and how often the tip is redone.
        const float StartWaitSeconds = 3f;
        const float TipRefreshSeconds = 2f;                 // the figure is a scan of every storeroom

        public RaiseAllControl(Func<ColonyBuilding> building, Action<string> say)
        {
            _building = building;
            _say = say;
        }

        public GameObject Build(Transform root, UiBox box)
        {
            _button = UiKit.BoxButton(root, "", box, Click);
            return _button.gameObject;
        }

        // Puts the question back and lets the tip be redone.
        public void Reset()
        {
            // This leaves _startSentUntil alone, so a Start sent just before a reset still shows
            // as Stop until its wait runs out.
            _armedUntil = float.NegativeInfinity;
            _saidCost = false;
            _tipAt = float.NegativeInfinity;
        }

        internal string TipForTest
        {
            get { return _button != null ? UiKit.TooltipText(_button) : ""; }
        }

        // Which button stands now, and which it is pressed as — so the one that must refuse a
        // press is tested without standing up a window's widgets.
        internal RaiseAllButton ShownForTest
        {
            get { return _shown; }
        }

        internal string LabelForTest
        {
            // Empty when the button was never built or has no Text child.
            get { return _button != null ? _button.GetComponentInChildren<Text>()?.text ?? "" : ""; }
        }

        internal void ClickForTest()
        {
            // Goes through the same guards as a real press, including the interactable flag.
            Click();
        }

        public void Refresh()
        {
            if (_button == null)
            {
                // Nothing is updated before Build has created the button.
                return;
            }
            ColonyBuilding hall = _building();
            TownHallModule module = hall != null ? hall.GetComponent<TownHallModule>() : null;
            if (module == null)
            {
                // The button hides when the building has no town hall module.
                _button.gameObject.SetActive(false);
                return;
            }

            string colony = hall.ColonyId;
            int cap = HallRules.PerksOf(colony).HutCap;
            // Only sites that GoesUp lets through are counted, the same filter Cost.Of uses, so
            // the button and the cost agree on which sites rise.
            int open = TownHallModule.RaiseSitesOf(colony).Count(delegate (ConstructionModule s) { return GoesUp(s, cap); });
            // pending keeps Stop on screen while the hall has a raise list, or while a Start that
            // was just sent is still inside StartWaitSeconds. For example, a press confirmed at
            // 100 s holds Stop until 103 s even if RaiseListNow is still null.
            bool pending = module.RaiseListNow != null || Time.time < _startSentUntil;
            _shown = RaiseAll.Button(ColonyConfig.HallLevels.Value, pending, open, ConstructionModule.HighestBuilderHutLevel(colony) > 0);

            _button.gameObject.SetActive(_shown != RaiseAllButton.None);
            // Start and Stop are pressable only for a local player who may manage the hall; the
            // needs-builder label never is.
            bool isManager = ColonyPermissions.LocalMayManage(hall);
            bool armed = RaiseAll.Armed(_armedUntil, Time.time);
            // The cost question times out, so its line goes with it instead of standing on.
            if (!armed && _saidCost)
            {
                _saidCost = false;
                _say("");
            }
            switch (_shown)
            {
                case RaiseAllButton.NeedsBuilder:
                    UiKit.SetLabel(_button, Words.L("$vc_raiseall_needs_builder"));
                    _button.interactable = false;
                    break;
                case RaiseAllButton.Stop:
                    UiKit.SetLabel(_button, Words.L("$vc_raiseall_stop"));
                    _button.interactable = isManager;
                    break;
                case RaiseAllButton.Start:
                    UiKit.SetLabel(_button, armed ? Words.L("$vc_raiseall_sure") : Words.Format("$vc_raiseall_button", cap));
                    _button.interactable = isManager;
                    break;
            }

            // While Start shows, the tooltip's cost is recomputed at most every TipRefreshSeconds.
            // Leaving Start clears the tooltip once and resets _tipAt, so the next Start rebuilds
            // it straight away.
            if (_shown == RaiseAllButton.Start && Time.time - _tipAt >= TipRefreshSeconds)
            {
                _tipAt = Time.time;
                _tipOn = UiKit.TooltipWords(_button, Words.L("$vc_raiseall_tip_topic"), CostTip(Cost.Of(hall)));
            }
            else if (_shown != RaiseAllButton.Start && _tipOn)
            {
                _tipOn = UiKit.TooltipWords(_button, null, null);
                _tipAt = float.NegativeInfinity;
            }
        }

        bool _tipOn;
        float _tipAt = float.NegativeInfinity;

        private void Click()
        {
            ColonyBuilding hall = _building();
            TownHallModule module = hall != null ? hall.GetComponent<TownHallModule>() : null;
            // The hall and the permission are checked again at press time, because they may have
            // changed since the last Refresh. The interactable flag set by Refresh or by an
            // earlier press is honoured as well.
            if (module == null || !ColonyPermissions.LocalMayManage(hall) || !_button.interactable)
            {
                return;
            }
            LastAsker = this;
            if (_shown == RaiseAllButton.Stop)
            {
                // Stopping also drops any pending confirm and start wait. The button stays
                // disabled until a later Refresh enables it again.
                _armedUntil = float.NegativeInfinity;
                _startSentUntil = float.NegativeInfinity;
                _button.interactable = false;
                module.RequestRaiseAll(false);
                return;
            }
            if (_shown != RaiseAllButton.Start)
            {
                return;
            }

            if (RaiseAll.Armed(_armedUntil, Time.time))
            {
                // Second press inside the window confirms
                _armedUntil = float.NegativeInfinity;
                _saidCost = false;
                // Setting _shown to Stop, together with the start wait, keeps Refresh showing Stop
                // while the hall has not yet answered.
                _shown = RaiseAllButton.Stop;
                _button.interactable = false;
                _startSentUntil = Time.time + StartWaitSeconds;
                module.RequestRaiseAll(true);
                return;
            }

            // First press asks
            _armedUntil = RaiseAll.ArmUntil(Time.time);
            _saidCost = true;
            UiKit.SetLabel(_button, Words.L("$vc_raiseall_sure"));
            Cost cost = Cost.Of(hall);
            _say(CostLine(cost));
            // Stamping _tipAt stops the next Refresh from recomputing the same cost straight after
            // this press.
            _tipAt = Time.time;
            _tipOn = UiKit.TooltipWords(_button, Words.L("$vc_raiseall_tip_topic"), CostTip(cost));
        }

        // The whole levy the open sites ask, with what the colony's stores and the open orders
        // do not already cover split off.
        sealed class Cost
        {
            public Dictionary<string, int> All;                    // the whole levy, what a raise walks in for
            public Dictionary<string, int> Find;                   // of that, what the stores do not already hold
            /// <summary>
            /// The number of sites counted and the hut cap they are raised to, used only for
            /// wording.
            /// </summary>
            public int Huts;
            public int Cap;

            /// <summary>
            /// Uses the same GoesUp filter as Refresh. held adds up what every unpaused open order
            /// still needs. available starts from the stores BuilderTools lists for the colony
            /// around the building, and each order's builder bag is then passed through
            /// HandOver.Available. StillToBring works Find out from all, held and available.
            /// </summary>
            public static Cost Of(ColonyBuilding building)
            {
                string colony = building.ColonyId;
                int cap = HallRules.PerksOf(colony).HutCap;
                List<ConstructionModule> sites = TownHallModule.RaiseSitesOf(colony).Where(delegate (ConstructionModule s) { return GoesUp(s, cap); }).ToList();
                Dictionary<string, int> all = RaiseAll.FullCost(sites.Select(delegate (ConstructionModule s) { return s.NeedsUpTo(cap); }));
                Dictionary<string, int> held = new Dictionary<string, int>();
                Dictionary<string, int> available = BuilderTools.StoresForBuilders(colony, building.transform.position, null);
                // Paused orders add nothing to held and do not change available.
                foreach (ConstructionModule site in ConstructionModule.OpenOrders(colony).Where(delegate (ConstructionModule s) { return !s.Order.Paused; }))
                {
                    NeedsTally.Add(held, site.RemainingNeeds());
                    available = HandOver.Available(available, HandOverFromBag.BuilderCarries(site));
                }
                return new Cost { All = all, Find = RaiseAll.StillToBring(all, held, available), Huts = sites.Count, Cap = cap };
            }
        }

        // The chat line for the first press, worded by how much is still to bring.
        private static string CostLine(Cost c)
        {
            int huts = c.Huts;
            // The case decides how much is named: three items of the levy, or two of the levy plus
            // one item still to find, or three plus a count of the items to find.
            switch (RaiseAll.CostForm(c.All, c.Find))
            {
                case RaiseAllCost.NoneInChests:
                    return Words.Pick("$vc_raiseall_cost_none", huts, huts, c.Cap, Items(c.All, 3));
                case RaiseAllCost.OneToBring:
                    return Words.Pick("$vc_raiseall_cost_find", huts, huts, c.Cap, Items(c.All, 2), Items(c.Find, 1));
                case RaiseAllCost.SomeToBring:
                    return Words.Pick("$vc_raiseall_cost_some", huts, huts, c.Cap, Items(c.All, 3), c.Find.Count);
                default:
                    return Words.Pick("$vc_raiseall_cost", huts, huts, c.Cap, Items(c.All, 3));
            }
        }

        // Every row, so the hover answers what the chat line leaves implicit.
        private static string CostTip(Cost c)
        {
            if (c.Huts == 0)
            {
                // With no sites there is no tooltip text at all.
                return null;
            }
            List<string> rows = new List<string> { Words.Pick("$vc_raiseall_tip_head", c.Huts, c.Huts, c.Cap) };
            List<RaiseCostRow> named = RaiseAll.CostRows(c.All, c.Find);
            if (named.Count == 0)
            {
                // When no rows are named, a single "free" row follows the heading.
                rows.Add(Words.L("$vc_raiseall_free"));
            }
            foreach (RaiseCostRow row in named)
            {
                string text = row.Amount + " " + ItemName(row.Item);
                // A row with something still to bring shows that amount through the find wording.
                rows.Add(row.ToBring > 0 ? Words.Format("$vc_raiseall_tip_find", text, row.ToBring) : text);
            }
            return string.Join("\n", rows);
        }

        // A site goes up while it is below the cap and has a next design.
        private static bool GoesUp(ConstructionModule site, int cap)
        {
            // For example, with cap 3 a level-2 site that has a next design goes up, while a
            // level-3 site does not.
            return site.Building.Level < cap && site.HasNextDesign;
        }

        // The first few items by name, then how many more.
        private static string Items(IReadOnlyDictionary<string, int> items, int most)
        {
            if (items.Count == 0)
            {
                // An empty set reads as free rather than as an empty list.
                return Words.L("$vc_raiseall_free");
            }
            string head = Words.Join(RaiseAll.Named(items, most).Select(delegate (RaiseCostRow r) { return r.Amount + " " + ItemName(r.Item); }));
            int notNamed = RaiseAll.NotNamed(items, most);
            // When NotNamed reports a positive count, the "more" phrase is appended with that
            // count; otherwise only the named items show.
            return notNamed <= 0 ? head : head + " " + Words.Pick("$vc_raiseall_more", notNamed, notNamed);
        }

        private static string ItemName(string prefab)
        {
            // Falls back to the raw prefab name when the item database or the prefab's ItemDrop is
            // missing; either way the result goes through localization.
            GameObject prefab_asset = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefab) : null;
            ItemDrop drop = prefab_asset != null ? prefab_asset.GetComponent<ItemDrop>() : null;
            return Words.L(drop != null ? drop.m_itemData.m_shared.m_name : prefab);
        }
    }
}
