/*
 * Lets a creative player choose which level of a colony building is placed. All of it runs through
 * static state shared by the calls. RegisterKeys adds the two buttons once. Update runs each frame
 * to record the type being placed, work out the level cap from the nearest colony, and step the
 * stored level by the keys. Line turns that into the hint text. NotePlacing holds one pending
 * placement, and TakeFor hands its level to the hut only if the type, time and position match.
 */
using System.Collections.Generic;
using Jotunn.Configs;
using Jotunn.Extensions;
using Jotunn.Managers;
using UnityEngine;
using VikingColonies.Buildings;
using VikingColonies.Colony;
using VikingColonies.Config;
using VikingColonies.Core;

namespace VikingColonies.Construction
{
	/// <summary>
	/// Pick which level of a colony building is placed as the build menu is open. NOT a menu
	/// UI: no window, no toggle, and Jotunn's GUIManager is never pointed at, so its menu
	/// controller keeps its built-in toggle and the build menu keeps its keyboard and
	/// selection. Two keys change the level of the type being placed (configurable); nothing
	/// appears on screen unless a colony building is the thing being placed, and then only the
	/// one line that says what the keys do. Free for anyone placing as creative: creative
	/// mode is the whole of it.
	///
	/// The chosen level never rides on the tool. The placement is recognised where the game
	/// puts it instead, at the colony's own place: the one moment it holds the hut and knows
	/// what it went up at.
	/// </summary>
	internal static class CreativePlacing
	{
		private static ButtonConfig s_up;
		private static ButtonConfig s_down;
		/// <summary>
		/// Levels are remembered per building type id, so switching types keeps each choice. Level
		/// clamps to s_max when read, so a level stored under a higher cap shows lower at a
		/// lower-cap colony without being overwritten.
		/// </summary>
		private static readonly Dictionary<string, int> s_levels = new Dictionary<string, int>();
		private static BuildingType s_type;
		private static int s_max;
		/// <summary>
		/// The frame the keys were last read, so several Update calls in one frame step the level
		/// only once.
		/// </summary>
		private static int s_keysFrame = -1;
		/// <summary>
		/// At most one placement is pending, and each NotePlacing replaces it.
		/// </summary>
		private static Pending s_pending;

		/// <summary>
		/// Two keys of our own, because the line that says what they do is this mod's own, and
		/// a key the engine passes on, or one the player set for something else, would leave a
		/// hint that says nothing.
		/// </summary>
		public static void RegisterKeys()
		{
			s_up = new ButtonConfig { Name = "vc_creative_level_up", Config = ColonyConfig.CreativeLevelUpKey, HintToken = "$vc_key_creative_up" };
			s_down = new ButtonConfig { Name = "vc_creative_level_down", Config = ColonyConfig.CreativeLevelDownKey, HintToken = "$vc_key_creative_down" };
			InputManager.Instance.AddButton("welvobex.vikingcolonies", s_up);
			InputManager.Instance.AddButton("welvobex.vikingcolonies", s_down);
		}

		/// <summary>The level the player is placing, or none.</summary>
		public static int Level => s_type != null && Creative.LocalIsCreative() && s_levels.TryGetValue(s_type.Id, out int l) ? Mathf.Min(l, s_max) : 0;

