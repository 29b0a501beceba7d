using System.Collections;
using System.Linq;
using System.Text;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;
using VikingColonies.Buildings;

namespace VikingColonies.Gui
{
    /// <summary>
    /// The pop-up every building interaction opens in: a wooden panel built once, refilled from live data while
    /// it's open, shut by the back key, the menu or walking off.
    /// </summary>
    internal abstract class WindowBase
    {
        /// <summary>
        /// Live data is read again at most every half second, not every frame.
        /// </summary>
        private const float RefreshSeconds = 0.5f;

        /// <summary>Counted off the target's position.</summary>
        private const float MaxDistance = 8f;

        private GameObject _panel;
        private Text _title;
        private CreativeBar _creative;
        private Button _close;

        /// <summary>
        /// Starts at zero, so the first tick after opening refreshes at once.
        /// </summary>
        private float _refreshTimer;

        /// <summary>What this window is about — somewhere it can be found, reached, asked questions of. Either
        /// the colony's Town Hall or one of its buildings, which answers to the same calls.</summary>
        protected MonoBehaviour Target { get; private set; }

        /// <summary>Null while the window is about the Town Hall.</summary>
        protected ColonyBuilding Building { get { return Target as ColonyBuilding; } }

        protected abstract string Title { get; }
        protected abstract float Width { get; }
        protected abstract float Height { get; }

        protected virtual float CloseX { get { return 0f; } }

        public bool IsOpen { get { return _panel != null && _panel.activeSelf; } }

        protected abstract void Build(Transform root);
        protected abstract void Refresh();

        /// <summary>Runs when the window opens; <see cref="Target"/> is already set.</summary>
        protected virtual void Opened()
        {
        }

        // ---- creative mode -------------------------------------------------

        /// <summary>Lets a window add its own buttons to the creative strip.</summary>
        protected virtual void BuildCreative(CreativeBar bar)
        {
        }

        /// <summary>Creative and allowed to manage the building — asked again on every refresh, because either
        /// can change mid-window.</summary>
        private bool CreativeShown
        {
            // Never shown on the Town Hall, because there Building is null.
            get { return Building != null && Colony.Creative.LocalIsCreative() && ColonyPermissions.LocalMayManage(Building); }
        }

        /// <summary>Called on open and from the periodic tick below.</summary>
        private void RefreshCreative()
        {
            var shown = CreativeShown;
            // The strip may not exist yet if the window has never been opened.
            _creative?.Refresh(shown);

            // The tag by the title follows the same state as the strip.
            if (_title != null)
            {
                // Written over the title on every refresh, so it has to be rebuilt from Title each
                // time.
                _title.text = L(Title) + (shown ? "  ·  " + L("$vc_creative_tag") : "");
            }
        }

        protected static string L(string token)
        {
            return Localization.instance.Localize(token);
        }

        protected void CloseLabel(string token)
        {
            if (_close != null)
            {
                UiKit.SetLabel(_close, L(token));
            }
        }

        // ---- open / close --------------------------------------------------

        /// <summary>Opens the window on a building.</summary>
        public void Open(ColonyBuilding building)
        {
            OpenOn(building);
        }

        /// <summary>Opens the window on any target, the Town Hall or a building.</summary>
        public void OpenOn(MonoBehaviour target)
        {
            if (!UiKit.Available || target == null)
            {
                return;
            }

            // Built on first use rather than at plugin start, by which time GUIManager's front canvas is ready.
            if (_panel == null)
            {
                // The panel's size is fixed by Width and Height when it is first built.
                _panel = UiKit.Panel(GetType().Name, Width, Height);

                // The title across the top of the panel.
                _title = UiKit.Label(_panel.transform, "", -20f, Width - 40f, 34f, 24, bold: true, align: TextAnchor.MiddleCenter);

                Build(_panel.transform);

                // The creative strip, added here rather than in every window's own Build().
                _creative = CreativeBar.Attach(_panel.transform, Height);
                BuildCreative(_creative);

                _close = UiKit.Button(_panel.transform, L("$vc_close"), CloseX, 25f, 140f, 36f, Close);

                // The driver's OnDestroy lets the window release the input block if the panel is
                // destroyed.
                _panel.AddComponent<WindowDriver>().Window = this;
            }

            // Must be set before Opened and Refresh, both of which read the target.
            Target = target;
            ScaleToSetting();
            _title.text = L(Title);
            Opened();
            Refresh();
            RefreshCreative();

            // Opening again while already open only retargets the window, so input is blocked once
            // and not stacked.
            if (!_panel.activeSelf)
            {
                _panel.SetActive(true);

                // No clicking through into the world while the window is open.
                GUIManager.BlockInput(true);
            }
        }

