/*
 * Base for every dialog of the mod. The first OpenOn builds the panel: title, the subclass's own
 * controls, creative bar, close button, pad hint and a WindowDriver. Every open then sets the
 * target, scales the panel, refreshes it, shows it and blocks game input. Each frame the driver
 * calls Tick, which closes the window on a gone target, no player, Escape or the pad's back, the
 * game menu or distance. Otherwise Tick handles the pad and refreshes twice a second. Close
 * releases input a frame later, and the test helpers read or press what the panel shows.
 */
using System;
using System.Collections;
using System.Globalization;
using System.Text;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using VikingColonies.Buildings;
using VikingColonies.Colony;
using VikingColonies.Config;
using VikingColonies.Core;

namespace VikingColonies.Gui;

// One of the mod's dialogs: its panel, and the game input it blocks while it is open.
internal abstract class WindowBase
{
    /// <summary>
    /// Seconds between the periodic Refresh calls. Tick counts _refreshTimer down from this.
    /// </summary>
    private const float RefreshSeconds = 0.5f;
    /// <summary>
    /// Metres between the player and the target beyond which Tick closes the window.
    /// </summary>
    private const float MaxDistance = 8f;

    private readonly GamepadChoice _pad = new();
    private GameObject _panel;
    private Text _title;
    private CreativeBar _creative;
    private Button _close;
    private Text _padHint;
    private bool _padPlugged;
    private float _refreshTimer;

    protected abstract string Title { get; }
    protected abstract float Width { get; }
    protected abstract float Height { get; }
    protected virtual float CloseX => 0f;

    // What the window is about - normally a colony's hut.
    protected MonoBehaviour Target { get; private set; }
    /// <summary>
    /// Null when the target is not a ColonyBuilding, which also keeps the creative bar hidden.
    /// </summary>
    protected ColonyBuilding Building => Target as ColonyBuilding;

    /// <summary>
    /// False before the first open and after the panel is destroyed, as well as while it is hidden.
    /// </summary>
    public bool IsOpen => _panel != null && _panel.activeSelf;

    public void Open(ColonyBuilding building) => OpenOn(building);

    public void OpenOn(MonoBehaviour target)
    {
        // With no UI kit or no target nothing happens: nothing is built and input stays unblocked.
        if (!UiKit.Available || target == null) return;

        // The panel is built only on the first open and reused after that. Forget destroys it, so
        // the next open rebuilds it.
        if (_panel == null)
        {
            _panel = UiKit.Panel(GetType().Name, Width, Height);
            _title = UiKit.Label(_panel.transform, "", -20, Width - 40, 34, 24, true, TextAnchor.MiddleCenter);
            Build(_panel.transform);
            // Built once, after Build has laid out the window's own controls
            _creative = CreativeBar.Attach(_panel.transform, Height);
            BuildCreative(_creative);
            _close = UiKit.Button(_panel.transform, L("$vc_close"), CloseX, 25, 140, 36, Close);
            // TabRow is read once, here, to lay out the hint, so a subclass's tab row must exist
            // once Build returns.
            _padHint = UiKit.PadHint(_panel.transform, Width, TabRow != null);
            _panel.AddComponent<WindowDriver>().Window = this;
        }

        // Opening again while already open just retargets and refreshes. BlockInput(true) runs
        // only on the change from hidden to shown, so it is never repeated.
        Target = target;
        ScaleToSetting();
        _title.text = L(Title);
        Opened();
        Refresh();
        RefreshCreative();
        ScriptFonts.ApplyTo(_panel);
        if (!_panel.activeSelf)
        {
            _panel.SetActive(true);
            Jotunn.Managers.GUIManager.BlockInput(true);
        }
    }

    // Scaled to the Window scale setting and the height of this screen.
    protected void ScaleToSetting()
    {
        // Only x and y are scaled; z stays at 1.
        float scale = WantedScale();
        _panel.transform.localScale = new Vector3(scale, scale, 1f);
    }

