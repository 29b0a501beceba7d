/*
 * Show hands the words to Valheim's Chat, finds the NPC text entry it just made, styles it,
 * measures its whole size and records it in s_shown under the bubble's GUI object. After Chat's
 * own UpdateNpcTexts, the Place postfix runs over Chat's list in draw order. It drops entries
 * whose object is gone, scales and fades each bubble, and checks the wall and the partner on a
 * timer. Visible ones become asks that PairUp links and BubbleLayout places, and the loop then
 * applies whole or sign, position and stem. Every bubble considered leaves a Told record; StateOf,
 * DescribeNow and TakeMost read those records and the counters. A bubble Show never registered is
 * skipped and keeps Valheim's sizing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using VikingColonies.Buildings;
using VikingColonies.Citizens;
using VikingColonies.Core;
using VikingColonies.Jobs;

namespace VikingColonies.Gui
{
    /// <summary>
    /// Over the head, what a villager says.
    ///
    /// The bubble is Valheim's own, shown through Chat's NPC texts. Each pass this sizes it by the
    /// distance to the local player, fades it by kind and distance, hides it when a wall stands
    /// between the camera and the villager or when the words are hidden, and lets the layout decide
    /// which ones draw whole; the rest draw as a small sign.
    /// </summary>
    [HarmonyPatch]
    internal static class SpeechBubbles
    {
        /// <summary>
        /// Roughly where a word has stopped being worth reading.
        /// </summary>
        private const float CullMetres = 20f;

        /// <summary>Measured on the canvas, then scaled with it, so it is the same down the camera.</summary>
        private const float FontSize = 20f;
        /// <summary>
        /// Fit wraps the words at WidestLine and clamps the width between these two, so a 20-unit
        /// word still gets a 60-unit body (109 with padding) and a 400-unit line stops at 360
        /// (409).
        /// </summary>
        private const float WidestLine = 360f;
        private const float NarrowestLine = 60f;

        /// <summary>Seeing the wall is a ray cast. Not every frame.</summary>
        private const float CheckSeconds = 0.25f;

        private const float ComeBackSeconds = 0.5f;

        /// <summary>
        /// The offset above the villager's root that Chat places the bubble at.
        /// </summary>
        private static readonly Vector3 OverHead = new Vector3(0f, 2.2f, 0f);
        /// <summary>
        /// The sign's size in canvas units; Place multiplies it by the canvas scale and floors it
        /// at 56 by 44 pixels.
        /// </summary>
        private static readonly Vector2 SignUnits = new Vector2(54f, 46f);

        /// <summary>
        /// Chat's private list of NPC texts: Show reads it to find the entry it just made, and
        /// Place walks it in draw order.
        /// </summary>
        private static readonly AccessTools.FieldRef<Chat, List<Chat.NpcText>> s_texts =
            AccessTools.FieldRefAccess<Chat, List<Chat.NpcText>>("m_npcTexts");
        /// <summary>
        /// EnemyHud's private dictionary, read in NameTop as an IDictionary keyed by Character.
        /// </summary>
        private static readonly System.Reflection.FieldInfo s_huds =
            AccessTools.Field(typeof(EnemyHud), "m_huds");

        /// <summary>
        /// Scratch for GetWorldCorners, shared by KeepOut, NameTop and Drawn; index 0 is the
        /// bottom-left corner and 2 the top-right.
        /// </summary>
        private static readonly Vector3[] s_corners = new Vector3[4];

        /// <summary>
        /// State for one registered bubble, kept across passes for as long as its GUI object lives.
        /// </summary>
        private sealed class Shown
        {
            public Citizen Who;
            public BubbleKind Kind;
            public Vector2 WholeSize;
            public Image[] Images;
            /// <summary>
            /// True while the bubble shows the ellipsis sign; going back to whole needs UpdateText
            /// and Fit again.
            /// </summary>
            public bool Sign;
            /// <summary>
            /// Time of the next wall and partner check; it starts at 0, so the first pass always
            /// checks.
            /// </summary>
            public float CheckAt;
            public bool Behind;
            /// <summary>
            /// Becomes true the first time the bubble draws with any strength, and is handed to
            /// WallStrength from then on.
            /// </summary>
            public bool Seen;
            public Citizen Partner;

            // since when it fits whole, and since when the wall; -1 while it isn't
            public float FitsSince = -1f;
            public float BehindSince = -1f;
        }

        /// <summary>
        /// Keyed by the bubble's GUI object, so a second Show on the same bubble replaces its
        /// state. A destroyed key compares equal to null through Unity's overloaded equality, which
        /// is how Place finds the dead ones.
        /// </summary>
        private static readonly Dictionary<GameObject, Shown> s_shown =
            new Dictionary<GameObject, Shown>();

        /// <summary>
        /// The dead keys are gathered first and removed afterwards, because removing from a
        /// Dictionary while enumerating it throws.
        /// </summary>
        private static readonly List<GameObject> s_gone = new List<GameObject>();

        /// <summary>
        /// s_ours, s_asks and s_shownNow share one index: entry i of each is the same bubble, and
        /// the layout's result is read back by that same index.
        /// </summary>
        private static readonly List<Chat.NpcText> s_ours = new List<Chat.NpcText>();
        private static readonly List<BubbleAsk> s_asks = new List<BubbleAsk>();

        /// <summary>Parallel to s_ours and s_asks, which the partner links index into.</summary>
        private static readonly List<Shown> s_shownNow = new List<Shown>();

        /// <summary>
        /// Screen boxes of this pass's whole bubbles, counted pairwise in Overlapping.
        /// </summary>
        private static readonly List<ScreenBox> s_drawn = new List<ScreenBox>();

        /// <summary>All of them, drawn, stood out of the way, or behind something; so a run can say who was saying what, and one that did not draw at all cannot hide inside the count of one that did.</summary>
        private static readonly List<Told> s_told = new List<Told>();

        /// <summary>
        /// One record per bubble considered in the latest pass; Metres orders them nearest first.
        /// </summary>
        private struct Told
        {
            public Citizen Who;
            public BubbleKind Kind;
            public float Metres;
            public bool Whole;

            /// <summary>What stopped it being read, null when it drew.</summary>
            public string Not;
        }

        /// <summary>
        /// These stay zero when Place returns early, because they are reset at the top of every
        /// pass.
        /// </summary>
        public static int WholeNow { get; private set; }
        public static int SignsNow { get; private set; }

        /// <summary>
        /// Pairs of whole ones touching.
        /// </summary>
        public static int OverlappingNow { get; private set; }

        /// <summary>
        /// The most whole ones in one pass, and the most overlapping pairs. Handed out with what it
        /// saw, and cleared, so the next window starts again; the description that goes beside it
        /// was taken at the pass with the most whole ones.
        /// </summary>
        private static int s_mostWhole;
        private static int s_mostOverlapping;
        private static string s_mostDescribe = "";
        public static void TakeMost(out int whole, out int overlapping, out string describe)
        {
            whole = s_mostWhole;
            overlapping = s_mostOverlapping;
            describe = s_mostDescribe;
            // Reading the peaks clears them, so each call reports only the passes since the
            // previous call.
            s_mostWhole = s_mostOverlapping = 0;
            s_mostDescribe = "";
        }

        /// <summary>What one of them is being said as: whole, a sign, or why it is not drawn; "none" when it is not up.</summary>
        public static string StateOf(Citizen who)
        {
            // The first record for this villager wins if he appears twice.
            foreach (var t in s_told)
            {
                if (t.Who == who)
                {
                    // A reason for not drawing takes precedence over whole or sign.
                    return t.Not ?? (t.Whole ? "whole" : "sign");
                }
            }

            return "none";
        }

        /// <summary>A talk that was drawn whole last pass.</summary>
        public static bool TalkShownWhole(Citizen who) =>
            System.Linq.Enumerable.Any(s_told, t =>
                t.Who == who && who != null && t.Not == null && t.Whole && t.Kind == BubbleKind.Talk);

        /// <summary>The one the latest placement pass left standing whole as a talk, nearest first.</summary>
        public static Citizen NearestTalkShownWhole()
        {
            // OrderBy is stable, so ties keep pass order; the result is null when no talk stood
            // whole.
            return System.Linq.Enumerable
                .Where(s_told, t => t.Who != null && t.Not == null && t.Whole && t.Kind == BubbleKind.Talk)
                .OrderBy(t => t.Metres)
                .Select(t => t.Who)
                .FirstOrDefault();
        }

        /// <summary>Every one of them in a run's log, nearest first: who said it, whether it was whole, and if it was not, why it was not.</summary>
        public static string DescribeNow =>
            string.Join("; ", System.Linq.Enumerable
                .Where(s_told, t => t.Who != null)
                .OrderBy(t => t.Metres)
                .Select(t => string.Format("{0} {1} {2} m ", t.Who.CitizenName,
                    t.Kind.ToString().ToLowerInvariant(), Mathf.RoundToInt(t.Metres)) +
                    (t.Not ?? (t.Whole ? "whole" : "sign"))));

        /// <summary>
        /// Says the words over the head. Valheim's: the same bubble any creature shows.
        /// </summary>
        public static void Show(Chat chat, Citizen who, string words, BubbleKind kind, float seconds)
        {
            // passed plain; StyleBubble owns the look
            chat.SetNpcText(who.gameObject, OverHead, FontSize, seconds, "", words, false);

            // SetNpcText may add or reuse an entry, so the last entry for this villager's object
            // is taken as the one just set.
            var list = s_texts(chat);
            var entry = list != null
                ? System.Linq.Enumerable.LastOrDefault(list, t => t.m_go == who.gameObject)
                : null;
            // Without an entry or its GUI nothing is registered, and Place skips the bubble, which
            // keeps Valheim's own look.
            if (entry == null || entry.m_gui == null || entry.m_textField == null)
            {
                return;
            }

            UiKit.StyleBubble(entry.m_gui);
            // The name and the job as the topic, in a smaller size than the words.
            string title = JobDefinitions.TitleOf(who.Record.Job);
            // With an empty title the topic is the name alone; otherwise it is the name and title
            // joined by a middle dot, both at 75% size.
            entry.m_topic = "<size=75%>" + (string.IsNullOrEmpty(title) ? who.CitizenName : who.CitizenName + " · " + title) + "</size>";
            // UpdateText runs before Fit because Fit measures the field's text as it stands.
            entry.UpdateText();
            // Kept in canvas units; Place multiplies it by canvas scale and distance units each
            // pass.
            Vector2 whole = Fit(entry);

            // A fresh Shown resets Sign, CheckAt, Seen and the hold timers for this bubble.
            s_shown[entry.m_gui] = new Shown
            {
                Who = who,
                Kind = kind,
                WholeSize = whole,
                Images = entry.m_gui.GetComponentsInChildren<Image>(true),
            };
        }

        /// <summary>
        /// Shrinks the bubble to its words, and returns the size it ended up with.
        /// </summary>
        private static Vector2 Fit(Chat.NpcText text)
        {
            var rect = (RectTransform)text.m_gui.transform;
            var field = text.m_textField;

            // Auto-sizing is switched off so the measurement is taken at FontSize.
            field.enableAutoSizing = false;
            field.fontSize = FontSize;

            // The preferred size of the text wrapped at WidestLine.
            Vector2 words = field.GetPreferredValues(field.text, WidestLine, 0f);
            // The 49 and 34 pad the body around the words; words measuring 30 by 24 give a 109 by
            // 58 bubble.
            rect.sizeDelta = new Vector2(
                Mathf.Clamp(words.x, NarrowestLine, WidestLine) + 49f,
                words.y + 34f);
            return rect.sizeDelta;
        }

        /// <summary>
        /// Valheim has just drawn them with its own sizes; this pass takes size and strength back.
        ///
        /// Each bubble is scaled by the distance to the local player, faded by its kind and distance,
        /// and hidden when it is off the screen, behind a wall, or the words are hidden. The ones left
        /// are placed by BubbleLayout: whole where there is room, a small sign where there is not.
        /// </summary>
        [HarmonyPatch(typeof(Chat), "UpdateNpcTexts")]
        [HarmonyPostfix]
        private static void Place(Chat __instance)
        {
            // cleared first, so every path out of here leaves this pass's state, not the last one's
            s_told.Clear();
            // Reset before any early return, so a pass that draws nothing reports zeros.
            WholeNow = SignsNow = OverlappingNow = 0;
            if (s_shown.Count == 0) { return; }

            s_gone.Clear();
            foreach (var pair in s_shown)
            {
                // True for destroyed GUI objects through Unity's null check.
                if (pair.Key == null) { s_gone.Add(pair.Key); }
            }

            foreach (var gone in s_gone) { s_shown.Remove(gone); }

            var camera = Utils.GetMainCamera();
            var local = Player.m_localPlayer;
            var texts = s_texts(__instance);
            // This also returns when every registered bubble was just removed.
            if (camera == null || local == null || texts == null || s_shown.Count == 0) { return; }

            // the canvas it will be drawn with
            var scaler = __instance.GetComponentInParent<CanvasScaler>();
            // Canvas units times scaleFactor give screen pixels; 1 when no scaler is found.
            float scale = scaler != null ? scaler.scaleFactor : 1f;

            // While words are hidden every bubble's strength goes to 0 and is recorded as
            // "hidden".
            bool hiddenNow = HutSignsView.HiddenNowForWords();
            float now = Time.time;

            // What can be drawn, in draw order.
            s_ours.Clear(); s_asks.Clear(); s_shownNow.Clear();
            foreach (var text in texts)
            {
                // Inactive or unregistered texts leave no Told record at all.
                if (text.m_go == null || text.m_gui == null || !text.m_gui.activeSelf) { continue; }
                if (!s_shown.TryGetValue(text.m_gui, out var info) || info.Who == null) { continue; }

                float metres = Vector3.Distance(info.Who.transform.position, local.transform.position);
                // The same units become the local scale, which the second loop later reads back
                // from localScale.x.
                float units = BubbleRules.Size(metres);

                text.m_gui.transform.localScale = new Vector3(units, units, 1f);

                // The wall and the partner are checked every CheckSeconds, not every pass.
                if (now >= info.CheckAt)
                {
                    // The ray cast and partner lookup run at most once per CheckSeconds for each
                    // bubble.
                    info.CheckAt = now + CheckSeconds;

                    // BehindSince keeps the first check that saw the wall and is cleared when
                    // sight returns, so the time behind is known only to within CheckSeconds.
                    bool lostSight = BehindWall(camera, info.Who);
                    info.Behind = lostSight;
                    if (!lostSight)
                    {
                        info.BehindSince = -1f;
                    }
                    else if (info.BehindSince < 0f)
                    {
                        info.BehindSince = now;
                    }

                    // who the words are with
                    info.Partner = SettlerWords.BubblePartner(info.Who);
                }

                // A negative z means the point is behind the camera.
                var place = Utils.WorldToScreenPointScaled(camera, text.m_go.transform.position + text.m_offset);
                bool onScreen =
                    place.z >= 0f &&
                    place.x >= 0f && place.x <= Screen.width &&
                    place.y >= 0f && place.y <= Screen.height;

                // behind the wall the words fade by how long the wall has been there
                float blocked = info.Behind
                    ? BubbleRules.WallStrength(now - info.BehindSince, info.Seen)
                    : 1f;
                // Zero when words are hidden, when the wall factor has fallen to 0, or when off
                // the screen; otherwise the kind and distance strength times the wall factor. A
                // zero from Strength alone is reported as "too far".
                float strength = hiddenNow || blocked <= 0f || !onScreen
                    ? 0f
                    : BubbleRules.Strength(info.Kind, metres) * blocked;

                // The frame images and the text get the same alpha, so they fade together.
                UiKit.SetBubbleStrength(info.Images, strength);
                text.m_textField.alpha = strength;

                // Bubbles with no strength are kept out of the layout and take no room.
                if (strength <= 0f)
                {
                    // The reason is picked in priority order: hidden, then the wall, then off the
                    // screen, then too far.
                    s_told.Add(new Told
                    {
                        Who = info.Who,
                        Kind = info.Kind,
                        Metres = metres,
                        Not = hiddenNow ? "hidden" : blocked <= 0f ? "behind a wall" : !onScreen ? "off the screen" : "too far",
                    });
                    continue;
                }

                // Seen never goes back to false.
                info.Seen = true;

                // The box is asked for above the head: the stem ends above the name plate when one
                // is shown.
                float scaleUnits = scale * units;
                Vector3 anchor = text.m_gui.transform.position;
                // The stem ends above the name plate's top when one is shown, else 10 scaled units
                // below the anchor.
                float tailEnd = BubbleRules.TailEnd(NameTop(info.Who), anchor.y - 10f * scaleUnits);
                // The partner index starts at -1; PairUp fills it in once all asks exist.
                s_asks.Add(new BubbleAsk(
                    anchor.x, tailEnd + 10f * scaleUnits - 12f,
                    info.WholeSize.x * scaleUnits, info.WholeSize.y * scaleUnits,
                    info.Kind, metres,
                    -1));
                s_ours.Add(text);
                s_shownNow.Add(info);
            }

            if (s_ours.Count == 0) { return; }

            // Pairing runs only after the whole list is built, since partner links are indexes
            // into it.
            PairUp(s_asks, s_shownNow);

            var stubUnits = SignUnits;
            // Sign size in pixels, with a floor of 56 by 44.
            float stubWidth = Mathf.Max(56f, stubUnits.x * scale);
            float stubHeight = Mathf.Max(44f, stubUnits.y * scale);

            // placed[i] answers asks[i].
            var placed = BubbleLayout.Place(s_asks, Screen.width, Screen.height, KeepOut(),
                stubWidth, stubHeight);

            int whole = 0, signs = 0;
            s_drawn.Clear();
            for (int i = 0; i < s_ours.Count; i++)
            {
                var text = s_ours[i];
                var info = s_shownNow[i];
                var where = placed[i];

                var rect = (RectTransform)text.m_gui.transform;
                // Recomputed from the local scale set in the first loop of this pass.
                float scaleUnits = scale * rect.localScale.x;

                // Switching between the two sizes retypes the text, so going back to whole is
                // held for half a second while the layout keeps saying yes.
                bool wantWhole = where.Whole;
                // Only the move from sign to whole is held; a layout answer of false shows the
                // sign at once. Example: if the layout first says whole at 10.0 while the bubble
                // is a sign, FitsSince becomes 10.0 and the bubble stays a sign until 10.5.
                if (wantWhole && info.Sign)
                {
                    if (info.FitsSince < 0f) { info.FitsSince = now; }
                    wantWhole = now - info.FitsSince >= 0.5f;
                }
                else if (!wantWhole)
                {
                    // Any no from the layout restarts the hold.
                    info.FitsSince = -1f;
                }

                // Going back to whole restores the words with UpdateText and the size with Fit.
                if (wantWhole && info.Sign)
                {
                    info.Sign = false;
                    text.UpdateText();
                    Fit(text);
                }
                else if (!wantWhole && !info.Sign)
                {
                    info.Sign = true;
                    // The sign shows an ellipsis; its size is set below on every pass.
                    text.m_textField.text = "…";
                }

                // A bubble held as a sign while the layout already says whole is set at its own
                // anchor above the head, not in the body the layout gave it.
                Vector2 center = wantWhole || !where.Whole
                    ? new Vector2(where.Body.X, where.Body.Bottom)
                    : new Vector2(s_asks[i].AnchorX, s_asks[i].AnchorY + 12f);

                if (!wantWhole)
                {
                    // Dividing pixels by scaleUnits keeps the sign at a fixed on-screen size at
                    // every distance; 56 pixels at 0.8 gives 70 local units.
                    rect.sizeDelta = new Vector2(stubWidth, stubHeight) / scaleUnits;
                }

                rect.position = new Vector3(center.x, center.y, rect.position.z);

                // The stem is moved only when a child named vc_tail exists.
                var tail = rect.Find("vc_tail");
                if (tail != null)
                {
                    // the stem goes where the layout put it, centred while held at the anchor
                    tail.GetComponent<RectTransform>().anchoredPosition =
                        new Vector2((wantWhole || !where.Whole ? where.TailX - where.Body.X : 0f) / scaleUnits,
                            tail.GetComponent<RectTransform>().anchoredPosition.y);
                }

                if (wantWhole)
                {
                    whole++;
                    // Measured after this pass's size and position have been applied.
                    s_drawn.Add(Drawn(rect));
                }
                else
                {
                    signs++;
                }

                s_told.Add(new Told
                {
                    Who = info.Who,
                    Kind = info.Kind,
                    Metres = s_asks[i].Metres,
                    Whole = wantWhole,
                });
            }

            WholeNow = whole;
            SignsNow = signs;
            // Touching pairs are counted among whole bubbles only; signs are not measured.
            OverlappingNow = Overlapping(s_drawn);
            // The description is taken only when a new peak of whole bubbles is reached.
            if (whole > s_mostWhole) { s_mostWhole = whole; s_mostDescribe = DescribeNow; }
            s_mostOverlapping = Mathf.Max(s_mostOverlapping, OverlappingNow);
        }

        /// <summary>
        /// Links each ask to the ask of the one its speaker is talking with, when that one is drawn
        /// this pass too.
        /// </summary>
        private static void PairUp(List<BubbleAsk> asks, List<Shown> shown)
        {
            // A BubbleAsk is replaced wholesale; only the partner index changes.
            for (int i = 0; i < asks.Count; i++)
            {
                var partner = shown[i].Partner;
                if (partner == null) { continue; }

                int other = shown.FindIndex(s => s.Who == partner);
                // No link when the partner is not drawn this pass, or when the speaker is his own
                // partner.
                if (other < 0 || other == i) { continue; }

                var e = asks[i];
                asks[i] = new BubbleAsk(e.AnchorX, e.AnchorY, e.Width, e.Height, e.Kind,
                    e.Metres, other);
            }
        }

        private static readonly List<ScreenBox> s_keepOut = new List<ScreenBox>();

        /// <summary>
        /// The small minimap, when it is shown, so a word goes beside it instead of behind it.
        /// </summary>
        private static List<ScreenBox> KeepOut()
        {
            // The same list comes back on every call and is cleared at the next one.
            var keep = s_keepOut;
            keep.Clear();

            var map = Minimap.instance != null ? Minimap.instance.m_smallRoot : null;
            if (map != null && map.activeInHierarchy && map.transform is RectTransform r)
            {
                r.GetWorldCorners(s_corners);
                float left = s_corners[0].x, bottom = s_corners[0].y;
                float right = s_corners[2].x, top = s_corners[2].y;
                // The box is built as centre x, top, width and height, the same way as in Drawn.
                keep.Add(new ScreenBox((left + right) / 2f, top, right - left, top - bottom));
            }

            return keep;
        }

        /// <summary>Top of the name plate EnemyHud draws over this man, null when he is not wearing one.</summary>
        private static float? NameTop(Citizen who)
        {
            // Null when EnemyHud has no instance or the field was not found.
            var huds = EnemyHud.instance != null && s_huds != null
                ? s_huds.GetValue(EnemyHud.instance) as System.Collections.IDictionary
                : null;

            var character = who.GetComponent<Character>();
            if (huds == null || character == null || !huds.Contains(character))
            {
                return null;
            }

            var hud = huds[character];
            // The name field is looked up once, from the first hud's runtime type, and then
            // cached.
            if (s_hudName == null)
            {
                s_hudName = AccessTools.Field(hud.GetType(), "m_name");
            }

            // a private field nobody is asking AccessTools for per pass
            var label = s_hudName?.GetValue(hud) as TextMeshProUGUI;

            if (label == null || !label.gameObject.activeInHierarchy)
            {
                return null;
            }

            label.rectTransform.GetWorldCorners(s_corners);
            // The higher of the top-left and top-right corners.
            return Mathf.Max(s_corners[1].y, s_corners[2].y);
        }

        private static System.Reflection.FieldInfo s_hudName;
        private static int s_wallMask;

        /// <summary>
        /// Whether a man is out of sight: a line from the camera to his chest. Only the piece and
        /// terrain layers, so his own body and gear never answer for him.
        /// </summary>
        internal static bool BehindWall(Camera camera, Citizen who)
        {
            if (camera == null || who == null) { return false; }

            if (s_wallMask == 0)
            {
                s_wallMask = LayerMask.GetMask("piece", "terrain");
            }

            // A point 1.7 above his feet.
            var at = who.transform.position + Vector3.up * 1.7f;
            // True on any piece or terrain hit along the segment; triggers are ignored.
            return Physics.Linecast(camera.transform.position, at, s_wallMask,
                QueryTriggerInteraction.Ignore);
        }

        private static ScreenBox Drawn(RectTransform rect)
        {
            rect.GetWorldCorners(s_corners);
            float left = s_corners[0].x, bottom = s_corners[0].y;
            float right = s_corners[2].x, top = s_corners[2].y;
            return new ScreenBox((left + right) / 2f, top, right - left, top - bottom);
        }

        private static int Overlapping(List<ScreenBox> whole)
        {
            // Each unordered pair is counted once, so three bubbles that all touch give 3.
            int n = 0;
            for (int i = 0; i < whole.Count; i++)
            {
                for (int j = i + 1; j < whole.Count; j++)
                {
                    if (whole[i].Overlaps(whole[j])) { n++; }
                }
            }

            return n;
        }
    }
}
