/*
 * Drives controller navigation over a window's panel. Every frame, Tick collects the active
 * buttons and toggles. Only when that set or their places change does Link rewrite each control's
 * explicit up/down/left/right links from positions and pick the controls a fresh choice may start
 * from. Tick then reads the event system's selection and, when nothing in the panel is selected,
 * restores or picks one, moving the highlight frame and held tooltip onto it. _shown and _places
 * are parallel lists, index for index, and _main/_mainIndex map the starting candidates back into
 * them.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using VikingColonies.Core;

namespace VikingColonies.Gui
{
    /// Gives a controller the same places to go a mouse already has on this window — its
    /// buttons and ticks — and says where it is, since there is no cursor on screen.
    ///
    /// It understands nothing of the panel. The controls are read off `GetComponentsInChildren`
    /// as they are, and their own sizes and positions are what say where they are — so adding
    /// one to the window needs nothing changed here.
    internal sealed class GamepadChoice
    {
        /// <summary>
        /// The places as they were at the last choice, kept so a lost selection can be found again
        /// after the layout moves.
        /// </summary>
        private List<VikingColonies.Core.UiBox> _lastPlaces = new List<VikingColonies.Core.UiBox>();
        /// <summary>
        /// Index into _shown of the last choice, or -1 for none.
        /// </summary>
        private int _lastIndex = -1;
        private readonly List<Selectable> _shown = new List<Selectable>();
        private readonly List<VikingColonies.Core.UiBox> _places = new List<VikingColonies.Core.UiBox>();
        private readonly List<Selectable> _found = new List<Selectable>();
        private readonly List<VikingColonies.Core.UiBox> _main = new List<VikingColonies.Core.UiBox>();
        /// <summary>
        /// For each entry of _main, its index in _shown and _places.
        /// </summary>
        private readonly List<int> _mainIndex = new List<int>();

        /// <summary>
        /// Reused corner buffer, so Place allocates nothing.
        /// </summary>
        private static readonly Vector3[] s_corners = new Vector3[4];

        private GameObject _frame;

        /// The control a controller is on, or null.
        public Selectable Chosen
        {
            get { return _lastIndex < 0 || _lastIndex >= _shown.Count ? null : _shown[_lastIndex]; }
        }

        /// Whether the frame is up and parented to the chosen control.
        public bool Framed
        {
            get
            {
                return Chosen != null && _frame != null && _frame.activeInHierarchy &&
                       _frame.transform.parent == Chosen.transform;
            }
        }

        // The control whose tip was last shown, so switching control hides it.
        private Selectable _tipOf;

        /// Run every frame the window is up. Does the work only when it has to.
        public void Tick(GameObject panel, Selectable tab)
        {
            var es = EventSystem.current;
            if (es == null || panel == null) return;

            // Off the gamepad nothing is kept, so the next controller use starts from a fresh
            // choice.
            if (!ZInput.IsExclusiveGamepadActive()) { Drop(panel); return; }

            bool rebuilt = Collect(panel);
            if (rebuilt) Link(panel);

            // Where the game says it is right now.
            var at = es.currentSelectedGameObject;
            int index = -1;
            // Finds the selection among the shown controls; stays -1 when the selection is outside
            // the panel or there is none.
            for (int i = 0; at != null && i < _shown.Count; i++)
                if (_shown[i].gameObject == at) index = i;

            if (index < 0)
            {
                int p;
                if (_lastIndex < 0)
                {
                    // For a first choice, the tab's bottom edge is passed as the limit, or
                    // float.MaxValue when there is no active tab.
                    float top = (tab != null && tab.isActiveAndEnabled) ? Place(panel.transform, tab).Bottom : float.MaxValue;
                    p = GamepadMap.First(_main, top);
                }
                else p = GamepadMap.Same(_lastPlaces, _lastIndex, _main);
                // p indexes _main, so _mainIndex turns it back into an index of _shown.
                index = p >= 0 ? _mainIndex[p] : -1;
                if (index >= 0) es.SetSelectedGameObject(_shown[index].gameObject);
            }

            if (rebuilt || index != _lastIndex)
            {
                // A copy, because _places is rewritten in place on the next change.
                _lastPlaces = new List<UiBox>(_places);
                _lastIndex = index;
                Frame(index >= 0 ? _shown[index] : null);
                ShowTip(index >= 0 ? _shown[index] : null);
            }
        }

        /// Moves the controller's choice to `control`. Does nothing off the gamepad: a mouse
        /// wants the control under the cursor.
        public void Choose(Selectable control)
        {
            if (control == null || EventSystem.current == null || !ZInput.IsExclusiveGamepadActive()) return;
            EventSystem.current.SetSelectedGameObject(control.gameObject);
        }

        /// Whether the chosen control sits in the same row as `tab`.
        public bool ChosenInRowOf(GameObject panel, Selectable tab)
        {
            Selectable low = Chosen;
            if (low == null || tab == null || panel == null) return false;
            var row = Place(panel.transform, low);
            var page = Place(panel.transform, tab);
            // Compares vertical centres with a 2-unit tolerance. Example: a control with Top 40
            // and Height 20 has centre 30, and a tab with Top 41 and Height 20 has centre 31. They
            // differ by 1, so they are in the same row.
            return Mathf.Abs(row.Top - row.Height / 2f - (page.Top - page.Height / 2f)) < 2f;
        }

        /// The window is going. Deselect anything inside the panel, then forget everything.
        public void Drop(GameObject panel)
        {
            var es = EventSystem.current;
            var at = es != null ? es.currentSelectedGameObject : null;
            // A selection outside this panel is left alone.
            if (at != null && panel != null && at.transform.IsChildOf(panel.transform))
                es.SetSelectedGameObject(null);

            Forget();
        }

        /// Forget everything it knows: hides the frame and the tip and clears the lists.
        public void Forget()
        {
            ShowTip(null);
            Frame(null);
            _lastIndex = -1;
            _lastPlaces.Clear();
            _shown.Clear();
            _places.Clear();
            _main.Clear();
            _mainIndex.Clear();
        }

        /// How many of the shown controls can be reached by walking the navigation links from
        /// the chosen one, and which cannot.
        public string ReachForTest()
        {
            Selectable at = Chosen;
            if (at == null) return "nothing chosen";

            // A breadth-first walk over the four explicit links. seen keeps any control from being
            // queued twice, so loops in the links end.
            var seen = new HashSet<Selectable> { at };
            var queue = new Queue<Selectable>();
            queue.Enqueue(at);
            while (queue.Count > 0)
            {
                var nav = queue.Dequeue().navigation;
                foreach (var n in new[] { nav.selectOnUp, nav.selectOnDown, nav.selectOnLeft, nav.selectOnRight })
                    if (n != null && seen.Add(n)) queue.Enqueue(n);
            }

            var never = new List<string>();
            foreach (var s in _shown)
                if (!seen.Contains(s)) never.Add(Words(s));
            return $"reached {_shown.Count - never.Count} of {_shown.Count}, unreached {never.Count}" +
                   (never.Count > 0 ? ": " + string.Join(", ", never) : "");
        }

        public static string Words(Selectable s)
        {
            var text = s.GetComponentInChildren<Text>();
            if (text != null && !string.IsNullOrEmpty(text.text)) return text.text;
            // Uses the label text first. Otherwise toggles and table rows get a generic word, and
            // anything else its object name.
            return s is Toggle ? "a tick" : s.name == "vc_table_row" ? "a table row" : s.name;
        }

        /// The window's buttons and ticks. Returns whether the list — or where any of them
        /// are — has changed, which is the only time anything needs doing.
        private bool Collect(GameObject panel)
        {
            _found.Clear();
            panel.GetComponentsInChildren(false, _found);
            // Walks backwards so RemoveAt does not shift indices still to be visited. Only active,
            // enabled Buttons and Toggles are kept.
            for (int i = _found.Count - 1; i >= 0; i--)
                if (!_found[i].isActiveAndEnabled || (!(_found[i] is Button) && !(_found[i] is Toggle))) _found.RemoveAt(i);

            bool changed = _found.Count != _shown.Count;
            // First checks for the same controls in the same order, then for the same places. Any
            // difference rebuilds both lists.
            for (int i = 0; !changed && i < _found.Count; i++) changed = _found[i] != _shown[i];
            if (!changed)
            {
                for (int i = 0; !changed && i < _found.Count; i++)
                    changed = !Same(Place(panel.transform, _found[i]), _places[i]);
                if (!changed) return false;
            }

            _shown.Clear();
            _shown.AddRange(_found);
            _places.Clear();
            foreach (var s in _shown)
            {
                _places.Add(Place(panel.transform, s));
                UiKit.LitWhenChosen(s);
            }
            return true;
        }

        // What each one points at on each side, by where it sits rather than where it was
        // built. Then the controls that lie on the panel's rect are the ones a fresh choice
        // may start from.
        private void Link(GameObject panel)
        {
            for (int i = 0; i < _shown.Count; i++)
            {
                // Explicit mode makes the event system follow exactly these links rather than
                // finding neighbours itself.
                _shown[i].navigation = new Navigation
                {
                    mode = Navigation.Mode.Explicit,
                    selectOnUp = Neighbour(i, PadWay.Up),
                    selectOnDown = Neighbour(i, PadWay.Down),
                    selectOnLeft = Neighbour(i, PadWay.Left),
                    selectOnRight = Neighbour(i, PadWay.Right),
                };
            }

            var draw = ((RectTransform)panel.transform).rect;
            _main.Clear();
            _mainIndex.Clear();
            for (int i = 0; i < _places.Count; i++)
            {
                var p = _places[i];
                // Must land on the panel's rect.
                if (p.X < draw.xMin || p.X > draw.xMax || p.Top > draw.yMax || p.Bottom < draw.yMin) continue;
                _main.Add(p);
                _mainIndex.Add(i);
            }

            // When none lies on it, every control is one to walk among.
            if (_main.Count == 0)
            {
                _main.AddRange(_places);
                for (int i = 0; i < _places.Count; i++) _mainIndex.Add(i);
            }
        }

        /// The control that `way` from `from` reaches, as `GamepadMap.Next` finds it, or null.
        private Selectable Neighbour(int from, PadWay way)
        {
            // When GamepadMap.Next returns -1 the link is null, and the selection does not move
            // that way.
            int go = GamepadMap.Next(_places, from, way);
            return go < 0 ? null : _shown[go];
        }

        private void Frame(Selectable control)
        {
            if (control == null)
            {
                if (_frame != null) _frame.SetActive(false);
                return;
            }
            if (_frame == null) _frame = UiKit.ChosenFrame();
            _frame.transform.SetParent(control.transform, false);
            // As the last sibling, the frame draws over the control's other children.
            _frame.transform.SetAsLastSibling();
            _frame.SetActive(true);
        }

        private void ShowTip(Selectable control)
        {
            // Only a change of control touches the tooltip.
            if (control == _tipOf) return;
            _tipOf = control;
            // With no control, or when HoldTooltip returns false, any held tooltip is dropped.
            if (control == null || !UiKit.HoldTooltip(control)) UiKit.DropHeldTooltip();
        }

        private static UiBox Place(Transform panel, Selectable s)
        {
            ((RectTransform)s.transform).GetWorldCorners(s_corners);
            // Corners 0 and 2 are the bottom-left and top-right, taken into panel space. Example:
            // a=(10,20) and b=(50,40) give X 30, Top 40, Width 40, Height 20.
            Vector3 a = panel.InverseTransformPoint(s_corners[0]), b = panel.InverseTransformPoint(s_corners[2]);
            return new UiBox((a.x + b.x) / 2f, b.y, b.x - a.x, b.y - a.y);
        }

        private static bool Same(UiBox a, UiBox b)
        {
            // Uses a half-unit tolerance.
            return Mathf.Abs(a.X - b.X) < 0.5f && Mathf.Abs(a.Top - b.Top) < 0.5f && Mathf.Abs(a.Width - b.Width) < 0.5f &&
                   Mathf.Abs(a.Height - b.Height) < 0.5f;
        }
    }
}
