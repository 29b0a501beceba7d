using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using UnityEngine;
using VikingColonies.Buildings;
using VikingColonies.Core;
using VikingColonies.Jobs;

namespace VikingColonies.Colony
{
    // A memorial: the colony's dead written down where anyone may read them. The stone keeps
    // its own copy of the list and takes new names from the colony's town hall.
    public class MemorialStone : MonoBehaviour, Hoverable, Interactable
    {
        private const float TickSeconds = 5f;

        private static readonly List<MemorialStone> s_all = new List<MemorialStone>();
        public static IReadOnlyList<MemorialStone> All => s_all;

        private ZNetView _nview;
        private float _timer = 1f;
        private int _page;
        private bool _strangerLogged;

        // The list in the ZDO is decoded once per change of it rather than once a read.
        private FallenList _words;
        private uint _wordsRevision;

        public bool IsValid => _nview != null && _nview.IsValid();

        private ZDO Zdo => IsValid ? _nview.GetZDO() : null;
        public string ColonyId => Zdo?.GetString("vc_colony_id", "") ?? "";

        public FallenList Words
        {
            get
            {
                var zdo = Zdo;
                if (zdo == null) return new FallenList();

                // DataRevision changes on any write to the ZDO, so the list is decoded again even
                // when some other field changed.
                if (_words == null || zdo.DataRevision != _wordsRevision)
                {
                    _words         = FallenList.Decode(zdo.GetString("vc_memorial_words", ""));
                    _wordsRevision = zdo.DataRevision;
                }

                return _words;
            }
        }

        private void Awake()
        {
            _nview = GetComponent<ZNetView>();
            if (!IsValid) return;

            s_all.Add(this);
        }

        private void OnDestroy() => s_all.Remove(this);

        // ---- which colony, which names --------------------------------------

        private void Update()
        {
            if (!IsValid || !_nview.IsOwner()) return;

            _timer -= Time.deltaTime;
            if (_timer > 0f) return;
            _timer = TickSeconds;

            JoinColony();
            TakeWords();
        }

        // Claimed once, by whichever colony's building covers the ground it was raised on, and is
        // that colony's from then on.
        private void JoinColony()
        {
            // Unlike a field, a stone that has a colony never moves to another, even when that
            // colony's hall is gone.
            if (ColonyId.Length > 0) return;

            var area = ColonyAreas.BuildingAt(transform.position);
            if (area == null || area.ColonyId.Length == 0) return;

            var creator = Zdo.GetLong(ZDOVars.s_creator, 0L);
            if (creator != 0L && !ColonyPermissions.MayBuildAt(area, transform.position, creator))
            {
                if (!_strangerLogged)
                    Log.Info($"Memorial stone at {transform.position}: its raiser may not manage colony {area.ColonyId}; it stays out of it");
                _strangerLogged = true;
                return;
            }

            Zdo.Set("vc_colony_id", area.ColonyId);
            Log.Info($"Memorial stone at {transform.position} joined colony {area.ColonyId}");
        }

        // Takes the names the town hall keeps into the stone. Without a hall the stone keeps
        // what it already has.
        private void TakeWords()
        {
            var colony = ColonyId;
            if (colony.Length == 0) return;

            var hall = ColonyBuilding.FindTownHall(colony);
            var module = hall != null && hall.IsValid ? hall.GetComponent<TownHallModule>() : null;
            if (module == null) return;

            var mine = Words;

            // Only written back when something new came in, or the stone has never been saved.
            if (!mine.MergeFrom(module.Fallen.WordsOnly()) && FallenList.IsSaved(Zdo.GetString("vc_memorial_words", "")))
                return;		// already the colony's, with nothing new to add

            Zdo.Set("vc_memorial_words", mine.Encode());
            // Clearing the cache makes the next read decode what was written rather than trust the
            // merged copy.
            _words = null;
        }

        // ---- Hoverable / Interactable ---------------------------------------

        public string GetHoverText()
        {
            if (!IsValid) return "";

            var count = string.Format(Localization.instance.Localize("$vc_memorial_count"), Words.Lines.Count);
            return Localization.instance.Localize("$vc_memorial") + ": " + count +
                   Localization.instance.Localize("\n[<color=yellow><b>$KEY_Use</b></color>] $vc_memorial_read");
        }

        public string GetHoverName() => Localization.instance.Localize("$vc_memorial");
        public float GetHoverOffset() => 0f;

        // One page to a reading. The first reading opens on the first page, and every reading
        // after that on the next one.
        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            if (hold || !IsValid || TextViewer.instance == null) return false;

            var page       = MemorialText.Page(Words, _page);
            // Page returns the page it actually showed, so past the end this follows that page
            // rather than running on; the counter lives on this client alone and is not shared.
            _page          = page.Page + 1;

            TextViewer.instance.ShowText(TextViewer.Style.Rune,
                Localization.instance.Localize("$vc_memorial"), Text(page), true);
            return true;
        }

        public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

        // ---- what is on the stone -------------------------------------------

        internal static string Text(MemorialPage page)
        {
            var loc  = Localization.instance;
            var text = new StringBuilder(loc.Localize("$vc_memorial_first"));

            // The page counter is shown only when there are two or more pages.
            if (page.Pages > 1) text.Append(' ').Append(string.Format(loc.Localize("$vc_memorial_page"), page.Page + 1, page.Pages));

            foreach (var line in page.Lines) text.Append('\n').Append(Line(line));

            return text.ToString();
        }

        // One of the dead: name, job if any, day and cause.
        internal static string Line(FallenLine line)
        {
            var loc   = Localization.instance;
            // SafeText.Format is used here, so a cause token taken from saved data does not go
            // straight into string.Format.
            var cause = SafeText.Format(loc.Localize(line.Cause), loc.Localize(line.CauseArg));

            var job   = JobDefinitions.TitleOf(line.Job);

            var said  = job.Length > 0
                ? string.Format(loc.Localize("$vc_memorial_line"), line.Name, job, line.Day, cause)
                : string.Format(loc.Localize("$vc_memorial_line_short"), line.Name, line.Day, cause);

            // One who came back is greyed out, with the day of their return.
            if (!line.Returned) return said;

            // The returned note goes inside the grey colour tag, so both are greyed together.
            return "<color=#9a9a9a>" + said + " " + string.Format(loc.Localize("$vc_memorial_returned"), line.BackDay) + "</color>";
        }
    }

    // Records an event in the colony's saga at its town hall; nothing if the hall cannot be found.
    internal static class Saga
    {
        public static void Record(string colonyId, string kind, params string[] args)
        {
            if (string.IsNullOrEmpty(colonyId)) return;

            var hall   = ColonyBuilding.FindTownHall(colonyId);
            var module = hall != null ? hall.GetComponent<TownHallModule>() : null;
            // The object cast compares against a real null, bypassing Unity's overloaded equality
            // for destroyed components.
            if ((object)module == null) return;

            module.Record(kind, args);
        }

        // The word a building is named by: its type's name token, or its type id without a type.
        public static string HutWord(ColonyBuilding building)
            => building == null ? "" : building.Type == null ? building.TypeId : building.Type.NameToken;
    }
}