    private float WantedScale()
    {
        // The screen height comes from the front GUI canvas. Without one, 0 is passed to
        // WindowScale.Fit.
        RectTransform gui = Jotunn.Managers.GUIManager.CustomGUIFront != null
            ? Jotunn.Managers.GUIManager.CustomGUIFront.transform as RectTransform
            : null;
        float onScreen = gui != null ? gui.rect.height : 0f;
        // Remembered so that TickPad can re-fit the window when a pad is plugged in or pulled out.
        _padPlugged = Gamepad.current != null;
        // Room for the pad hint below the window
        float hintAllowance = _padPlugged ? 56f : 0f;
        // For example, a window 500 high is fitted as 556 high while a pad is plugged in, and as
        // 500 otherwise.
        return WindowScale.Fit(ColonyConfig.WindowScale.Value, Height + hintAllowance, onScreen);
    }

    protected virtual void Opened()
    {
    }

    public void Close()
    {
        // Closing a window that is already closed does nothing, so Forget and repeated back
        // presses have no effect.
        if (!IsOpen) return;
        _pad.Drop(_panel);
        _panel.SetActive(false);
        // Clearing Target also tells OnPanelDestroyed that this window no longer holds the input
        // block.
        Target = null;
        // Next frame, not now
        Plugin.Instance.StartCoroutine(UnblockInputNextFrame());
    }

    /// <summary>
    /// Started on the plugin's MonoBehaviour rather than on the panel, so it still runs after the
    /// panel has been made inactive.
    /// </summary>
    private static IEnumerator UnblockInputNextFrame()
    {
        yield return null;
        Jotunn.Managers.GUIManager.BlockInput(false);
    }

    /// <summary>
    /// True only on the frame Escape or the pad's east button goes down, so a held key does not
    /// fire again.
    /// </summary>
    private static bool BackPressed()
    {
        Keyboard keyboard = Keyboard.current;
        Gamepad gamepad = Gamepad.current;
        return (keyboard != null && keyboard.escapeKey.wasPressedThisFrame)
               || (gamepad != null && gamepad.buttonEast.wasPressedThisFrame);
    }

    internal void Tick(float dt)
    {
        if (!IsOpen) return;

        Player player = Player.m_localPlayer;
        // Target == null also holds for a target Unity has destroyed. Any one of these five
        // conditions closes the window.
        if (Target == null || player == null || BackPressed() || Menu.IsVisible()
            || Vector3.Distance(player.transform.position, Target.transform.position) > MaxDistance)
        {
            // The reason is worked out again only for the log. It names the first of target gone,
            // no player, menu or distance that holds, and otherwise the back press.
            string why = Target == null ? "what it showed is gone"
                : player == null ? "no player"
                : Menu.IsVisible() ? "the game menu"
                : Vector3.Distance(player.transform.position, Target.transform.position) > MaxDistance
                    ? $"the player {Vector3.Distance(player.transform.position, Target.transform.position):0.0} m away"
                : "Esc or the pad's back";
            Log.Info($"{GetType().Name} closes: {why}");
            Close();
            return;
        }

        TickPad();

        // At 60 fps the timer runs out about every 30 frames, so the window is refreshed twice a
        // second.
        _refreshTimer -= dt;
        if (_refreshTimer <= 0f)
        {
            _refreshTimer = RefreshSeconds;
            Refresh();
            RefreshCreative();
        }
    }

    protected abstract void Build(Transform root);
    protected abstract void Refresh();

    // The pad's row of tabs, and the tab the shoulders land on.
    protected virtual Selectable TabRow => null;

    protected virtual Selectable OpenTab => null;

    // Steps the tabs by 'step'; 'true' when the pad's choice should move to OpenTab.
    protected virtual bool StepTab(int step) => false;

