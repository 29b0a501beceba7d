/*
 * Shows a list of banner lines as centred labels on a translucent dark box near the top of the
 * screen. Show swaps in new lines and marks them unmeasured. OnGUI draws only on Repaint: it
 * scales the font to screen height, rebuilds the styles when that size changes, measures each line
 * once, then stacks the labels. The static hide fields let picture mode suppress every banner at
 * once.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using VikingColonies.Core;

namespace VikingColonies.DevTools
{
    /// <summary>
    /// The colony run banner: a few centred coloured lines near the top of the
    /// screen, drawn from OnGUI.
    /// </summary>
    internal sealed class RunBanner : MonoBehaviour
    {
        private List<BannerLine> _lines = new List<BannerLine>();
        private GUIContent[] _contents = new GUIContent[0];
        private bool _measured;
        private Vector2[] _sizes = new Vector2[0];
        private GUIStyle _heading;
        private GUIStyle _line;
        private GUIStyle _warn;
        private Texture2D _back;
        private int _fontFor;

        // Picture mode hides it for a few frames.
        private static int s_hideFrame = -1;
        private static float s_hideUntil = -1f;

        internal static void HideForPicture()
        {
            // The banner stays hidden until both the five-frame window and the one-second unscaled
            // window have passed.
            s_hideFrame = Time.frameCount + 5;
            s_hideUntil = Time.unscaledTime + 1f;
        }

        internal static void ShowForPicture()
        {
            // Setting both fields to -1 ends the hide at once, since frame count and unscaled time
            // are never negative.
            s_hideFrame = -1;
            s_hideUntil = -1f;
        }

        private void Awake()
        {
            // Nothing here uses GUILayout, so Unity can skip the layout pass.
            this.useGUILayout = false;
        }

        /// <summary>Replace what is shown.</summary>
        internal void Show(List<BannerLine> lines)
        {
            lines = lines ?? new List<BannerLine>();
            // Lines are compared by text plus warn flag. An identical list returns early, so the
            // cached sizes stay valid.
            if (lines.Count == _lines.Count
                && lines.Select(l => l.Text + l.Warn).SequenceEqual(_lines.Select(l => l.Text + l.Warn)))
            {
                return; // nothing changed — keep the measured layout
            }
            _lines = lines;
            _contents = lines.Select(l => new GUIContent(l.Text)).ToArray();
            _measured = false;
        }

        private void OnGUI()
        {
            if (Event.current.type != EventType.Repaint || _lines.Count == 0) return;
            if (Time.frameCount <= s_hideFrame || Time.unscaledTime < s_hideUntil) return;

            // The font is 16 at a height of 1080 and never below 12. At 720 the formula gives 11,
            // which is raised to 12.
            var font = Mathf.Max(12, Mathf.RoundToInt(16f * Screen.height / 1080f));
            if (_heading == null || _fontFor != font) { MakeStyles(font); _measured = false; }
            if (!_measured)
            {
                _sizes = new Vector2[_lines.Count];
                for (var i = 0; i < _lines.Count; i++)
                    _sizes[i] = StyleOf(i).CalcSize(_contents[i]);
                _measured = true;
            }

            var pad = font * 0.6f;
            var inner = 0f;
            var height = 0f;
            for (var i = 0; i < _sizes.Length; i++)
            {
                inner = Mathf.Max(inner, _sizes[i].x);
                height += _sizes[i].y;
            }
            // The box is kept at least two pads from each screen edge. Wider lines are clipped by
            // the Clip style.
            inner = Mathf.Min(inner, Screen.width - 4f * pad);

            // The box is centred horizontally and its top sits at 12% of the screen height.
            var box = new Rect((Screen.width - inner) / 2f - pad, Screen.height * 0.12f, inner + 2f * pad, height + 2f * pad);
            GUI.DrawTexture(box, _back);
            var y = box.y + pad;
            for (var i = 0; i < _lines.Count; i++)
            {
                GUI.Label(new Rect(box.x + pad, y, inner, _sizes[i].y), _contents[i], StyleOf(i));
                y += _sizes[i].y;
            }
        }

        private GUIStyle StyleOf(int i)
        {
            return i == 0 ? _heading : (_lines[i].Warn ? _warn : _line);
        }

        private void MakeStyles(int font)
        {
            _fontFor = font;
            // The background texture survives style rebuilds and is freed in OnDestroy.
            if (_back == null)
            {
                _back = new Texture2D(1, 1);
                _back.SetPixel(0, 0, new Color(0f, 0f, 0f, 0.70f));
                _back.Apply();
            }
            _line = new GUIStyle(GUI.skin.label)
            {
                fontSize = font, richText = false, wordWrap = false, clipping = TextClipping.Clip,
            };
            _line.normal.textColor = Color.white;
            _heading = new GUIStyle(_line) { fontStyle = FontStyle.Bold };
            _heading.normal.textColor = new Color(1f, 0.85f, 0.30f);
            _warn = new GUIStyle(_line);
            _warn.normal.textColor = new Color(1f, 0.60f, 0.25f);
        }

        private void OnDestroy()
        {
            if (_back != null) Object.Destroy(_back);
        }
    }
}