        /// <summary>Scales the panel by the configured window scale, fitted to the canvas height
        /// (see <see cref="Core.WindowScale.Fit"/>).</summary>
        private void ScaleToSetting()
        {
            var canvas = GUIManager.CustomGUIFront != null ? GUIManager.CustomGUIFront.transform as RectTransform : null;
            var canvasHeight = canvas != null ? canvas.rect.height : 0f;
            // With no canvas the height passed is 0.
            var scale = Core.WindowScale.Fit(Config.ColonyConfig.WindowScale.Value, Height, canvasHeight);
            _panel.transform.localScale = new Vector3(scale, scale, 1f);
        }

        public void Close()
        {
            if (!IsOpen)
            {
                return;
            }

            _panel.SetActive(false);
            // Clearing the target makes OnPanelDestroyed skip the unblock that is already
            // scheduled here.
            Target = null;

            // On the next frame, not now: this very click/press may still reach the game's own handling of it
            // later this frame, and shouldn't be swallowed on its way out.
            Plugin.Instance.StartCoroutine(UnblockInputNextFrame());
        }

        private static IEnumerator UnblockInputNextFrame()
        {
            yield return null;
            GUIManager.BlockInput(false);
        }

        // ---- per frame -----------------------------------------------------

        private static bool BackPressed()
        {
            var keyboard = UnityEngine.InputSystem.Keyboard.current;
            var gamepad = UnityEngine.InputSystem.Gamepad.current;

            return (keyboard != null && keyboard.escapeKey.wasPressedThisFrame)
                || (gamepad != null && gamepad.buttonEast.wasPressedThisFrame);
        }

        internal void Tick(float dt)
        {
            if (!IsOpen)
            {
                return;
            }

            var player = Player.m_localPlayer;
            // A target that has been destroyed compares equal to null in Unity, which closes the
            // window.
            if (Target == null || player == null || BackPressed() || Menu.IsVisible()
                || Vector3.Distance(player.transform.position, Target.transform.position) > MaxDistance)
            {
                Close();
                return;
            }

            _refreshTimer -= dt;
            if (_refreshTimer > 0f)
            {
                return;
            }

            _refreshTimer = RefreshSeconds;
            Refresh();
            RefreshCreative();
        }

        // ---- tests ---------------------------------------------------------

        internal string TextForTest()
        {
            if (!IsOpen)
            {
                return "";
            }

            var text = new StringBuilder();
            foreach (var label in _panel.GetComponentsInChildren<Text>(false))
            {
                if (string.IsNullOrEmpty(label.text))
                {
                    continue;
                }

                var control = label.GetComponentInParent<Selectable>();
                var toggle = control as Toggle;
                var button = control as Button;

                string prefix;
                if (toggle != null)
                {
                    prefix = "[tick " + (toggle.isOn ? "on" : "off") + (toggle.interactable ? "" : ", greyed") + "] ";
                }
                else if (button != null)
                {
                    prefix = "[button" + (button.interactable ? "" : ", greyed") + "] ";
                }
                else
                {
                    prefix = "";
                }

                text.Append(prefix).Append(label.text.Replace("\n", " / ")).Append(" | ");
            }

            return text.ToString();
        }

        internal void DestroyPanelForTest()
        {
            if (_panel != null)
            {
                // DestroyImmediate runs WindowDriver.OnDestroy right away.
                Object.DestroyImmediate(_panel);
            }
        }

        /// <summary>The panel went away without <see cref="Close"/>; give input back if it was still held.</summary>
        internal void OnPanelDestroyed()
        {
            if (Target != null)
            {
                GUIManager.BlockInput(false);
            }

            Target = null;
        }
    }
}