    /// <summary>
    /// Checked again on every refresh, so gaining or losing creative mode or managing rights shows
    /// within half a second.
    /// </summary>
    private bool CreativeShown =>
        Building != null && Creative.LocalIsCreative() && ColonyPermissions.LocalMayManage(Building);

    private void RefreshCreative()
    {
        bool shown = CreativeShown;
        _creative?.Refresh(shown);
        // The title is rebuilt from Title each time, so the creative tag is added or dropped
        // without piling up.
        if (_title != null) _title.text = L(Title) + (shown ? "  ·  " + L("$vc_creative_tag") : "");
    }

    protected static string L(string token) => Localization.instance.Localize(token);
    /// <summary>
    /// Before the window is built there is no close button, and this does nothing.
    /// </summary>
    protected void CloseLabel(string token) { if (_close != null) UiKit.SetLabel(_close, L(token)); }

    protected virtual void BuildCreative(CreativeBar bar) { }

    private void TickPad()
    {
        _pad.Tick(_panel, TabRow);
        // The hint shows only in gamepad mode
        bool pad = ZInput.IsExclusiveGamepadActive();
        // It is the hint's parent box that is shown or hidden, and SetActive is called only when
        // the state changes.
        GameObject hintBox = _padHint != null ? _padHint.transform.parent.gameObject : null;
        if (hintBox != null && hintBox.activeSelf != pad) hintBox.SetActive(pad);

        // Re-fit when a pad is plugged in or pulled out while a window's open
        bool gamepadNow = Gamepad.current != null;
        if (gamepadNow != _padPlugged)
        {
            _padPlugged = gamepadNow;
            ScaleToSetting();
        }

        Gamepad gamepad = Gamepad.current;
        // Shoulder presses are ignored unless exclusive gamepad mode is on and a pad is present.
        if (!pad || gamepad == null) return;

        // Shoulders walk the tabs
        int step = gamepad.leftShoulder.wasPressedThisFrame ? -1
            : gamepad.rightShoulder.wasPressedThisFrame ? 1
            : 0;
        if (step == 0) return;

        // Read before StepTab changes the tabs, so the choice follows to OpenTab only if it was
        // already in the tab row when the shoulder was pressed.
        bool inRow = _pad.ChosenInRowOf(_panel, TabRow);
        if (StepTab(step) && inRow) _pad.Choose(OpenTab);
    }

    internal string ChosenForTest()
    {
        string hint = _padHint != null && _padHint.transform.parent.gameObject.activeInHierarchy
            ? "the hint shown" : "the hint hidden";
        Selectable chosen = IsOpen ? _pad.Chosen : null;
        return chosen == null
            ? $"'nothing', {hint}"
            : $"'{GamepadChoice.Words(chosen)}{(chosen.interactable ? "" : " (greyed)")}'"
              + (_pad.Framed ? " framed" : " NOT framed") + $", {hint}";
    }

    internal string ReachForTest() => IsOpen ? _pad.ReachForTest() : "not open";

    // Every line of text the window shows, with what it belongs to: "[button]", "[button, greyed]",
    // "[tick on]" and so on.
    internal string TextForTest()
    {
        if (!IsOpen) return "";
        StringBuilder sb = new StringBuilder();
        // Passing false leaves out inactive objects. Empty and disabled texts are skipped too.
        foreach (Text text in _panel.GetComponentsInChildren<Text>(false))
        {
            if (string.IsNullOrEmpty(text.text) || !text.enabled) continue;
            Selectable owner = text.GetComponentInParent<Selectable>();
            // For example, the caption of a ticked, greyed toggle comes out as "[tick on, greyed]
            // Caption | ".
            string kind = owner is Toggle toggle
                ? $"[tick {(toggle.isOn ? "on" : "off")}{(toggle.interactable ? "" : ", greyed")}] "
                : owner is Button button
                    ? $"[button{(button.interactable ? "" : ", greyed")}] "
                    : "";
            // Newlines become " / " so that the whole window reads as one line.
            sb.Append(kind).Append(text.text.Replace("\n", " / ")).Append(" | ");
        }
        return sb.ToString();
    }

