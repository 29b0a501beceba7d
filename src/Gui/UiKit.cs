/*
 * Builds the colony screens' widgets on Jotunn's GUI calls and the game's own prefabs: framed
 * boxes, headings, text blocks, tables, buttons, toggles, speech bubbles and the hut sign. Callers
 * place each widget with Put, which takes a control's top-centre offset from its parent's top
 * centre, and they gather the created objects in lists so a whole block shows and hides together.
 * For hover texts the game's UITooltip is attached with the inventory grid's tooltip prefab.
 * Harmony hooks then move the shared tooltip box onto the front canvas, replace the game's
 * per-frame showing rule with TooltipHover's decision and a pointer-following, screen-clamped
 * placement, and log hides while a hover probe runs. Static state links these parts: the cached
 * sprites and prefab, the held tooltip and the probe flag.
 */
using System;
using System.Collections;
using System.Globalization;
using System.Collections.Generic;
using HarmonyLib;
using VikingColonies.Core;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.LowLevel;
using UnityEngine.UI;

namespace VikingColonies.Gui
{
    /// <summary>
    /// Shared styling for the colony screens: boxes with a thin bronze line
    /// over a step of black, headings, tables, buttons, toggles, speech
    /// bubbles and the hut sign, placed with the coordinates
    /// VikingColonies.Core.UiLayout measures. Live text fits its box with the
    /// best-fit rule, so a long word is shrunk rather than cut. The game's
    /// tooltip is reused for hover texts and kept on screen. Every game call
    /// is behind Available.
    /// </summary>
    internal static class UiKit
    {
        /// <summary>Lit names are Valheim's own green.</summary>
        public const string Green = "#9ccc65";

        /// <summary>Dimmed lines and secondary text.</summary>
        public const string Dim = "#cbb791";

        /// <summary>Values.</summary>
        public const string GoldText = "#d9b26a";

        /// <summary>The box's dark tint.</summary>
        public static readonly Color BoxFill = new Color(0f, 0f, 0f, 0.26f);

        /// <summary>The box's thin line, close to the panel's own bronze.</summary>
        public static readonly Color BoxEdge = new Color32(0x9a, 0x76, 0x48, 255);
        /// <summary>
        /// Gold colours the headings and the chosen frame; BarBack is the dark strip behind the pad
        /// hint.
        /// </summary>
        public static readonly Color Gold = new Color32(0xd9, 0xb2, 0x6a, 255);
        public static readonly Color BarBack = new Color32(0x20, 0x16, 0x0f, 0xe6);
        /// <summary>
        /// Row dividers use BoxEdge's colour at a lower alpha. The sign fill is the dark square
        /// inside the hut sign's orange border.
        /// </summary>
        private static readonly Color s_rowLine        = new Color32(0x9a, 0x76, 0x48, 0x50);
        private static readonly Color s_signFill       = new Color32(0x20, 0x16, 0x0f, 0xd8);

        /// <summary>The box lines' width in pixels.</summary>
        private const float EdgeWidth = 2f;

        /// <summary>The bubbles' black at full strength.</summary>
        public const float BubbleShade = 0.45f;

        /// <summary>How far the bubble's tail hangs under its body.</summary>
        public const float BubbleTailBelow = 10f;

        /// <summary>The tail's name inside each bubble, told apart from the
        /// body's pieces.</summary>
        public const string BubbleTailName = "vc_tail";

        /// <summary>
        /// Made on the first StyleBubble call and shared by every bubble afterwards; they are never
        /// rebuilt.
        /// </summary>
        private static Sprite s_bubbleBody;
        private static Sprite s_bubbleTail;
        #region Layout facts

        /// <summary>The room the pad hint strip takes under a block; also the toggles' size.</summary>
        public const float PadHintRoom = 28f;

        /// <summary>The hut sign's square and the icon inside it.</summary>
        public const float SignSize = 38f;
        /// <summary>
        /// With the 38 px square this leaves 4 px on each side of the icon, and the fill inset is 2
        /// px of that.
        /// </summary>
        public const float SignIcon = 30f;

        /// <summary>The sign's edge width.</summary>
        public const float SignEdge = 2f;

        /// <summary>The room under the sign's square for its tail.</summary>
        public const float SignTail = 9f;
        #endregion

        /// <summary>
        /// Filled by TooltipPrefab. A failed lookup leaves it null, so the next call tries again,
        /// for example once the inventory exists.
        /// </summary>
        private static GameObject s_tooltipPrefab;

        /// <summary>
        /// Wraps a word in a colour tag.
        /// </summary>
        public static string Colored(string color, string text)
        {
            // The colour and text go in verbatim; nothing in the text is escaped, so tags inside
            // it still take effect.
            return "<color=" + color + ">" + text + "</color>";
        }
        /// <summary>
        /// The boxes' coat: a dim tint and a line around it. Strips on the
        /// edges' anchors, not a sliced sprite.
        /// </summary>
        public static GameObject BoxFrame(Transform root)
        {
            // The frame gets no size here. Its fill and edges stretch to whatever rect Put gives
            // it later.
            var frame = new GameObject("vc_box", typeof(RectTransform));
            frame.transform.SetParent(root, false);
            var fill = frame.AddComponent<Image>();
            fill.color = BoxFill;
            fill.raycastTarget = false;
            // Each Vector4 holds anchorMin (x, y) and anchorMax (z, w): bottom, top, left and
            // right edges. The pivot at anchorMin plus a 2 px thickness keeps every line inside
            // the frame. For example, the top edge is anchored at y 1 with pivot y 1, so it grows
            // 2 px downward. An edge whose x equals z is vertical, so it takes the width and
            // stretches in height.
            foreach (var edge in new[] {
                     new Vector4(0f, 0f, 1f, 0f), new Vector4(0f, 1f, 1f, 1f),
                     new Vector4(0f, 0f, 0f, 1f), new Vector4(1f, 0f, 1f, 1f) })
            {
                var line = Strip(frame.transform, BoxEdge).rectTransform;
                line.anchorMin = new Vector2(edge.x, edge.y);
                line.anchorMax = new Vector2(edge.z, edge.w);
                line.pivot = new Vector2(edge.x, edge.y);
                line.anchoredPosition = Vector2.zero;
                line.sizeDelta = new Vector2(edge.x == edge.z ? EdgeWidth : 0f,
                                             edge.y == edge.w ? EdgeWidth : 0f);
            }
            return frame;
        }
        /// <summary>
        /// The gold heading at the top left of a box.
        /// </summary>
        public static Text Heading(Transform root, string text, int size = 15)
        {
            // The label's place is provisional until the caller or PlacedBox.Place puts it. Fitted
            // then lets it shrink from the given size down to 11.
            var heading = Label(root, text, 0f, 100f, 20f, size, false, TextAnchor.UpperLeft);
            heading.color = Gold;
            return Fitted(heading);
        }
        /// <summary>
        /// A box at the layout's place: frame and heading, each added to the
        /// caller's list so it shows and hides with the caller's controls.
        /// Returns the heading.
        /// </summary>
        public static Text Box(Transform root, UiBox box, string heading, List<GameObject> controls)
        {
            // Builds the parts, then places them at once, for callers whose box is already
            // measured.
            var placed = Box(root, heading, controls);
            placed.Place(box);
            return placed.Heading;
        }

        /// <summary>
        /// As Box, but the box's place is set later by the caller.
        /// </summary>
        public static PlacedBox Box(Transform root, string heading, List<GameObject> controls)
        {
            // The frame is created first so the heading, a later sibling, draws over its tint.
            var parts = new PlacedBox { Frame = BoxFrame(root), Heading = Heading(root, heading) };
            controls.Add(parts.Frame);
            controls.Add(parts.Heading.gameObject);
            return parts;
        }

        /// <summary>
        /// A box's frame and heading as one, placeable and showable once the
        /// place is known.
        /// </summary>
        internal sealed class PlacedBox
        {
            public GameObject Frame;
            public Text Heading;

            public void Place(UiBox box)
            {
                Put(Frame.GetComponent<RectTransform>(), box);
                // The heading keeps the box's centre x, so cutting 20 px of width leaves a 10 px
                // margin on each side. Example: a box at top -40 and width 300 gets a heading at
                // top -48 that is 280 wide and 20 high.
                Put(Heading.rectTransform, new UiBox(box.X, box.Top - 8f, box.Width - 20f, 20f));
            }

