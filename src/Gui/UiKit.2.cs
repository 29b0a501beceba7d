/*
 * Thin helpers over Jotunn's GUIManager that create the mod's panels, labels, buttons and toggles
 * and set their anchors. Labels and top buttons are placed from the parent's top centre, plain
 * buttons from its bottom centre, and toggles from its top-left corner, so callers pick
 * coordinates to match. Every helper uses GUIManager.Instance, and Panel also uses CustomGUIFront,
 * so callers check Available first, as WindowBase.OpenOn does.
 */
using System;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;

namespace VikingColonies.Gui
{
    internal static class UiKit
    {
        /// <summary>
        /// Both are needed: Instance for creating widgets and CustomGUIFront as the panel parent.
        /// </summary>
        public static bool Available { get { return GUIManager.Instance != null && GUIManager.CustomGUIFront != null; } }

        public static GameObject Panel(string name, float width, float height)
        {
            // Centred on the front canvas and returned inactive. WindowBase shows it and blocks
            // input when it opens.
            var root = GUIManager.Instance.CreateWoodpanel(GUIManager.CustomGUIFront.transform,
                new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero, width, height, true);
            root.name = name;
            root.SetActive(false);
            return root;
        }

        public static Text Label(Transform parent, string text, float y, float width, float height,
            int size = 18, bool bold = false, TextAnchor align = TextAnchor.UpperLeft)
        {
            var go = GUIManager.Instance.CreateText(text, parent,
                new Vector2(0.5f, 1f), new Vector2(0.5f, 1f), new Vector2(0f, y),
                bold ? GUIManager.Instance.AveriaSerifBold : GUIManager.Instance.AveriaSerif,
                size, bold ? GUIManager.Instance.ValheimOrange : Color.white, true, Color.black, width, height, false);

            // The pivot and position are set again so that y is measured from the parent's top
            // edge down to the label's top edge.
            var rect = go.GetComponent<RectTransform>();
            rect.pivot = new Vector2(0.5f, 1f);
            rect.anchoredPosition = new Vector2(0f, y);

            var label = go.GetComponent<Text>();
            label.alignment = align;
            // Needed for the colour tags the windows put into label text, such as the orange
            // reasons in the trees list.
            label.supportRichText = true;
            return label;
        }

        /// <summary>Shrinks to fit instead of overlapping a neighbour — localised strings (and the
        /// "[on/off]" state) change length, and a button two sizes wider does overlap.</summary>
        public static Text Fitted(Text label)
        {
            label.resizeTextForBestFit = true;
            label.resizeTextMinSize = 10;
            // The maximum is the font size the label already had, so best fit can only shrink the
            // text, down to 10.
            label.resizeTextMaxSize = label.fontSize;
            return label;
        }

        public static Button Button(Transform parent, string label, float x, float y, float width, float height,
            Action onClick)
        {
            var go = GUIManager.Instance.CreateButton(label, parent,
                new Vector2(0.5f, 0f), new Vector2(0.5f, 0f), new Vector2(x, y), width, height);

            var button = go.GetComponent<Button>();
            // Wraps the Action for Unity's UnityEvent listener.
            button.onClick.AddListener(() => onClick());
            return button;
        }

        /// <summary>Anchored to the panel's top edge, rather than Jotunn's bottom pivot, so it can sit up
        /// by the label it belongs to instead of down with CloseButton.</summary>
        public static Button TopButton(Transform parent, string label, float x, float y, float width, float height,
            Action onClick)
        {
            // Created through Button first, then re-anchored, so the x and y given here are
            // measured from the top centre.
            var button = Button(parent, label, 0f, 0f, width, height, onClick);
            var rect = button.GetComponent<RectTransform>();
            var top = new Vector2(0.5f, 1f);
            rect.anchorMin = top;
            rect.anchorMax = top;
            rect.pivot = new Vector2(0.5f, 1f);
            rect.anchoredPosition = new Vector2(x, y);
            return button;
        }

        public static void SetLabel(Button button, string text)
        {
            // Writes to the first Text found under the button, which is the caption CreateButton
            // made.
            button.GetComponentInChildren<Text>().text = text;
        }

        public static Toggle Toggle(Transform parent, float x, float y, Action<bool> onChange)
        {
            // The toggle is 28 × 28, the width TreesWindow's header offsets assume.
            var go = GUIManager.Instance.CreateToggle(parent, 28f, 28f);
            var rect = go.GetComponent<RectTransform>();

            // Jotunn leaves the toggle's box to whoever places it.
            rect.anchorMin = rect.anchorMax = new Vector2(0f, 1f);
            rect.pivot = new Vector2(0f, 1f);
            rect.anchoredPosition = new Vector2(x, y);

            var toggle = go.GetComponent<Toggle>();
            // Fires on every change of isOn, including user clicks. SetIsOnWithoutNotify does not
            // fire it.
            toggle.onValueChanged.AddListener(v => onChange(v));
            return toggle;
        }
    }
}