    internal string PressForTest(string label)
    {
        if (!IsOpen) return "";
        foreach (Button button in _panel.GetComponentsInChildren<Button>(false))
        {
            Text text = button.GetComponentInChildren<Text>();
            if (text == null) continue;
            // The whole trimmed label must match, ignoring case. The first match in hierarchy
            // order decides: a greyed match ends the search without trying later buttons.
            if (!string.Equals(text.text.Trim(), label, StringComparison.OrdinalIgnoreCase)) continue;
            if (!button.interactable) return $"'{label}' is greyed";
            button.onClick.Invoke();
            return $"pressed '{label}'";
        }
        return $"no button '{label}'";
    }

    // What each button's tooltip says, skipping buttons without one.
    internal string TipsForTest()
    {
        if (!IsOpen) return "";
        StringBuilder sb = new StringBuilder();
        foreach (Button button in _panel.GetComponentsInChildren<Button>(false))
        {
            string tip = UiKit.TooltipText(button);
            if (tip.Length == 0) continue;
            Text text = button.GetComponentInChildren<Text>();
            sb.Append(text != null ? text.text : "?").Append(": ").Append(tip).Append(" | ");
        }
        return sb.ToString();
    }

    // Show the tooltip of the first button whose label starts with 'label'.
    internal bool ShowTipForTest(string label)
    {
        if (!IsOpen) return false;
        foreach (Button button in _panel.GetComponentsInChildren<Button>(false))
        {
            Text text = button.GetComponentInChildren<Text>();
            // This is a prefix match, unlike PressForTest's exact match. A button whose tooltip
            // will not show lets the search go on.
            if (text != null && text.text.StartsWith(label, StringComparison.OrdinalIgnoreCase)
                && UiKit.ShowTooltipForTest(button))
                return true;
        }
        return false;
    }

    // The first button whose label starts with 'label' and that has a tooltip.
    internal Button TipButtonForTest(string label)
    {
        if (!IsOpen) return null;
        foreach (Button button in _panel.GetComponentsInChildren<Button>(false))
        {
            Text text = button.GetComponentInChildren<Text>();
            if (text != null && text.text.StartsWith(label, StringComparison.OrdinalIgnoreCase)
                && UiKit.TooltipText(button).Length > 0)
                return button;
        }
        return null;
    }

    internal GameObject PanelForTest => _panel;

    /// <summary>
    /// Compares the applied scale with what the setting asks for now, to within 0.001, and prints
    /// both with two decimals whatever the locale.
    /// </summary>
    internal string ScaleForTest()
    {
        if (_panel == null) return "not built";
        string Two(float v) => v.ToString("0.00", CultureInfo.InvariantCulture);
        float applied = _panel.transform.localScale.x;
        float wanted = WantedScale();
        return $"at {Two(applied)}x, {(Mathf.Abs(applied - wanted) < 0.001f ? "as" : "NOT as")} the setting " +
               $"{YourSettings.SizeWords(ColonyConfig.WindowScale.Value)} asks on this screen ({Two(wanted)}x)";
    }

    internal void DestroyPanelForTest()
    {
        // Unity then reads _panel as null, so IsOpen is false and the next OpenOn rebuilds the
        // panel.
        if (_panel != null) UnityEngine.Object.DestroyImmediate(_panel);
    }

    internal void Forget()
    {
        // Close runs first, so input is released the usual way before the panel is destroyed.
        Close();
        DestroyPanelForTest();
    }

    // The panel destroyed without a Close: let input go if the window was open.
    internal void OnPanelDestroyed()
    {
        _pad.Forget();
        // Target is set only while the window is open, because Close clears it. So this releases
        // input only when the panel vanished while open.
        if ((object)Target != null) Jotunn.Managers.GUIManager.BlockInput(false);
        Target = null;
    }
}