            public void SetShown(bool shown)
            {
                Frame.SetActive(shown);
                Heading.gameObject.SetActive(shown);
            }
        }

        /// <summary>
        /// Text lines inside a box: best fit between min and size, so a long
        /// text shrinks rather than being cut.
        /// </summary>
        public static Text Lines(Transform root, UiBox at, int size = 15, int min = 11,
                                 TextAnchor align = TextAnchor.UpperLeft)
        {
            // The text starts empty for the caller to fill. Best fit then renders it anywhere
            // between min and size points.
            var text = Label(root, "", 0f, 100f, 20f, size, false, align);
            text.resizeTextForBestFit = true;
            text.resizeTextMinSize = min;
            text.resizeTextMaxSize = size;
            Put(text.rectTransform, at);
            return text;
        }

        /// <summary>
        /// A plain coloured strip - box edges, row dividers, the sign's parts.
        /// </summary>
        public static Image Strip(Transform parent, Color color)
        {
            var go = new GameObject("vc_strip", typeof(RectTransform));
            go.transform.SetParent(parent, false);
            var image = go.AddComponent<Image>();
            image.color = color;
            image.raycastTarget = false;
            return image;
        }

        /// <summary>
        /// A control or text at the coordinates VikingColonies.Core.UiLayout measures: top
        /// centre anchor, pivot 0.5 1, x and y to the control's top. Widget factories
        /// place their widgets themselves, so this is called after the create calls.
        /// </summary>
        public static void Put(RectTransform rect, float x, float top, float width, float height)
        {
            // With both the anchor and the pivot at the top centre, x moves the control's centre
            // sideways from the parent's centre. top is the y of its top edge from the parent's
            // top, so negative values go down.
            rect.anchorMin = rect.anchorMax = new Vector2(0.5f, 1f);
            rect.pivot = new Vector2(0.5f, 1f);
            rect.anchoredPosition = new Vector2(x, top);
            rect.sizeDelta = new Vector2(width, height);
        }

        /// <summary>
        /// The same placement as a measured box, for the boxes' controls.
        /// </summary>
        public static void Put(RectTransform rect, UiBox b)
        {
            Put(rect, b.X, b.Top, b.Width, b.Height);
        }

        /// <summary>
        /// A button whose label is sized to fit the button, at most 16px.
        /// </summary>
        public static Button BoxButton(Transform root, string label, UiBox at, Action onClick)
        {
            // The face keeps best fit from Button, but its largest size is capped. Example: a
            // 20-point face becomes at most 16, while a 14-point face stays at 14.
            var button = TopButton(root, label, at.X, at.Top, at.Width, at.Height, onClick);
            var text = button.GetComponentInChildren<Text>();
            text.resizeTextForBestFit = true;
            text.resizeTextMinSize = 11;
            text.resizeTextMaxSize = Math.Min(text.fontSize, 16);
            return button;
        }

        /// <summary>
        /// One table row: its clickable frame, divider and cells at their
        /// measured places. The frame's tints show hover and the chosen row.
        /// </summary>
        internal sealed class TableRow
        {
            public GameObject Root;
            public GameObject Line;
            public Text[] Cells;

            /// <summary>
            /// Nullable so the first SetChosen call always writes the colours; after that a call
            /// with the same value returns early.
            /// </summary>
            private bool? _chosen;

            /// <summary>
            /// Gold's RGB at zero alpha. Each state below copies it and sets only the alpha, and
            /// the white frame image lets that tint show as is.
            /// </summary>
            private static readonly Color s_clear = new Color(0.851f, 0.698f, 0.416f, 0f);

            public void SetShown(bool shown)
            {
                Root.SetActive(shown);
                Line.SetActive(shown);
                foreach (var cell in Cells) cell.gameObject.SetActive(shown);
            }

            /// <summary>
            /// Re-places an existing row at another index with the same layout as TableRowAt. Cells
            /// beyond the table's column count keep their old place.
            /// </summary>
            public void Place(UiTable table, int index)
            {
                var at = table.Row(index);
                Put(Root.GetComponent<RectTransform>(), at);
                // A 1 px line whose top is 1 px above the row's bottom, so it covers the row's
                // last pixel.
                Put(Line.GetComponent<RectTransform>(), at.X, at.Bottom + 1f, at.Width, 1f);
                for (int i = 0; i < Cells.Length && i < table.Columns.Length; i++)
                    Put(Cells[i].rectTransform, table.Columns[i].X, at.Top, table.Columns[i].Width, at.Height);
            }

            /// <summary>
            /// A missing or null entry clears its cell, and entries beyond the cell count are
            /// ignored.
            /// </summary>
            public void Set(params string[] cells)
            {
                for (int i = 0; i < Cells.Length; i++)
                    Cells[i].text = i >= cells.Length ? "" : cells[i] ?? "";
            }

            /// <summary>
            /// Still rows have no Button, so this does nothing for them. Chosen rows rest at alpha
            /// 0.22 and light to 0.28; other rows rest clear and light to 0.12. Pressing gives 0.32
            /// either way.
            /// </summary>
            public void SetChosen(bool chosen)
            {
                if (Button == null || _chosen == chosen) return;
                _chosen = chosen;
                var colors = Button.colors;
                var normal = s_clear;
                normal.a = chosen ? 0.22f : 0f;
                colors.normalColor = normal;
                colors.disabledColor = s_clear;
                var lit = s_clear;
                lit.a = chosen ? 0.28f : 0.12f;
                colors.highlightedColor = lit;
                colors.selectedColor = lit;
                var pressed = s_clear;
                pressed.a = 0.32f;
                colors.pressedColor = pressed;
                colors.colorMultiplier = 1f;
                colors.fadeDuration = 0.05f;
                Button.colors = colors;
            }

            public Button Button;
        }

        /// <summary>
        /// A table's captions at its column places, in the heading colour, with a rule under them.
        /// Returns the captions in column order.
        /// </summary>
        public static Text[] TableHeadings(Transform root, UiTable table, string[] words,
                                           TextAnchor[] align, List<GameObject> controls)
        {
            // One caption is made per column whatever the word count, so missing words give empty
            // captions. The default LowerLeft alignment sets the words on the rule.
            var captions = new Text[table.Columns.Length];
            for (int i = 0; i < table.Columns.Length; i++)
            {
                var column = table.Columns[i];
                var caption = Heading(root, i < words.Length ? words[i] : "", 14);
                caption.alignment = align != null && i < align.Length ? align[i] : TextAnchor.LowerLeft;
                // Captions stand HeaderHeight - 4 tall from the table top, and the rule's top is
                // at Top - HeaderHeight + 2, leaving 2 px between them. Example: with Top -30 and
                // HeaderHeight 24, captions span -30 to -50 and the rule -52 to -53.
                Put(caption.rectTransform, column.X, table.Box.Top, column.Width, table.HeaderHeight - 4f);
                controls.Add(caption.gameObject);
                captions[i] = caption;
            }
            var rule = Strip(root, BoxEdge);
            Put(rule.rectTransform, table.Box.X, table.Box.Top - table.HeaderHeight + 2f, table.Box.Width, 1f);
            controls.Add(rule.gameObject);
            return captions;
        }

