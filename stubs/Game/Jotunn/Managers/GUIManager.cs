// Stand-in for Jotunn.Managers.GUIManager: the mods' GUI canvas and builders for panels, texts, buttons and toggles (nothing is drawn).
using UnityEngine;
using UnityEngine.UI;

namespace Jotunn.Managers
{
    public class GUIManager
    {
        private static GUIManager s_instance;
        private static GameObject s_front;
        private static int s_inputBlocks;

        public static GUIManager Instance => s_instance ??= new GUIManager();

        /// <summary>The screen-wide canvas the mods' windows go on, in front of the game's own GUI.</summary>
        public static GameObject CustomGUIFront
        {
            get
            {
                if (s_front == null) s_front = CreateCanvas("CustomGUIFront", 1);
                return s_front;
            }
        }

        /// <summary>Whether the game runs without graphics (a dedicated server). The host plays a client that draws nothing, so no.</summary>
        public static bool IsHeadless() => false;

        /// <summary>Whether a mod's window takes the game's input (counted: each true needs its false).</summary>
        public static bool IsInputBlocked => s_inputBlocks > 0;

        public static void BlockInput(bool state)
        {
            if (state) s_inputBlocks++;
            else if (s_inputBlocks > 0) s_inputBlocks--;
        }

        /// <summary>The game's orange, the colour of headings.</summary>
        public Color ValheimOrange { get; } = new Color(1f, 0.63f, 0.24f, 1f);

        public Font AveriaSerif { get; } = new Font("AveriaSerif");

        public Font AveriaSerifBold { get; } = new Font("AveriaSerifBold");

        /// <summary>A wood panel (an image) of that size at that place under <paramref name="parent"/>.</summary>
        public GameObject CreateWoodpanel(Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position,
            float width = 0f, float height = 0f, bool draggable = true)
        {
            var panel = CreateRect("Woodpanel", parent, anchorMin, anchorMax, position, width, height);
            panel.AddComponent<Image>().color = Color.white;
            return panel;
        }

        /// <summary>A label with the text, font, size and colour given, of that size at that place under <paramref name="parent"/>.</summary>
        public GameObject CreateText(string text, Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position,
            Font font, int fontSize, Color color, bool outline, Color outlineColor, float width, float height, bool addContentSizeFitter)
        {
            var go = CreateRect("Text", parent, anchorMin, anchorMax, position, width, height);
            var label = go.AddComponent<Text>();
            label.font = font;
            label.fontSize = fontSize;
            label.color = color;
            label.text = text;
            return go;
        }

        /// <summary>A button with a label child ("Text") showing <paramref name="text"/>, of that size at that place.</summary>
        public GameObject CreateButton(string text, Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position,
            float width = 0f, float height = 0f)
        {
            var go = CreateRect("Button", parent, anchorMin, anchorMax, position, width, height);
            var image = go.AddComponent<Image>();
            var button = go.AddComponent<Button>();
            button.targetGraphic = image;

            var label = CreateText(text, go.transform, Vector2.zero, Vector2.one, Vector2.zero, AveriaSerifBold, 16, ValheimOrange,
                true, Color.black, 0f, 0f, false);
            label.GetComponent<Text>().alignment = TextAnchor.MiddleCenter;
            return go;
        }

        /// <summary>A toggle of that size: a background image with a checkmark image shown while it is on.</summary>
        public GameObject CreateToggle(Transform parent, float width, float height)
        {
            var go = CreateRect("Toggle", parent, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero, width, height);
            var toggle = go.AddComponent<Toggle>();

            var background = CreateRect("Background", go.transform, Vector2.zero, Vector2.one, Vector2.zero, 0f, 0f);
            toggle.targetGraphic = background.AddComponent<Image>();

            var checkmark = CreateRect("Checkmark", background.transform, Vector2.zero, Vector2.one, Vector2.zero, 0f, 0f);
            toggle.graphic = checkmark.AddComponent<Image>();
            toggle.isOn = false;
            return go;
        }

        private static GameObject CreateRect(string name, Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position,
            float width, float height)
        {
            var go = new GameObject(name, typeof(RectTransform));
            if (parent != null) go.transform.SetParent(parent, false);
            var rect = (RectTransform)go.transform;
            rect.anchorMin = anchorMin;
            rect.anchorMax = anchorMax;
            rect.pivot = new Vector2(0.5f, 0.5f);
            rect.sizeDelta = new Vector2(width, height);
            rect.anchoredPosition = position;
            return go;
        }

        private static GameObject CreateCanvas(string name, int sortingOrder)
        {
            var go = new GameObject(name, typeof(RectTransform));
            Object.DontDestroyOnLoad(go);
            var canvas = go.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = sortingOrder;
            go.AddComponent<CanvasScaler>();
            ((RectTransform)go.transform).sizeDelta = new Vector2(Screen.width, Screen.height);
            return go;
        }
    }
}
