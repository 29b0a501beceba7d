/*
 * Hides every screen part except name tags and speech bubbles while names mode is on. Each pass
 * gathers the keeper transforms and the screen roots, asks NamesOnly.ToHide for what should go,
 * and diffs that against s_hidden. Objects no longer to be hidden are reactivated, and newly
 * hidden ones are deactivated and recorded, so s_hidden holds only what this code turned off.
 * CamCommand calls TurnOn and TurnOff, and a Harmony postfix on Hud.LateUpdate repeats the pass
 * each frame while on, after the game has set its own visibility.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using VikingColonies.Construction;
using VikingColonies.Core;

namespace VikingColonies.DevTools
{
    /// <summary>
    /// "vc_cam names": hides the whole screen, but not these - the name tags over the people and the
    /// speech bubbles above them - for a shot of "who's talking, and what they're saying". The hiding is
    /// done again after each of the Hud's LateUpdates, so what the game shows again is hidden again.
    /// Turning it off shows again what it had hidden.
    /// </summary>
    internal static class CamNames
    {
        /// <summary>
        /// Objects this code deactivated and must reactivate. It never holds objects the game had
        /// already turned off.
        /// </summary>
        private static readonly HashSet<GameObject> s_hidden = new HashSet<GameObject>();
        /// <summary>
        /// Scratch lists that are refilled on every pass; keeping them as fields reuses their
        /// storage.
        /// </summary>
        private static readonly List<GameObject> s_back = new List<GameObject>();
        private static readonly List<Transform> s_keepers = new List<Transform>();
        private static readonly List<Transform> s_roots = new List<Transform>();
        private static bool s_on;

        /// <summary>The speech bubbles' list field, looked up once (null if the game has no such field).
        /// Pure wiring.</summary>
        private static AccessTools.FieldRef<Chat, List<Chat.NpcText>> s_texts;
        /// <summary>
        /// Set after the first lookup, whether it worked or not, so reflection is tried only once.
        /// </summary>
        private static bool s_textsLooked;

        internal static bool On => s_on;

        internal static void TurnOn()
        {
            s_on = true;
            Apply();
        }

        /// <summary>Back to the screen as it is: what this had hidden is shown again, but the small map
        /// stays hidden while the game has the map open.</summary>
        internal static void TurnOff()
        {
            if (!s_on)
            {
                return;
            }

            s_on = false;
            GameObject smallMap = Minimap.instance != null ? Minimap.instance.m_smallRoot : null;
            // Objects the game destroyed in the meantime are skipped.
            foreach (GameObject g in s_hidden)
            {
                if (g == null)
                {
                    continue;
                }

                if (g == smallMap && Minimap.IsOpen())
                {
                    continue; // the game has the map open: it keeps the small map hidden
                }

                g.SetActive(true);
            }

            // The set is cleared after restoring, so a later TurnOn starts from nothing.
            s_hidden.Clear();
        }

        internal static string Describe()
        {
            EnemyHud ehud = EnemyHud.instance;
            string tags = ehud != null
                ? $"name tags drawn within {ehud.m_maxShowDistance:0.#} m (a boss's {ehud.m_maxShowDistanceBoss:0.#} m)"
                : "no name tags (no EnemyHud)";
            return $"{s_hidden.Count} parts of the screen off; {tags}; the GUI's saved scale {PlatformPrefs.GetFloat("GuiScale", 1f):0.##}";
        }

        /// <summary>The children of a transform, as a list (for walking down from a root).</summary>
        private static IEnumerable<Transform> Children(Transform t)
        {
            for (int i = 0; i < t.childCount; i++)
            {
                yield return t.GetChild(i);
            }
        }

        /// <summary>A root of the screen: joins the set to hide, once it exists.</summary>
        private static void Root(GameObject g)
        {
            if (g != null)
            {
                s_roots.Add(g.transform);
            }
        }

        /// <summary>The speech bubbles' list, or null if the field or the chat isn't there.</summary>
        private static List<Chat.NpcText> Texts()
        {
            if (!s_textsLooked)
            {
                s_textsLooked = true;
                try
                {
                    // FieldRefAccess throws when the field is missing. The failure is cached as
                    // null, and speech bubbles are then simply not kept.
                    s_texts = AccessTools.FieldRefAccess<Chat, List<Chat.NpcText>>("m_npcTexts");
                }
                catch (System.Exception)
                {
                    s_texts = null;
                }
            }

            // A null return means no bubbles are kept, not an error.
            return s_texts != null && Chat.instance != null ? s_texts.Invoke(Chat.instance) : null;
        }

        private static void Apply()
        {
            if (!s_on)
            {
                return;
            }

            ApplyNow();
        }

        /// <summary>
        /// Hides everything on the screen but the speech bubbles and the name tags; if anything fails,
        /// this is turned off and the screen put back.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static void ApplyNow()
        {
            try
            {
                // Keepers and roots are rebuilt on every pass, since bubbles appear and disappear.
                s_keepers.Clear();
                s_roots.Clear();

                // keeping what was over the people: the name tags, and the bubbles with them
                if (EnemyHud.instance != null && EnemyHud.instance.m_hudRoot != null)
                {
                    s_keepers.Add(EnemyHud.instance.m_hudRoot.transform);
                }

                List<Chat.NpcText> texts = Texts();
                if (texts != null)
                {
                    foreach (Chat.NpcText t in texts)
                    {
                        if (t != null && t.m_gui != null)
                        {
                            s_keepers.Add(t.m_gui.transform);
                        }
                    }
                }

                // what the screen is: the Hud's groups, the crosshairs and the hover name, the small map
                // (unless the game has the map open), the chat window and the key hints
                if (Hud.instance != null)
                {
                    Root(Hud.instance.m_rootObject);
                    if (Hud.instance.m_crosshair != null)
                    {
                        Root(Hud.instance.m_crosshair.gameObject);
                    }

                    if (Hud.instance.m_crosshairBow != null)
                    {
                        Root(Hud.instance.m_crosshairBow.gameObject);
                    }

                    if (Hud.instance.m_hoverName != null)
                    {
                        Root(Hud.instance.m_hoverName.gameObject);
                    }
                }

                // While the map is open the small map is left out of the roots, because the game
                // hides it itself and it is not this code's to restore.
                if (Minimap.instance != null && !Minimap.IsOpen())
                {
                    Root(Minimap.instance.m_smallRoot);
                }

                if (Chat.instance != null && Chat.instance.m_chatWindow != null)
                {
                    Root(Chat.instance.m_chatWindow.gameObject);
                }

                if (KeyHints.instance != null)
                {
                    Root(KeyHints.instance.gameObject);
                }

                // the descendants, minus the keepers
                List<Transform> toHideTransforms = NamesOnly.ToHide(s_roots, Children, t => t.parent, s_keepers);
                HashSet<GameObject> toHide = new HashSet<GameObject>();
                foreach (Transform t in toHideTransforms)
                {
                    toHide.Add(t.gameObject);
                }

                // back: what's no longer to be hidden
                s_back.Clear();
                // Destroyed objects compare as null in Unity and are dropped from the set here
                // too.
                foreach (GameObject g in s_hidden)
                {
                    if (g == null || !toHide.Contains(g))
                    {
                        s_back.Add(g);
                    }
                }

                GameObject smallMap = Minimap.instance != null ? Minimap.instance.m_smallRoot : null;
                foreach (GameObject g in s_back)
                {
                    if (g != null)
                    {
                        if (g == smallMap && Minimap.IsOpen())
                        {
                            // not put up: the map is open, and the game keeps the small map hidden
                        }
                        else
                        {
                            g.SetActive(true);
                        }
                    }

                    s_hidden.Remove(g);
                }

                foreach (GameObject g in toHide)
                {
                    // Only objects that are active in themselves are turned off and recorded, so
                    // anything the game hid stays the game's to show.
                    if (g.activeSelf)
                    {
                        g.SetActive(false);
                        s_hidden.Add(g);
                    }
                }
            }
            catch (System.Exception e)
            {
                BuildCommand.Print($"vc_cam: names stopped ({e.GetType().Name}: {e.Message}); the screen is back");
                // Any failure ends names mode and restores everything hidden so far.
                TurnOff();
            }
        }

        /// <summary>After the Hud's own LateUpdate: once the screen's groups are all set as the game wants
        /// them, hide again what should be hidden.</summary>
        [HarmonyPatch]
        private static class Hook
        {
            [HarmonyPatch(typeof(Hud), "LateUpdate")]
            [HarmonyPostfix]
            private static void AfterHud() => Apply();
        }
    }
}