        /// <summary>
        /// A table row's three parts at its place: the clickable frame (chosen and hover tints), its
        /// divider and the row's cells. onClick null makes a still row.
        /// </summary>
        public static TableRow TableRowAt(Transform root, UiTable table, int index, Action onClick,
                                          TextAnchor[] align, List<GameObject> controls)
        {
            // The frame is created before the divider and the cells so they draw over its hover
            // and chosen tint.
            var at = table.Row(index);
            var row = new TableRow();
            var go = new GameObject("vc_table_row", typeof(RectTransform));
            go.transform.SetParent(root, false);
            Put(go.GetComponent<RectTransform>(), at);
            var frameImage = go.AddComponent<Image>();
            frameImage.color = Color.white;
            // Keeps the frame's mesh from being culled while its resting tint is fully clear.
            frameImage.canvasRenderer.cullTransparentMesh = false;
            // Only clickable rows catch the pointer; on a still row, clicks and hovers pass
            // through the frame.
            frameImage.raycastTarget = onClick != null;
            if (onClick != null)
            {
                row.Button = go.AddComponent<Button>();
                row.Button.targetGraphic = frameImage;
                row.Button.onClick.AddListener(() => onClick());
                // Sets the resting tints at once. The frame image itself stays white, and the
                // button's colour block alone shows the state.
                row.SetChosen(false);
            }
            else frameImage.color = new Color(1f, 1f, 1f, 0f);
            row.Root = go;
            controls.Add(go);
            var line = Strip(root, s_rowLine);
            Put(line.rectTransform, at.X, at.Bottom + 1f, at.Width, 1f);
            row.Line = line.gameObject;
            controls.Add(row.Line);
            row.Cells = new Text[table.Columns.Length];
            for (int i = 0; i < table.Columns.Length; i++)
            {
                var column = table.Columns[i];
                var cell = Label(root, "", 0f, 100f, 20f, 15, false,
                    align != null && i < align.Length ? align[i] : TextAnchor.MiddleLeft);
                cell.raycastTarget = false;
                // A long word stands smaller in its column rather than cut.
                cell.horizontalOverflow = HorizontalWrapMode.Wrap;
                cell.resizeTextForBestFit = true;
                cell.resizeTextMinSize = 11;
                cell.resizeTextMaxSize = 15;
                Put(cell.rectTransform, column.X, at.Top, column.Width, at.Height);
                row.Cells[i] = cell;
                controls.Add(cell.gameObject);
            }
            return row;
        }

        #region Bubbles

        /// <summary>
        /// Restyles a speech bubble: a rounded, sliced body sprite on every
        /// image but the tail, and a triangular tail under the body, added
        /// once. The sprites are made once and shared by every bubble.
        /// </summary>
        public static void StyleBubble(GameObject bubble)
        {
            // The body is a 96 px texture with a 40 px corner radius and a 14 px soft edge.
            var body = s_bubbleBody ?? (s_bubbleBody = RoundSprite(96, 40, 14));
            foreach (var image in bubble.GetComponentsInChildren<Image>(true))
            {
                // The tail has its own triangle sprite and must not take the body's.
                if (image.name == BubbleTailName) continue;
                // A pooled bubble may come back with another image type:
                // the type is set as often as the sprite.
                image.sprite = body;
                image.type = Image.Type.Sliced;
                image.pixelsPerUnitMultiplier = 1f;
                image.raycastTarget = false;
            }
            var rect = bubble.transform as RectTransform;
            // The name check makes the tail a one-time addition: restyling a pooled bubble finds
            // the old tail and stops here.
            if (rect == null || rect.Find(BubbleTailName) != null) return;
            var go = new GameObject(BubbleTailName, typeof(RectTransform), typeof(Image));
            go.transform.SetParent(rect, false);
            var tail = (RectTransform)go.transform;
            tail.anchorMin = tail.anchorMax = new Vector2(0.5f, 0f);
            tail.pivot = new Vector2(0.5f, 1f);
            tail.sizeDelta = new Vector2(26f, 16f);
            // Anchored at the body's bottom centre with its top 6 px above that edge. The 16 px
            // tail therefore overlaps the body by 6 and hangs 10 below, the distance
            // BubbleTailBelow states.
            tail.anchoredPosition = new Vector2(0f, 6f);
            var hang = go.GetComponent<Image>();
            hang.sprite = s_bubbleTail ?? (s_bubbleTail = TailSprite(52, 32, 6));
            hang.raycastTarget = false;
            // Runs after the tail exists so the tail gets the same shade as the body: alpha 0.45
            // at strength 1.
            SetBubbleStrength(bubble, 1f);
        }

        /// <summary>
        /// The bubble's black: BubbleShade at full strength, dimmer for a lower strength. The body and its tail.
        /// </summary>
        public static void SetBubbleStrength(GameObject bubble, float strength)
        {
            SetBubbleStrength(bubble.GetComponentsInChildren<Image>(true), strength);
        }

        /// <summary>
        /// As SetBubbleStrength on the images already gathered, for callers that run every frame.
        /// </summary>
        public static void SetBubbleStrength(Image[] images, float strength)
        {
            if (images == null) return;
            // The strength is clamped to 0..1, so strength 0.5 gives alpha 0.225 and 2 acts as 1.
            // Null entries and images already at that shade are skipped.
            var shade = new Color(0f, 0f, 0f, UiKit.BubbleShade * Mathf.Clamp01(strength));
            foreach (var image in images)
                if (image != null && image.color != shade) image.color = shade;
        }

        /// <summary>
        /// Each pixel's alpha comes from a signed distance to a rounded square whose straight sides
        /// lie center - radius from the middle. The distance is negative inside, and the alpha
        /// fades in over feather pixels inward from the edge. Example with size 96 and radius 40:
        /// the corner pixel (0,0) sits about 15.9 outside, so alpha 0. The edge pixel (47,0) sits
        /// 0.5 inside, so its alpha is near 0. The centre sits 47.5 inside, so alpha 1.
        /// </summary>
        private static Sprite RoundSprite(int size, int radius, int feather)
        {
            var texture = new Texture2D(size, size, TextureFormat.RGBA32, false);
            texture.wrapMode = TextureWrapMode.Clamp;
            texture.filterMode = FilterMode.Bilinear;

            float center = size / 2f;
            for (int y = 0; y < size; y++)
                for (int x = 0; x < size; x++)
                {
                    float dx = Mathf.Abs(x + 0.5f - center) - (center - radius);
                    float dy = Mathf.Abs(y + 0.5f - center) - (center - radius);
                    float sdf = new Vector2(Mathf.Max(dx, 0f), Mathf.Max(dy, 0f)).magnitude
                              + Mathf.Min(Mathf.Max(dx, dy), 0f) - radius;
                    float alpha = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(-sdf / Mathf.Max(1, feather)));
                    texture.SetPixel(x, y, new Color(1f, 1f, 1f, alpha));
                }

            texture.Apply();
            // The corners are the sliced border; the middle stretches.
            int border = radius + 1;
            return Sprite.Create(texture, new Rect(0, 0, size, size), new Vector2(0.5f, 0.5f),
                                 100f, 0, SpriteMeshType.FullRect,
                                 new Vector4(border, border, border, border));
        }

