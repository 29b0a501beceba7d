using System;
using Jotunn.Configs;
using Jotunn.Managers;
using UnityEngine;
using VikingColonies.Buildings;
using VikingColonies.Colony;
using VikingColonies.Config;
using VikingColonies.Core;

namespace VikingColonies.Construction
{
    // per-player level choice for a creative-mode build, handed to the hut once it is placed
    internal static class CreativePlacing
    {
        /// <summary>
        /// Keyed by building type id, so each type remembers its own chosen level across placements
        /// until the session ends.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<string, int> s_levels =
            new System.Collections.Generic.Dictionary<string, int>();
        private static ButtonConfig s_up;
        private static ButtonConfig s_down;
        private static BuildingType s_type;
        private static int s_max;
        /// <summary>
        /// Frame of the last key read; Update may run more than once a frame, and this keeps one
        /// press from stepping twice.
        /// </summary>
        private static int s_keysFrame = -1;
        private static Pending s_pending;

        // a placement's plan: the level it took and where it stood. `Time` is whole-session
        // seconds, not the game clock.
        private sealed class Pending
        {
            public string TypeId;
            public Vector3 At;
            public int Level;
            public float Time;
        }

        public static void RegisterKeys()
        {
            s_up = new ButtonConfig { Name = "vc_creative_level_up", Config = ColonyConfig.CreativeLevelUpKey, HintToken = "$vc_key_creative_up" };
            s_down = new ButtonConfig { Name = "vc_creative_level_down", Config = ColonyConfig.CreativeLevelDownKey, HintToken = "$vc_key_creative_down" };
            InputManager.Instance.AddButton(Plugin.Guid, s_up);
            InputManager.Instance.AddButton(Plugin.Guid, s_down);
        }

        // level chosen for the type being placed, clamped to what this colony's hall raises;
        // 0 unless this player's a creative builder, so survival never sees it
        public static int Level
        {
            get
            {
                int value;
                // The stored value is clamped here on every read, so moving the ghost into a
                // weaker colony lowers the level shown without overwriting the choice.
                return s_type != null && Creative.LocalIsCreative() && s_levels.TryGetValue(s_type.Id, out value)
                    ? Mathf.Min(value, s_max) : 0;
            }
        }

        // each frame the ghost's up: read the keys (one step per frame at most) and cap to the
        // hall the ghost currently stands in
        public static void Update(BuildingType placing, Vector3 at)
        {
            s_type = placing;
            if (placing == null || !Creative.LocalIsCreative())
            {
                return;
            }
            ColonyBuilding hut = SiteScanner.ColonyFor(at);
            // Outside any colony the hall cap counts as 1.
            int hallRaised = hut != null ? HallRules.PerksOf(hut.ColonyId).HutCap : 1;
            s_max = CreativeRules.MaxPlacedLevel(placing.Id == "townhall", hallRaised);
            // A null s_up means RegisterKeys has not run yet, so there are no buttons to read.
            if (Time.frameCount == s_keysFrame || s_up == null)
            {
                return;
            }
            s_keysFrame = Time.frameCount;
            // Up wins when both keys go down in the same frame.
            int step = ZInput.GetButtonDown(s_up.Name) ? 1 : ZInput.GetButtonDown(s_down.Name) ? -1 : 0;
            if (step == 0)
            {
                return;
            }
            // A type never stepped before starts from 0 here, since TryGetValue leaves current at
            // 0 on a miss.
            int current; s_levels.TryGetValue(placing.Id, out current);
            s_levels[placing.Id] = CreativeRules.StepPlacedLevel(current, step, s_max);
        }

        // the line the ghost carries while placing: this build's level and the keys that change it
        public static string Line()
        {
            if (s_type == null || !Creative.LocalIsCreative())
            {
                return "";
            }
            string up = KeyName(ColonyConfig.CreativeLevelUpKey.Value);
            string down = KeyName(ColonyConfig.CreativeLevelDownKey.Value);
            int level = Level;
            // level 0: the build is placed as a building site
            return string.Format(Localization.instance.Localize(level <= 0
                ? "$vc_creative_place_builder" : "$vc_creative_place"), level, up, down);
        }

        // readable names for the keys whose KeyCode names read poorly
        private static string KeyName(UnityEngine.KeyCode key)
        {
            switch (key)
            {
                case KeyCode.Equals: return "=";
                case KeyCode.Minus: return "-";
                case KeyCode.KeypadPlus: return "Num +";
                case KeyCode.KeypadMinus: return "Num -";
                default: return key.ToString();
            }
        }

        // remember the chosen level for the hut about to be placed here
        public static void NotePlacing(BuildingType type, Vector3 at)
        {
            // Only the type the ghost was last updated with takes the chosen level; any other type
            // is placed at 0.
            int level = type != null && ReferenceEquals(type, s_type) ? Level : 0;
            // A level of 0 or less clears any older plan instead of storing one.
            s_pending = level <= 0 ? null : new Pending
            {
                TypeId = type.Id, At = at, Level = level, Time = UnityEngine.Time.time
            };
        }

        // the hut's level as placed: the chosen one, or 0 when this was not its plan
        public static int TakeFor(ColonyBuilding placed)
        {
            Pending pending = s_pending;
            // The plan counts only for the same type, within 10 seconds and 1.5 m on the ground
            // plane, e.g. a hut 1.2 m away 3 s later takes the level.
            if (pending == null || (UnityEngine.Object)placed == null
                || placed.TypeId != pending.TypeId || UnityEngine.Time.time - pending.Time > 10f
                || Utils.DistanceXZ(placed.transform.position, pending.At) > 1.5f)
            {
                return 0;
            }
            // Cleared once taken, so a second hut placed nearby does not inherit the same level.
            s_pending = null;
            return pending.Level;
        }

        // test seam: pin the ghost's state without a player or the engine's clock
        internal static void NoteForTest(BuildingType type, int level, UnityEngine.Vector3 at)
        {
            s_type = type;
            s_max = CreativeRules.MaxPlacedLevel(type.Id == "townhall", 5);
            s_levels[type.Id] = level;
            NotePlacing(type, at);
            // Reset after noting so the pending plan stays while Level reads 0 again for later
            // callers.
            s_type = null;
        }
    }
}
