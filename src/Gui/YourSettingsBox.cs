/*
 * Builds and runs the box of personal settings shown on a window's page, placing its controls by
 * the Yours layout of the given CampBoxes. Each control writes its config entry at once, and
 * Refresh then brings every label and greyed state back in line with the config. A size step calls
 * the owner's resize action. A language change waits a frame, writes the new language and reopens
 * the window on its target through the reopen action. Build must run before Refresh does anything.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.UI;
using VikingColonies.Config;
using VikingColonies.Core;

namespace VikingColonies.Gui;

// The 'Your settings' box on a window's page: tips, words, talk, death message,
// window size and language, laid out by YourSettingsLayout.
internal sealed class YourSettingsBox
{
    private readonly Action _resize;
    /// <summary>
    /// Read only when the language changes, so the window reopens on whatever it shows at that
    /// moment.
    /// </summary>
    private readonly Func<MonoBehaviour> _target;
    private readonly Action<MonoBehaviour> _reopen;

    private Toggle _hugin;
    private Toggle _words;
    private Toggle _talk;
    private Text _ravensOff;
    private Text _size;
    private Button _death;
    private Button _language;
    private Button _less;
    private Button _more;
    /// <summary>
    /// Set from the press until the coroutine runs, so several presses in the same frame step the
    /// language only once.
    /// </summary>
    private bool _languagePending;

    /// <summary>
    /// Cleared and refilled by every Build: six captions, then the three toggles, then the note and
    /// the other controls.
    /// </summary>
    private readonly List<GameObject> _controls = new List<GameObject>();

    // 'resize' lays the window out again at the new size; 'reopen' opens the window
    // again on what 'target' returns.
    public YourSettingsBox(Action resize, Func<MonoBehaviour> target, Action<MonoBehaviour> reopen)
    {
        _resize = resize;
        _target = target;
        _reopen = reopen;
    }

    // The box's captions and controls.
    public IReadOnlyList<GameObject> Controls => _controls;

    public void Build(Transform root, CampBoxes camp, float windowWidth)
    {
        _controls.Clear();
        YourSettingsLayout layout = camp.Yours;
        string[] labels = {
            "$vc_yours_hugin", "$vc_yours_words", "$vc_yours_talk",
            "$vc_yours_death", "$vc_yours_size", "$vc_yours_language"
        };
        // Row numbers are shared with the layout: 0 to 2 are the ticks, 3 is death, 4 is size and
        // 5 is language, as layout.Control uses them below.
        for (int i = 0; i < 6; i++)
        {
            Text caption = UiKit.Fitted(Place(
                UiKit.Label(root, L(labels[i]), 0f, 100f, 20, 15, false, TextAnchor.UpperLeft), layout.Label(i)));
            _controls.Add(caption.gameObject);
        }

        _hugin = Tick(root, layout, 0, windowWidth, on => Set(ColonyConfig.HuginTips, on), "yours_hugin");
        _words = Tick(root, layout, 1, windowWidth, on => Set(ColonyConfig.WordsAboveHeads, on),
            "yours_words");
        _talk = Tick(root, layout, 2, windowWidth, on => Set(ColonyConfig.SmallTalk, on), "yours_talk");

        // Stays empty unless Refresh finds the game's raven tutorials turned off.
        _ravensOff = UiKit.Fitted(Place(
            UiKit.Label(root, "", 0f, 100f, 20, 14, false, TextAnchor.UpperLeft), layout.Note(0)));

        _death = UiKit.BoxButton(root, "", layout.Control(3), NextDeath);
        _less = UiKit.BoxButton(root, "−", layout.Less, () => StepSize(-1));
        _size = Place(UiKit.Label(root, "", 0f, 100f, 20, 16, false, TextAnchor.MiddleCenter), layout.SizeWords);
        _more = UiKit.BoxButton(root, "+", layout.More, () => StepSize(1));
        _language = UiKit.BoxButton(root, "", layout.Control(5), NextLanguage);

        UiKit.Tooltip(_death, "yours_death");
        UiKit.Tooltip(_less, "yours_size");
        UiKit.Tooltip(_more, "yours_size");
        UiKit.Tooltip(_language, "yours_language");

        _controls.AddRange(new GameObject[] {
            _ravensOff.gameObject, _death.gameObject, _less.gameObject, _size.gameObject,
            _more.gameObject, _language.gameObject });
    }

    // A toggle beside its caption, into the right-hand column.
    private Toggle Tick(Transform root, YourSettingsLayout y, int row, float windowWidth,
        Action<bool> onChange, string tip)
    {
        UiBox box = y.Tick(row);
        // box.Left counts from the window's middle. For example, in a 600-wide window a box at
        // Left 40 lands at x 340.
        Toggle toggle = UiKit.Toggle(root, windowWidth / 2f + box.Left, box.Top, on => onChange(on));
        UiKit.Tooltip(toggle, tip);
        _controls.Add(toggle.gameObject);
        return toggle;
    }

    private static Text Place(Text label, UiBox at)
    {
        UiKit.Put(label.rectTransform, at);
        return label;
    }

    // Called as the page comes up, and after anything it changed.
    public void Refresh()
    {
        // Does nothing until Build has made the controls.
        if (_hugin == null) return;
        // SetIsOnWithoutNotify keeps the toggles' callbacks from firing, so refreshing writes no
        // config and logs nothing.
        _hugin.SetIsOnWithoutNotify(ColonyConfig.HuginTips.Value);
        _words.SetIsOnWithoutNotify(ColonyConfig.WordsAboveHeads.Value);
        _talk.SetIsOnWithoutNotify(ColonyConfig.SmallTalk.Value);

        _ravensOff.text = Raven.m_tutorialsEnabled ? ""
            : UiKit.Colored("#cbb791", L("$vc_yours_ravens_off"));

        UiKit.SetLabel(_death, L(ColonyConfig.DeathMessage.Value == DeathMessageStyle.ChatOnly
            ? "$vc_yours_death_chat" : "$vc_yours_death_screen"));

        float size = ColonyConfig.WindowScale.Value;
        _size.text = YourSettings.SizeWords(size);
        // Greyed at the floor and the ceiling
        _less.interactable = YourSettings.Size(size, -1) < WindowScale.Clamp(size);
        _more.interactable = YourSettings.Size(size, 1) > WindowScale.Clamp(size);

        // Null, blank, or "Game" in any case all show as the game's own language.
        string language = (ColonyConfig.Language.Value ?? "").Trim();
        UiKit.SetLabel(_language, language.Length == 0 || language.Equals("Game", StringComparison.OrdinalIgnoreCase)
            ? L("$vc_yours_game") : language);
    }

    // Written the moment it changes
    private static void Set(ConfigEntry<bool> entry, bool on)
    {
        entry.Value = on;
        Log.Info($"Your settings: {entry.Definition.Key} {(on ? "on" : "off")}");
    }

    private void NextDeath()
    {
        // Steps to the next death-message style. The button's label is updated by the Refresh that
        // follows.
        ColonyConfig.DeathMessage.Value = YourSettings.Next(ColonyConfig.DeathMessage.Value);
        Log.Info($"Your settings: {ColonyConfig.DeathMessage.Definition.Key} {ColonyConfig.DeathMessage.Value}");
        Refresh();
    }

    private void StepSize(int way)
    {
        ColonyConfig.WindowScale.Value = YourSettings.Size(ColonyConfig.WindowScale.Value, way);
        Log.Info($"Your settings: {ColonyConfig.WindowScale.Definition.Key} "
                 + YourSettings.SizeWords(ColonyConfig.WindowScale.Value));
        // The window is laid out again first. Refresh then re-reads the size for the words and the
        // greyed state of − and +.
        _resize();
        Refresh();
    }

    private void NextLanguage()
    {
        // One change at a time
        if (_languagePending) return;
        _languagePending = true;
        Plugin.Instance.StartCoroutine(ChangeLanguage());
    }

    // The language changes a frame later, and the window opens again in its words.
    private IEnumerator ChangeLanguage()
    {
        yield return null;
        // The flag is cleared before the work, so any press from now on starts a new change.
        _languagePending = false;
        string next = YourSettings.Next(Languages(), ColonyConfig.Language.Value);
        // If the window has closed in the meantime, target is null: the language still changes,
        // but nothing reopens.
        MonoBehaviour target = _target();
        ColonyConfig.Language.Value = next;
        Log.Info($"Your settings: {ColonyConfig.Language.Definition.Key} {next}");

        if (target != null) _reopen(target);
    }

    // What the Language switch steps through: the player's translation files and the
    // languages the mod ships texts for.
    private static List<string> Languages()
    {
        string[] files;
        try
        {
            // A missing folder gives no files. Any error while looking in it is logged and also
            // counts as no files, so the switch still offers the shipped languages.
            files = System.IO.Directory.Exists(PlayerTranslations.FolderPath)
                ? System.IO.Directory.GetFiles(PlayerTranslations.FolderPath, "*.json")
                : Array.Empty<string>();
        }
        catch (Exception e)
        {
            Log.Warn($"VikingColonies: {PlayerTranslations.FolderPath} couldn't be looked in ({e.Message})");
            files = Array.Empty<string>();
        }

        var fromShelf = new List<string>();
        foreach (string language in Translations.Languages)
        {
            try
            {
                // A language is offered only when Translations.Shipped returns texts for it.
                if (Translations.Shipped(language) != null) fromShelf.Add(language);
            }
            catch (Exception e)
            {
                // Left out of the switch, not the whole switch
                Log.Warn($"VikingColonies: the {language} texts can't be offered ({e.Message})");
            }
        }

        return YourSettings.Languages(fromShelf, files);
    }

    // Presses a row: 'hugin', 'words', 'talk', 'death', 'size+', 'size-', 'language',
    // and says what the config file holds afterwards.
    internal string PressForTest(string row)
    {
        switch (row)
        {
            case "hugin": return Flip(_hugin, ColonyConfig.HuginTips);
            case "words": return Flip(_words, ColonyConfig.WordsAboveHeads);
            case "talk": return Flip(_talk, ColonyConfig.SmallTalk);
            // Press returns null only after a real click, so the file is read only then. A greyed
            // button returns its own message instead.
            case "death": return Press(_death) ?? InFile(ColonyConfig.DeathMessage);
            case "size+": return Press(_more) ?? InFile(ColonyConfig.WindowScale);
            case "size-": return Press(_less) ?? InFile(ColonyConfig.WindowScale);
            case "language": return Press(_language)
                                    ?? "the language changes next frame, and the window opens again in its words";
            default: return "rows: hugin, words, talk, death, size+, size-, language";
        }
    }

    private static string Flip(Toggle toggle, ConfigEntryBase entry)
    {
        // Setting isOn, unlike SetIsOnWithoutNotify, fires the toggle's callback, so the config is
        // written just as a click would write it.
        if (!toggle.interactable || !toggle.gameObject.activeInHierarchy) return "that tick can't be clicked now";
        toggle.isOn = !toggle.isOn;
        return InFile(entry);
    }

    private static string Press(Button button)
    {
        if (!button.interactable || !button.gameObject.activeInHierarchy)
            return $"greyed: {button.GetComponentInChildren<Text>().text}";
        button.onClick.Invoke();
        return null;
    }

    // 'key: line' exactly as the config file has it.
    private static string InFile(ConfigEntryBase entry)
    {
        string key = entry.Definition.Key;
        string line = "not found";
        try
        {
            // The last line that starts with the key followed by " = " wins. Comment lines and
            // other keys cannot match that prefix.
            foreach (string l in System.IO.File.ReadAllLines(entry.ConfigFile.ConfigFilePath))
                if (l.StartsWith(key + " = ", StringComparison.Ordinal)) line = l;
        }
        catch (Exception e)
        {
            line = $"unreadable ({e.Message})";
        }

        return $"{key}: in the file '{line}'";
    }

    private static string L(string token) => Localization.instance.Localize(token);
}