		/// <summary>Called every frame from the build menu's opening step, while a ghost exists.</summary>
		public static void Update(BuildingType placing, Vector3 at)
		{
			s_type = placing;
			if (placing == null || !Creative.LocalIsCreative())
			{
				return;
			}

			ColonyBuilding nearest = SiteScanner.ColonyFor(at);
			// With no colony near the ghost, the cap is taken as 1.
			int cap = nearest != null ? HallRules.PerksOf(nearest.ColonyId).HutCap : 1;
			s_max = CreativeRules.MaxPlacedLevel(placing.Id == "townhall", cap);
			// s_max is worked out anew on every call, even when the keys were already read this
			// frame. A null s_up means RegisterKeys has not run, so there are no keys to read.
			if (Time.frameCount == s_keysFrame || s_up == null)
			{
				return;
			}
			s_keysFrame = Time.frameCount;

			// If both keys go down in the same frame, up wins.
			int step = ZInput.GetButtonDown(s_up.Name) ? 1 : ZInput.GetButtonDown(s_down.Name) ? -1 : 0;
			if (step == 0)
			{
				return;
			}
			// A type with no stored level starts from 0, and StepPlacedLevel decides where the
			// step lands within s_max.
			int now = s_levels.TryGetValue(placing.Id, out int l) ? l : 0;
			s_levels[placing.Id] = CreativeRules.StepPlacedLevel(now, step, s_max);
		}

		/// <summary>The one line about the keys; empty when there is nothing to say.</summary>
		public static string Line()
		{
			if (s_type == null || !Creative.LocalIsCreative())
			{
				return "";
			}
			string up = KeyName(ColonyConfig.CreativeLevelUpKey.Value);
			string down = KeyName(ColonyConfig.CreativeLevelDownKey.Value);
			int now = Level;
			// A level of 0 uses the other text token, with the same arguments.
			return now > 0 ? Words.Format("$vc_creative_place", now, up, down) : Words.Format("$vc_creative_place_builder", now, up, down);
		}

		/// <summary>Remember what this placement was: the level, and where it went up.</summary>
		public static void NotePlacing(BuildingType type, Vector3 at)
		{
			// The level counts only when this is the same type that Update last recorded;
			// otherwise nothing is pending.
			int level = type != null && type == s_type ? Level : 0;
			// A level of 0 clears any earlier pending placement, so an old one cannot be applied
			// to a later hut.
			s_pending = level <= 0 ? null : new Pending { TypeId = type.Id, At = at, Level = level, Time = Time.time };
		}

		/// <summary>
		/// Called from the colony's own accepting of a placed hut. Applied to only the one
		/// placement recorded a moment ago, at the place it went up at.
		/// </summary>
		public static int TakeFor(ColonyBuilding placed)
		{
			Pending p = s_pending;
			// Applied only to the same type id, no more than 10 seconds after noting, and within
			// 1.5 m by Utils.DistanceXZ. A hut that went up 2 m away gets 0 and leaves the pending
			// placement in place.
			if (p == null || placed == null || placed.TypeId != p.TypeId || Time.time - p.Time > 10f || Utils.DistanceXZ(placed.transform.position, p.At) > 1.5f)
			{
				return 0;
			}
			// Cleared only on a match, so a second hut cannot take the same level.
			s_pending = null;
			return p.Level;
		}

		/// <summary>The same decisions, without a builder in the game to show.</summary>
		internal static void NoteForTest(BuildingType type, int level, Vector3 at)
		{
			// Sets the type and a cap of 5 only for NotePlacing, then clears the type again, so
			// Level and Line report nothing until the next Update. The stored level for the type
			// stays overwritten.
			s_type = type;
			s_max = CreativeRules.MaxPlacedLevel(type.Id == "townhall", 5);
			s_levels[type.Id] = level;
			NotePlacing(type, at);
			s_type = null;
		}

		private sealed class Pending
		{
			public string TypeId;
			public Vector3 At;
			public int Level;
			public float Time;
		}

		// The key by what the player set it to: the line has to name the same key the
		// keys do, not whatever the engine makes of KeyCode.ToString.
		private static string KeyName(KeyCode key)
		{
			// Only these four keys are spelled out; every other key uses its KeyCode name.
			switch (key)
			{
				case KeyCode.Equals: return "=";
				case KeyCode.Minus: return "-";
				case KeyCode.KeypadPlus: return "Num +";
				case KeyCode.KeypadMinus: return "Num -";
				default: return key.ToString();
			}
		}
	}
}