        /// <summary>
        /// The tail: a downward triangle, full width at the top and a point
        /// at the bottom, its flanks feathered.
        /// </summary>
        private static Sprite TailSprite(int w, int h, int feather)
        {
            var texture = new Texture2D(w, h, TextureFormat.RGBA32, false);
            texture.wrapMode = TextureWrapMode.Clamp;
            texture.filterMode = FilterMode.Bilinear;

            // Texture row 0 is the bottom. The triangle's half-width grows from 0 at row 0 to w/2
            // at the top row, and dist is how far a pixel lies inside that half-width. Example
            // with w 52 and h 32: the top row spans the full 52, while the bottom row has width 0,
            // so every pixel there is clear and the point is soft.
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    // Down to the point from either flank.
                    float dist = (float)y / (h - 1) * w / 2f - Mathf.Abs(x + 0.5f - w / 2f);
                    float alpha = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(dist / Mathf.Max(1, feather)));
                    texture.SetPixel(x, y, new Color(1f, 1f, 1f, alpha));
                }

            texture.Apply();
            // The pivot at the top centre matches the tail's RectTransform, which hangs from its
            // top.
            return Sprite.Create(texture, new Rect(0, 0, w, h), new Vector2(0.5f, 1f), 100f);
        }
        #endregion

        #region Building blocks

        /// <summary>
        /// True once Jotunn and the game's HUD exist; callers check before
        /// touching UI.
        /// </summary>
        public static bool Available => GUIManager.Instance != null && GUIManager.CustomGUIFront != null;

        /// <summary>
        /// A hidden wood panel centred on the custom GUI front.
        /// </summary>
        public static GameObject Panel(string name, float width, float height)
        {
            // Centred on the front canvas and returned hidden; the caller shows it. The last
            // argument, true here and false in SidePanel, is Jotunn's draggable flag.
            var panel = GUIManager.Instance.CreateWoodpanel(GUIManager.CustomGUIFront.transform,
                new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero, width, height, true);
            panel.name = name;
            panel.SetActive(false);
            return panel;
        }

        /// <summary>
        /// A wood panel that hangs beside the given root's right edge, top aligned with it.
        /// </summary>
        public static GameObject SidePanel(Transform root, string name, float width, float height)
        {
            var panel = GUIManager.Instance.CreateWoodpanel(root,
                new Vector2(1f, 1f), new Vector2(1f, 1f), Vector2.zero, width, height, false);
            panel.name = name;
            var rect = panel.GetComponent<RectTransform>();
            rect.pivot = new Vector2(0f, 1f);
            // Anchored at the root's top-right corner with its own top-left pivot, so its left
            // edge stands 8 px right of the root and their tops line up.
            rect.anchoredPosition = new Vector2(8f, 0f);
            return panel;
        }

        /// <summary>
        /// A label with its own wrapping width, anchored at the parent's top centre.
        /// </summary>
        public static Text Label(Transform parent, string text, float y, float width, float height,
                                 int size = 18, bool bold = false, TextAnchor align = TextAnchor.UpperLeft)
        {
            // Jotunn builds the text with a black outline inside width by height. Bold selects the
            // bold font in the game's orange; otherwise the regular font in white.
            var go = GUIManager.Instance.CreateText(text, parent,
                new Vector2(0.5f, 1f), new Vector2(0.5f, 1f), new Vector2(0f, y),
                bold ? GUIManager.Instance.AveriaSerifBold : GUIManager.Instance.AveriaSerif,
                size, bold ? GUIManager.Instance.ValheimOrange : Color.white, true, Color.black, width, height, false);
            // Pivoted at centre-top, growing downward: a line's top edge
            // stays at y whatever the size.
            var label = go.GetComponent<RectTransform>();
            label.pivot = new Vector2(0.5f, 1f);
            label.anchoredPosition = new Vector2(0f, y);
            var component = go.GetComponent<Text>();
            component.alignment = align;
            // Needed for the colour tags that Colored produces.
            component.supportRichText = true;
            return component;
        }

        /// <summary>
        /// A label that shrinks to fit its box rather than clipping, from its
        /// own font size down to 11.
        /// </summary>
        public static Text Fitted(Text label)
        {
            // The upper bound is read from the current font size, so a caller that changes
            // fontSize must do so before this call.
            label.resizeTextForBestFit = true;
            label.resizeTextMinSize = 11;
            label.resizeTextMaxSize = label.fontSize;
            return label;
        }
        /// <summary>
        /// A standard game button, anchored at the parent's bottom centre,
        /// (x, y) being the offset from there. Its face text fits the button.
        /// </summary>
        public static Button Button(Transform parent, string label, float x, float y,
                                    float width, float height, Action onClick)
        {
            // The button is anchored at the parent's bottom centre; (x, y) moves its centre from
            // there.
            var button = GUIManager.Instance.CreateButton(label, parent,
                new Vector2(0.5f, 0f), new Vector2(0.5f, 0f),
                new Vector2(x, y), width, height).GetComponent<Button>();
            button.onClick.AddListener(() => onClick());
            var face = button.GetComponentInChildren<Text>();
            face.resizeTextForBestFit = true;
            face.resizeTextMinSize = 11;
            // The face shrinks from the prefab's own font size down to 11 rather than clipping a
            // long label.
            face.resizeTextMaxSize = face.fontSize;
            return button;
        }
        /// <summary>
        /// Like Button, but placed with its top edge at y from the parent's top centre.
        /// </summary>
        public static Button TopButton(Transform parent, string label, float x, float y,
                                       float width, float height, Action onClick)
        {
            // Built at zero offset, then re-anchored: afterwards x moves the centre and y the top
            // edge from the parent's top centre, as Put does, while the size stays.
            var button = Button(parent, label, 0f, 0f, width, height, onClick);
            var rect = button.GetComponent<RectTransform>();
            rect.anchorMin = rect.anchorMax = new Vector2(0.5f, 1f);
            rect.pivot = new Vector2(0.5f, 1f);
            rect.anchoredPosition = new Vector2(x, y);
            return button;
        }

        /// <summary>
        /// Sets a button's face text.
        /// </summary>
        public static void SetLabel(Button button, string text)
        {
            // Sets the first Text found under the button, which is the face made by Button.
            button.GetComponentInChildren<Text>().text = text;
        }
        /// <summary>
        /// Sets the first of the tries whose single line fits the text's width, or the last.
        /// </summary>
        public static void FirstThatFits(Text text, IReadOnlyList<string> tries)
        {
            FirstThatFits(text, tries, false);
        }

        /// <summary>
        /// As FirstThatFits, but the tries are wrapped at the box's width and must fit its height.
        /// </summary>
        public static void FirstThatFitsBox(Text text, IReadOnlyList<string> tries)
        {
            FirstThatFits(text, tries, true);
        }

        /// <summary>
        /// Each try is written into the text, and the loop stops at the first one that fits. The
        /// last try is kept whether or not it fits, and an empty list leaves the text unchanged.
        /// Example: in a 120 px box, a first try measuring 140 px is passed over and a second of 95
        /// px stays.
        /// </summary>
        private static void FirstThatFits(Text text, IReadOnlyList<string> tries, bool wrapped)
        {
            var box = text.rectTransform.rect.size;
            // Measured at the smallest size the best fit would render.
            var unwrapped = text.GetGenerationSettings(new Vector2(wrapped ? box.x : 0f, 0f));
            unwrapped.resizeTextForBestFit = false;
            unwrapped.fontSize = text.resizeTextForBestFit ? text.resizeTextMinSize : text.fontSize;
            unwrapped.horizontalOverflow = wrapped ? HorizontalWrapMode.Wrap : HorizontalWrapMode.Overflow;
            unwrapped.verticalOverflow = VerticalWrapMode.Overflow;
            var generator = text.cachedTextGeneratorForLayout;
            for (int i = 0; i < tries.Count; i++)
            {
                text.text = tries[i];
                if (i == tries.Count - 1) return;
                // The generator measures in pixels; dividing by pixelsPerUnit brings that back to
                // the rect's units before comparing with the box.
                if (wrapped ? generator.GetPreferredHeight(tries[i], unwrapped) / text.pixelsPerUnit <= box.y
                            : generator.GetPreferredWidth(tries[i], unwrapped) / text.pixelsPerUnit <= box.x) return;
            }
        }

        /// <summary>
        /// A chosen control looks as it does when highlighted: the selected
        /// colour and sprite follow the highlighted ones.
        /// </summary>
        public static void LitWhenChosen(Selectable control)
        {
            // The block is written back only when it differs. The sprite is copied only when a
            // highlighted sprite exists, so a control without one keeps its selected sprite.
            var colors = control.colors;
            if (colors.selectedColor != colors.highlightedColor)
            {
                colors.selectedColor = colors.highlightedColor;
                control.colors = colors;
            }
            var states = control.spriteState;
            if (states.highlightedSprite != null && states.selectedSprite != states.highlightedSprite)
            {
                states.selectedSprite = states.highlightedSprite;
                control.spriteState = states;
            }
        }

        /// <summary>
        /// A gold rectangle drawn around a chosen row or chip, a little outside
        /// its edges; the caller parents it.
        /// </summary>
        public static GameObject ChosenFrame()
        {
            // The frame stretches over its parent and reaches 3 px outside each side.
            var frame = new GameObject("vc_chosen_frame", typeof(RectTransform));
            // Out of the rows' layout group: it covers its parent's rect.
            frame.AddComponent<LayoutElement>().ignoreLayout = true;
            var root = (RectTransform)frame.transform;
            root.anchorMin = Vector2.zero;
            root.anchorMax = Vector2.one;
            root.offsetMin = new Vector2(-3f, -3f);
            root.offsetMax = new Vector2(3f, 3f);
            // Vectors give the left, right, bottom and top edges. Unlike BoxFrame these lines keep
            // the default centred pivot, so each 2 px line straddles the frame's edge.
            foreach (var edge in new[] {
                     new Vector4(0f, 0f, 0f, 1f), new Vector4(1f, 0f, 1f, 1f),
                     new Vector4(0f, 0f, 1f, 0f), new Vector4(0f, 1f, 1f, 1f) })
            {
                var line = Strip(frame.transform, Gold).rectTransform;
                line.anchorMin = new Vector2(edge.x, edge.y);
                line.anchorMax = new Vector2(edge.z, edge.w);
                line.sizeDelta = edge.x == edge.z ? new Vector2(EdgeWidth, 0f) : new Vector2(0f, EdgeWidth);
                line.anchoredPosition = Vector2.zero;
            }
            return frame;
        }

        /// <summary>
        /// The pad hint on a dark strip just under the panel, hidden at first.
        /// Caller sets the visibility.
        /// </summary>
        public static Text PadHint(Transform panel, float width, bool tabs)
        {
            // The strip is anchored at the panel's bottom centre with its top 4 px below the
            // panel, and it is 24 px high. The returned text's parent is this strip, so a caller
            // shows or hides the strip and not just the text.
            var back = Strip(panel, BarBack);
            back.rectTransform.anchorMin = back.rectTransform.anchorMax = new Vector2(0.5f, 0f);
            back.rectTransform.pivot = new Vector2(0.5f, 1f);
            back.rectTransform.sizeDelta = new Vector2(width, PadHintRoom - 4f);
            back.rectTransform.anchoredPosition = new Vector2(0f, -4f);
            // tabs picks which of the two hint tokens is localised.
            var text = Label(back.transform,
                Localization.instance.Localize(tabs ? "$vc_pad_hint" : "$vc_pad_hint_notabs"),
                0f, width - 16f, 24f, 14, false, TextAnchor.MiddleCenter);
            text.color = new Color(1f, 1f, 1f, 0.75f);
            Fitted(text);
            back.gameObject.SetActive(false);
            return text;
        }

        /// <summary>
        /// The game's toggle at (x, y) from the parent's top left, with every
        /// caption text cleared: the plate is the widget.
        /// </summary>
        public static Toggle Toggle(Transform parent, float x, float y,
                                    Action<bool> onChange)
        {
            // The toggle is PadHintRoom square, 28 px. x moves right and y moves from the parent's
            // top, the top-left corner being the anchor.
            var go = GUIManager.Instance.CreateToggle(parent, PadHintRoom, PadHintRoom);
            var rect = go.GetComponent<RectTransform>();
            rect.anchorMin = rect.anchorMax = new Vector2(0f, 1f);
            rect.pivot = new Vector2(0f, 1f);
            rect.anchoredPosition = new Vector2(x, y);
            var toggle = go.GetComponent<Toggle>();
            toggle.onValueChanged.AddListener(v => onChange(v));
            foreach (var leftover in go.GetComponentsInChildren<Text>(true))
                leftover.text = "";
            return toggle;
        }

        /// <summary>
        /// The hut's sign: an orange square with a dark fill, holding either an
        /// icon or a bold "!", over a small diamond tail. It takes no raycasts.
        /// </summary>
        public static HutSignPart HutSign(Transform parent)
        {
            // The root is 38 wide and 47 high, with its pivot at the bottom centre, so the point
            // of the tail sits at the root's position. A CanvasGroup makes the whole sign pass
            // pointer events through.
            var go = new GameObject("vc_hut_sign", typeof(RectTransform));
            go.transform.SetParent(parent, false);
            var root = (RectTransform)go.transform;
            root.sizeDelta = new Vector2(SignSize, (int)SignSize + SignTail);
            root.pivot = new Vector2(0.5f, 0f);
            var canvasGroup = go.AddComponent<CanvasGroup>();
            canvasGroup.blocksRaycasts = false;
            canvasGroup.interactable = false;

            var outerTimber = Strip(go.transform, GUIManager.Instance.ValheimOrange);
            var frame = outerTimber.rectTransform;
            frame.anchorMin = frame.anchorMax = new Vector2(0.5f, 0f);
            frame.pivot = new Vector2(0.5f, 0.5f);
            // The 12.6 px square turned 45 degrees has a diagonal of about 17.8 px. Centred 9 px
            // up, its lower point falls almost exactly on the root's bottom, and its upper half
            // hides under the square that starts at 9.
            frame.sizeDelta = new Vector2(12.6f, 12.6f);
            frame.anchoredPosition = new Vector2(0f, 9f);
            frame.localRotation = Quaternion.Euler(0f, 0f, 45f);

            // Created after the diamond so the square draws over it, spanning 9 to 47 px above the
            // root's bottom.
            var outer = Strip(go.transform, GUIManager.Instance.ValheimOrange);
            PutSquare(outer.rectTransform, SignSize, 9f);

            // Inset SignEdge on every side, leaving a 2 px orange border around the dark fill.
            var fill = Strip(outer.transform, s_signFill);
            var fillRect = fill.rectTransform;
            fillRect.anchorMin = Vector2.zero;
            fillRect.anchorMax = Vector2.one;
            fillRect.offsetMin = new Vector2(2f, 2f);
            fillRect.offsetMax = new Vector2(-2f, -2f);

            // Icon and mark both sit centred in the square; SetSign picks which of the two is
            // active.
            var icon = Strip(outer.transform, Color.white);
            icon.preserveAspect = true;
            var iconRect = icon.rectTransform;
            iconRect.anchorMin = iconRect.anchorMax = new Vector2(0.5f, 0.5f);
            iconRect.sizeDelta = new Vector2(SignIcon, SignIcon);
            var mark = GUIManager.Instance.CreateText("!", outer.transform,
                new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero,
                GUIManager.Instance.AveriaSerifBold, 28, GUIManager.Instance.ValheimOrange, true, Color.black,
                SignSize, SignSize, false).GetComponent<Text>();
            mark.alignment = TextAnchor.MiddleCenter;
            mark.raycastTarget = false;
            return new HutSignPart { Root = go, Rect = root, Fade = canvasGroup, Icon = icon, Mark = mark };
        }

        private static void PutSquare(RectTransform rect, float size, float bottom)
        {
            rect.anchorMin = rect.anchorMax = new Vector2(0.5f, 0f);
            rect.pivot = new Vector2(0.5f, 0f);
            rect.sizeDelta = new Vector2(size, size);
            rect.anchoredPosition = new Vector2(0f, bottom);
        }

        /// <summary>
        /// The sign shows the icon when one is given, the "!" otherwise.
        /// </summary>
        public static void SetSign(HutSignPart sign, Sprite icon)
        {
            sign.Icon.sprite = icon;
            sign.Icon.gameObject.SetActive(icon != null);
            sign.Mark.gameObject.SetActive(icon == null);
        }
        #endregion
        /// <summary>
        /// The button's hover text from its help entry, through the game's own
        /// tooltip box.
        /// </summary>
        public static bool Tooltip(Selectable control, string buttonId)
        {
            // Both help tokens are looked up by button id. A null control, a missing text token or
            // a missing prefab returns false and adds nothing. An existing UITooltip is reused
            // rather than doubled.
            var text = ButtonHelp.TokenFor(buttonId);
            var topic = ButtonHelp.TopicFor(buttonId);
            if (control == null || text == null) return false;
            var prefab = TooltipPrefab();
            if (prefab == null) return false;
            var given = control.gameObject.GetComponent<UITooltip>() ?? control.gameObject.AddComponent<UITooltip>();
            given.m_tooltipPrefab = prefab;
            given.m_topic = Localization.instance.Localize("$" + topic);
            given.m_text = Localization.instance.Localize("$" + text);
            return true;
        }

        /// <summary>
        /// The game's tooltip with any words over it, or none: empty words
        /// hide a showing tooltip and disable the component, keeping it for
        /// the next words.
        /// </summary>
        public static bool TooltipWords(Selectable control, string topic, string words)
        {
            // Words go in as given, not localised. A null topic becomes empty.
            if (control == null) return false;
            var given = control.gameObject.GetComponent<UITooltip>();
            if (string.IsNullOrEmpty(words))
            {
                if (given == null || !given.enabled) return false;
                // Only hides the box if this control's tooltip is the held one or the one
                // currently showing; another control's tooltip stays up.
                if (given == s_held) DropHeldTooltip();
                else if (given == s_current()) UITooltip.HideTooltip();
                // Disabling rather than removing keeps the component, and TooltipWords with new
                // words enables it again.
                given.enabled = false;
                return false;
            }
            var prefab = TooltipPrefab();
            if (prefab == null) return false;
            if (given == null) given = control.gameObject.AddComponent<UITooltip>();
            given.m_tooltipPrefab = prefab;
            given.enabled = true;
            given.Set(topic ?? "", words, null, default);
            return true;
        }

        /// <summary>
        /// The tooltip prefab of the inventory grid's elements, looked up once.
        /// </summary>
        private static GameObject TooltipPrefab()
        {
            // The prefab is borrowed from the tooltip on the inventory grid's element prefab, so
            // it exists only once the game's InventoryGui and player grid do.
            if (s_tooltipPrefab != null) return s_tooltipPrefab;
            var inventory = InventoryGui.instance;
            var element = inventory != null && inventory.m_playerGrid != null
                ? inventory.m_playerGrid.m_elementPrefab : null;
            var tooltip = element != null ? element.GetComponentInChildren<UITooltip>(true) : null;
            s_tooltipPrefab = tooltip != null ? tooltip.m_tooltipPrefab : null;
            if (s_tooltipPrefab == null)
                Log.Info("Tooltips: the game's tooltip box wasn't found (no inventory yet?): buttons go without");
            return s_tooltipPrefab;
        }

        /// <summary>
        /// Harmony accessors to UITooltip's private members: the static current tooltip, the static
        /// hovered object, and each instance's show timer.
        /// </summary>
        private static readonly AccessTools.FieldRef<UITooltip> s_current =
            AccessTools.StaticFieldRefAccess<UITooltip>(AccessTools.Field(typeof(UITooltip), "m_current"));

        private static readonly AccessTools.FieldRef<GameObject> s_hovered =
            AccessTools.StaticFieldRefAccess<GameObject>(AccessTools.Field(typeof(UITooltip), "m_hovered"));

        private static readonly AccessTools.FieldRef<UITooltip, float> s_showTimer =
            AccessTools.FieldRefAccess<UITooltip, float>("m_showTimer");

        /// <summary>The game's shared tooltip box.</summary>
        private static GameObject TooltipBox()
        {
            // Read through the ref kept in AfterHoverStartHook; it is null until the game has made
            // its box.
            return AfterHoverStartHook.Box();
        }

        /// <summary>Releases the held tooltip and ends a hover probe.</summary>
        public static void ReleaseTooltipForTest()
        {
            // Clears the hold without hiding anything. The box stays until the game's rule or
            // TooltipHover hides it.
            s_held = null;
            s_hoverProbe = false;
        }

        /// <summary>
        /// Where the tooltip's box and its surroundings stand, for the log: the hovered control, the window
        /// it sits in, the front canvas's place and scale factor, and the box's place and components.
        /// </summary>
        private static string WhereForTest(GameObject hovered)
        {
            // Rect reports a transform's world corners, bottom-left to top-right, and its x scale,
            // or "none" for a non-RectTransform. The corners buffer is shared by every call of it.
            var corners = new Vector3[4];
            string Rect(Transform t)
            {
                var rect = t as RectTransform;
                if (rect == null) return "none";
                rect.GetWorldCorners(corners);
                return string.Format("{0}-{1} scale {2:0.###}",
                    (Vector2)corners[0], (Vector2)corners[2], rect.lossyScale.x);
            }
            var canvas = GUIManager.CustomGUIFront != null
                ? GUIManager.CustomGUIFront.GetComponent<Canvas>() : null;
            var box = TooltipBox();
            var children = new List<string>();
            if (box != null)
                foreach (var component in box.GetComponents<Component>())
                    children.Add(component.GetType().Name);
            // The hovered object's grandparent, reported as its window.
            var holder = hovered != null ? hovered.transform.parent?.parent : null;
            return "hovered " + (hovered != null ? Rect(hovered.transform) : "none")
                 + "; its window " + Rect(holder)
                 + "; front canvas " + (canvas != null ? Rect(canvas.transform)
                        + " mode " + canvas.renderMode + " factor " + canvas.scaleFactor.ToString("0.###")
                        : "none")
                 + "; " + string.Format("box {0}; screen {1}x{2}",
                        box != null ? Rect(box.transform) + " at " + (Vector2)box.transform.position
                                    + " with " + string.Join(",", children.ToArray())
                                      + (box.transform.childCount > 0
                                            ? "; its frame " + Rect(box.transform.GetChild(0)) : "")
                                   : "none",
                        Screen.width, Screen.height);
        }


        /// <summary>
        /// The tooltip held open for a verification run, kept on screen until dropped.
        /// </summary>
        private static UITooltip s_held;

        /// <summary>
        /// True while a hover probe runs: a hide then logs its caller.
        /// </summary>
        private static bool s_hoverProbe;

        /// <summary>
        /// The test hover for a control: the mouse moved over it and the game's tooltip state logged
        /// every quarter second for a second and a half.
        /// </summary>
        public static IEnumerator HoverForTest(Component control)
        {
            // A coroutine to run on a MonoBehaviour. The probe aims at the control's centre, the
            // middle of its bottom-left and top-right world corners.
            s_held = null;  // A previous run's held box mustn't survive.
            // Logs what stands over the pointer and the device state first.
            var corners = new Vector3[4];
            ((RectTransform)control.transform).GetWorldCorners(corners);
            var at = (Vector2)(corners[0] + corners[2]) / 2f;
            var events = EventSystem.current;
            if (events == null) { Log.Event("vc_ui: tiphover: no EventSystem"); yield break; }
            var pointer = new PointerEventData(events) { position = at };
            var hits = new List<RaycastResult>();
            events.RaycastAll(pointer, hits);
            var top = new List<string>();
            // Logs at most the three topmost raycast hits there.
            for (int i = 0; i < hits.Count && i < 3; i++) top.Add(PathOf(hits[i].gameObject.transform));
            Log.Event(string.Format("vc_ui: tiphover at {0}: hits {1}: {2}; time scale {3}, ", at, hits.Count,
                string.Join(" ; ", top.ToArray()), Time.timeScale)
                + string.Format("mouse {0}, touch {1}, gamepad only {2}",
                    ZInput.IsMouseActive(), ZInput.IsTouchActive(), ZInput.IsExclusiveGamepadActive()));
            // Nothing under the point means the mouse would hover nothing, so the probe ends here.
            if (hits.Count == 0) yield break;
            var mouse = Mouse.current;
            if (mouse == null) { Log.Event("vc_ui: tiphover: no mouse"); yield break; }
            // Set inside the iterator; the finally clears it when the loop finishes or the
            // iterator is disposed.
            s_hoverProbe = true;  // A hide now names its caller (HideTooltipForTestHook).
            try
            {
                // The move goes through the real device, twice, a frame apart.
                InputState.Change(mouse.position, at);
                yield return null;
                InputState.Change(mouse.position, at);
                yield return null;
                Log.Event(string.Format("vc_ui: tiphover moved the mouse at {0:0.000} (frame {1}): the game's mouse ",
                    Time.realtimeSinceStartup, Time.frameCount)
                    + string.Format("{0}, the game's pointer {1}, top hit {2}",
                    mouse.position.ReadValue(), ZInput.pointerPosition, TopHit(ZInput.pointerPosition)));
                // Step k waits until k quarter-seconds of real time have passed, moving the mouse
                // every frame meanwhile, then logs once. Six steps cover 1.5 s. Real time keeps
                // the probe going even when the time scale is 0.
                float start = Time.realtimeSinceStartup;
                int step = 1;                       // 0.25 s in.
                while (step <= 6)
                {
                    while (Time.realtimeSinceStartup - start < step * 0.25f)
                    {
                        InputState.Change(mouse.position, at);  // A move every frame, as a held mouse reports.
                        yield return null;
                    }
                    var tip = s_current();
                    var box = TooltipBox();
                    var over = s_hovered();
                    var beneath = over != null
                        && RectTransformUtility.RectangleContainsScreenPoint((over.transform as RectTransform),
                            (Vector2)ZInput.pointerPosition);
                    Log.Event("vc_ui: tiphover " + (step * 0.25f).ToString("0.00", CultureInfo.InvariantCulture) + " s: current "
                        + (tip != null ? tip.name + " (timer " + s_showTimer(tip).ToString("0.00",
                               CultureInfo.InvariantCulture) + ", enabled " + tip.isActiveAndEnabled + ")" : "none")
                        + ", box " + (box == null ? "none" : box.activeSelf ? "shown" : "hidden")
                        + (box != null ? " on " + PathOf(box.transform.parent)
                                    + " at " + (Vector2)box.transform.position : "")
                        + ", hovered " + (over != null ? over.name : "none")
                        + " (pointer " + (beneath ? "inside" : "outside") + "), top hit "
                        + TopHit(ZInput.pointerPosition));
                    Log.Event("vc_ui: tiphover " + (step * 0.25f).ToString("0.00", CultureInfo.InvariantCulture)
                        + " s where: " + WhereForTest(over != null ? over : control.GetComponentInChildren<Text>()?.gameObject));
                    step++;
                }
            }
            finally { s_hoverProbe = false; }
        }

        /// <summary>
        /// The path of the topmost raycast hit at a screen point, or "none".
        /// </summary>
        private static string TopHit(Vector2 at)
        {
            // Raycasts afresh at the point and names the topmost object.
            if (EventSystem.current == null) return "none";
            var hits = new List<RaycastResult>();
            EventSystem.current.RaycastAll(new PointerEventData(EventSystem.current) { position = at }, hits);
            return hits.Count > 0 ? PathOf(hits[0].gameObject.transform) : "none";
        }

        private static string PathOf(Transform t)
        {
            if (t == null) return "none";
            var path = t.name;
            // Ancestors are prepended until the path reaches 160 characters, so a deep object's
            // path loses its top ancestors rather than growing without end.
            for (var p = t.parent; p != null && path.Length < 160; p = p.parent) path = p.name + "/" + path;
            return path;
        }

        /// <summary>
        /// After the game opens a tooltip from a control on the front canvas: the box moves under the
        /// front canvas as its last child and lets raycasts through.
        /// </summary>
        [HarmonyPatch]
        private static class AfterHoverStartHook
        {
            /// <summary>
            /// Static accessor to UITooltip's private m_tooltip, the single box the game shares
            /// among all tooltips.
            /// </summary>
            private static readonly AccessTools.FieldRef<GameObject> s_box =
                AccessTools.StaticFieldRefAccess<GameObject>(AccessTools.Field(typeof(UITooltip), "m_tooltip"));

            internal static GameObject Box() { return s_box(); }

            [HarmonyPatch(typeof(UITooltip), "OnHoverStart")]
            [HarmonyPostfix]
            private static void AfterHoverStart(UITooltip __instance)
            {
                // Only tooltips whose root canvas is the front canvas are handled; tooltips
                // elsewhere keep the game's handling.
                var box = TooltipBox();
                var front = GUIManager.CustomGUIFront != null
                    ? GUIManager.CustomGUIFront.GetComponent<Canvas>() : null;
                if (box == null || front == null ||
                    __instance.GetComponentInParent<Canvas>()?.rootCanvas != front) return;
                if (box.transform.parent != front.transform)
                    box.transform.SetParent(front.transform, true);
                // Last sibling draws over the rest of the front canvas. A CanvasGroup that lets
                // raycasts through keeps the box, later moved to the pointer, from taking the
                // hover off the control beneath it.
                box.transform.SetAsLastSibling();
                (box.GetComponent<CanvasGroup>() ?? box.AddComponent<CanvasGroup>()).blocksRaycasts = false;
            }
        }


        /// <summary>
        /// Our showing rule in place of the game's for tooltips on the front canvas with a mouse in use:
        /// a held tooltip only stays on screen; otherwise TooltipHover decides whether the box shows or
        /// hides, and it follows the pointer, kept on screen.
        /// </summary>
        [HarmonyPatch]
        private static class BeforeTooltipLateUpdateHook
        {
            [HarmonyPatch(typeof(UITooltip), "LateUpdate")]
            [HarmonyPrefix]
            private static bool BeforeLateUpdate(UITooltip __instance)
            {
                // Returning false skips the game's own LateUpdate for this tooltip. A held tooltip
                // is only clamped. If the box is gone the hold is dropped, and other tooltips fall
                // through to the rules below.
                var box = TooltipBox();
                if (s_held != null)
                {
                    if (box == null) s_held = null;
                    else if (__instance == s_held)
                    {
                        ClampToScreen(box, true);
                        return false;
                    }
                }
                // The game's rule runs unchanged for any tooltip not currently showing, for touch,
                // for a gamepad without a mouse, and for tooltips outside the front canvas.
                if (box == null || __instance != s_current() || ZInput.IsTouchActive()
                    || (ZInput.IsExclusiveGamepadActive() && !ZInput.IsMouseActive())
                    || GUIManager.CustomGUIFront == null
                    || !__instance.transform.IsChildOf(GUIManager.CustomGUIFront.transform)) return true;
                var hovered = s_hovered();
                var pointer = (Vector2)ZInput.pointerPosition;
                // A ref into the private field, so the increment persists on the tooltip. It
                // counts scaled frame time and only while the box is hidden.
                ref float timer = ref s_showTimer(__instance);
                if (!box.activeSelf) timer += Time.deltaTime;
                var beneath = hovered != null
                    && RectTransformUtility.RectangleContainsScreenPoint(
                        hovered.transform as RectTransform, pointer);

                ((RectTransform)GUIManager.CustomGUIFront.transform).GetWorldCorners(s_frontCorners);
                // The front canvas's world corners tell TooltipHover whether the canvas can be
                // read at all.
                var readable = TooltipHover.CanvasReadable(s_frontCorners[0].x, s_frontCorners[0].y,
                    s_frontCorners[2].x, s_frontCorners[2].y);
                // TooltipHover.Next turns hover, visibility, timer, pointer-inside and readability
                // into one of three steps.
                switch (TooltipHover.Next(hovered != null, box.activeSelf, timer, beneath,
                    readable))
                {
                    case TooltipStep.Hide:
                        // Uses the game's own hide, which the probe hook logs while a probe runs.
                        UITooltip.HideTooltip();
                        return false;
                    case TooltipStep.Show:
                        // Placed and clamped before activation, so the box's first shown frame is
                        // already at the pointer.
                        PlaceAtPointer(box, pointer);
                        ClampToScreen(box, false);
                        box.SetActive(true);
                        break;
                    default:
                        // Any other step keeps a shown box following the pointer and on screen.
                        PlaceAtPointer(box, pointer);
                        ClampToScreen(box, false);
                        break;
                }
                return false;
            }

            /// <summary>
            /// Buffer for the front canvas's corners, reused every frame to avoid allocation.
            /// </summary>
            private static readonly Vector3[] s_frontCorners = new Vector3[4];
        }

        /// <summary>
        /// Corner buffer shared by ClampToScreen for both the front canvas and the box's frame.
        /// </summary>
        private static readonly Vector3[] s_frameCorners = new Vector3[4];

        /// <summary>
        /// Puts the box at the pointer: anchored at the parent's corner, the screen position divided by
        /// the parent's scale.
        /// </summary>
        private static void PlaceAtPointer(GameObject box, Vector2 pointer)
        {
            // With a parent, the box is anchored at the parent's bottom-left corner and the
            // pointer is divided by the parent's x scale. Example: pointer (960, 540) at scale 1.5
            // gives (640, 360). That lands on the pointer when the parent's corner sits at the
            // screen's origin.
            var rect = box.transform as RectTransform;
            if (rect == null || rect.parent == null)
            {
                box.transform.position = pointer;
                return;
            }
            rect.anchorMin = rect.anchorMax = Vector2.zero;
            var scale = rect.parent.lossyScale.x;
            rect.anchoredPosition = scale > 0f ? pointer / scale : pointer;
        }

        /// <summary>
        /// Moves the box so its frame lies on the screen. For a held box this
        /// is skipped while the front canvas isn't readable.
        /// </summary>
        private static void ClampToScreen(GameObject box, bool held)
        {
            // The clamp measures the box's first child, its frame, and does nothing if the box has
            // none.
            if (box == null || box.transform.childCount == 0) return;
            if (!(box.transform.GetChild(0) is RectTransform inner)) return;
            if (held && GUIManager.CustomGUIFront != null
                     && GUIManager.CustomGUIFront.transform is RectTransform frontRect)
            {
                frontRect.GetWorldCorners(s_frameCorners);
                if (!TooltipHover.CanvasReadable(s_frameCorners[0].x, s_frameCorners[0].y,
                        s_frameCorners[2].x, s_frameCorners[2].y)) return;
            }
            inner.GetWorldCorners(s_frameCorners);
            float dx, dy;
            // TooltipHover.OntoScreen computes the shift that brings the frame's corners inside
            // the screen. The whole box moves by it, so the frame moves with it.
            TooltipHover.OntoScreen(s_frameCorners[0].x, s_frameCorners[0].y,
                s_frameCorners[2].x, s_frameCorners[2].y, Screen.width, Screen.height, out dx, out dy);
            if (dx != 0f || dy != 0f) box.transform.position += new Vector3(dx, dy, 0f);
        }

        /// <summary>
        /// The text of a control's enabled tooltip, or empty.
        /// </summary>
        public static string TooltipText(Component control)
        {
            // Empty for a null control, a control without a tooltip, or a disabled one.
            var given = control != null ? control.GetComponent<UITooltip>() : null;
            return given != null && given.enabled ? given.m_text : "";
        }

        #region Verification holds

        /// <summary>
        /// Holds the control's tooltip open, logs its words and, a second
        /// later, where it stands.
        /// </summary>
        public static bool ShowTooltipForTest(Component control)
        {
            // When HoldTooltip succeeds the box exists, so TooltipBox is non-null below.
            if (!HoldTooltip(control)) return false;
            var tip = control.GetComponent<UITooltip>();
            var host = TooltipBox().GetComponentInParent<Canvas>();
            Log.Event("vc_ui: tooltip shown: " + tip.m_topic + ": " + tip.m_text
                + " (on " + (host != null ? host.rootCanvas.name : "no canvas") + ")");
            // The follow-up log runs on the plugin's coroutine host, a second later.
            Plugin.Instance.StartCoroutine(SayWhereHeldForTest(control));
            return true;
        }

        /// <summary>
        /// Logs, a second in, the extents of the held box's parts and whether
        /// its frame lies wholly on the screen.
        /// </summary>
        private static System.Collections.IEnumerator SayWhereHeldForTest(Component control)
        {
            // Waits in real time, then gives up quietly if the control or the box is gone by then.
            yield return new WaitForSecondsRealtime(1f);
            if (control == null || TooltipBox() == null) yield break;
            var box = TooltipBox();
            var corners = new Vector3[4];
            var extents = new List<string>();
            foreach (var rect in box.GetComponentsInChildren<RectTransform>())
            {
                // Only the box's direct children and its frame's children are listed.
                if (rect.parent != box.transform
                    && rect.parent != (box.transform.childCount > 0
                        ? box.transform.GetChild(0) : null)) continue;
                rect.GetWorldCorners(corners);
                extents.Add(string.Format("{0} {1}-{2}", rect.name, (Vector2)corners[0], (Vector2)corners[2]));
            }
            bool readable = false;
            if (box.transform.childCount > 0 && box.transform.GetChild(0) is RectTransform w)
            {
                w.GetWorldCorners(corners);
                // The frame counts as on screen when its corners lie within the screen, with half
                // a pixel's slack.
                readable = corners[0].x >= -0.5f && corners[0].y >= -0.5f
                    && corners[2].x <= Screen.width + 0.5f && corners[2].y <= Screen.height + 0.5f;
            }
            Log.Event(string.Format("vc_ui: tooltip where: {0}; screen {1}x{2}; held {3}",
                string.Join("; ", extents.ToArray()), Screen.width, Screen.height,
                s_held != null));
            Log.Event("vc_ui: tooltip " + (readable ? "on" : "OFF") + " the screen");
        }

        /// <summary>
        /// Opens a tooltip as if hovered and keeps it, for verification. The game's hover start
        /// builds the box with this control's words, and the hook above moves it to the front
        /// canvas.
        /// </summary>
        public static bool HoldTooltip(Component control)
        {
            var given = control != null ? control.GetComponent<UITooltip>() : null;
            if (given == null || !given.enabled) return false;
            // An older hold is cleared first so the late-update hook doesn't treat a previous
            // tooltip as held while this one opens.
            s_held = null;
            given.OnHoverStart(control.gameObject);
            var box = TooltipBox();
            if (box == null) return false;
            var corners = new Vector3[4];
            ((RectTransform)control.transform).GetWorldCorners(corners);
            // Corners 1 and 2 are the control's top-left and top-right, so the box starts at the
            // middle of its top edge.
            box.transform.position = (corners[1] + corners[2]) / 2f;
            box.SetActive(true);
            // Lay the box out now so the clamp measures its real size.
            if (box.transform.childCount > 0)
                LayoutRebuilder.ForceRebuildLayoutImmediate(box.transform.GetChild(0) as RectTransform);
            ClampToScreen(box, true);
            // Set last: from here on BeforeTooltipLateUpdateHook only clamps this tooltip and
            // never hides it.
            s_held = given;
            return true;
        }

        /// <summary>
        /// Ends a hold and hides the game's box. Without a hold it does nothing and leaves any
        /// other tooltip alone.
        /// </summary>
        public static void DropHeldTooltip()
        {
            if (s_held == null) return;
            s_held = null;
            UITooltip.HideTooltip();
        }

        /// <summary>
        /// While a hover probe runs, logs each tooltip hide with its callers,
        /// the pointer and input state, and where the box stood.
        /// </summary>
        [HarmonyPatch]
        private static class HideTooltipForTestHook
        {
            [HarmonyPatch(typeof(UITooltip), "HideTooltip")]
            [HarmonyPrefix]
            private static void BeforeHide()
            {
                // The prefix returns nothing, so the game's hide always runs after it; outside a
                // probe it returns at once.
                if (!s_hoverProbe || TooltipBox() == null) return;
                var raw = Environment.StackTrace.Split('\n');
                var frames = new List<string>();
                // Keeps up to eight stack frames, dropping blank lines and the frames of
                // Environment and of this hook, each cut to 120 characters.
                for (int i = 0; i < raw.Length && frames.Count < 8; i++)
                {
                    var frame = raw[i].Trim();
                    if (frame.Length == 0
                        || frame.Contains("System.Environment")
                        || frame.Contains("HideTooltipForTestHook")) continue;
                    frames.Add(frame.Length > 120 ? frame.Substring(0, 120) : frame);
                }
                Log.Event(string.Format("vc_ui: tiphover hide at {0:0.000} (frame {1}): {2}",
                    Time.realtimeSinceStartup, Time.frameCount, string.Join(" <- ", frames.ToArray())));
                // Where the pointer and the hover stand in this frame.
                var over = s_hovered();
                var pos = (Vector2)ZInput.pointerPosition;
                Log.Event("vc_ui: tiphover hide state: box "
                          + (TooltipBox().activeSelf ? "shown" : "hidden")
                          + ", hovered " + (over != null ? PathOf(over.transform) : "none")
                          + ", "
                          + string.Format("pointer {0} {1} it, ", pos,
                                (over != null && RectTransformUtility.RectangleContainsScreenPoint(
                                     over.transform as RectTransform, pos))
                                    ? "inside" : "outside")
                          + string.Format("the game's mouse {0}, top hit there {1}; mouse {2}, ",
                                Mouse.current?.position.ReadValue(), TopHit(pos), ZInput.IsMouseActive())
                          + string.Format("touch {0}, gamepad only {1}, selected {2}",
                                ZInput.IsTouchActive(), ZInput.IsExclusiveGamepadActive(),
                                EventSystem.current?.currentSelectedGameObject != null
                                    ? EventSystem.current.currentSelectedGameObject.name : "none"));
                Log.Event("vc_ui: tiphover hide where: " + WhereForTest(over));
            }
        }

        #endregion
    }
}
