/*
 * Turns a site scan's verdict, a house plot's growth and a tower's preview into coloured lines of
 * localised text. Describe picks the colour from the verdict and builds the words from Work,
 * AboveLevel, OwnPieceLine or RedToken, adds a lead-in through Lead when asked, and puts any
 * height offset on its own line above. HouseLine reuses Describe for red verdicts, and the growth
 * and tower lines stand alone. Every piece of text is wrapped by Colour in a Unity rich-text
 * colour tag, and every token passes through L to the game's localisation. Nothing is stored
 * between calls; the only shared values are the two colour constants.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using VikingColonies.Buildings;
using VikingColonies.Config;
using VikingColonies.Core;

namespace VikingColonies.Construction
{
	internal static class SiteText
	{
		/// <summary>
		/// Used only by TowerAdds; the watch colour below is used only by TowerWatch.
		/// </summary>
		private const string LandLineColour = "#f0f0f0";
		private const string WatchLineColour = "#6badff";

		// What the scan found, as the words under the site: yellow with what's in the way and
		// what clearing it needs, red with its reason, green when there's nothing to clear; the
		// height offset goes above it when there is one.
		public static string Describe(SiteVerdict verdict, float offset = 0f, bool lead = false)
		{
			string text;
			switch (verdict.Colour)
			{
				case SiteColour.Yellow:
					text = Colour("#ffd75e", Lead(verdict, lead, Work(verdict)));
					// AboveLevel returns an empty string when nothing is held back by level, so
					// the orange line is added only when it has words, and it sits outside the
					// yellow tag.
					if (AboveLevel(verdict).Length > 0)
					{
						text = text + "\n" + Colour("orange", AboveLevel(verdict));
					}

					break;
				case SiteColour.Red:
					// The detailed own-piece line needs the piece's name; when that name is empty,
					// the plain red token is shown instead.
					text = Colour("#ff6b6b", Lead(verdict, lead,
						verdict.Red == RedReason.OwnPiece && verdict.OwnPiece.Length > 0
							? OwnPieceLine(verdict)
							: L(SiteText.RedToken(verdict.Red))));
					break;
				// Any colour other than yellow or red lands here.
				default:
					text = Colour("#8fe388", L("$vc_site_ready"));
					break;
			}

			// Offsets under 0.001 either way count as none, so float noise never shows a "0.00"
			// line. For example, -0.25 picks the lowered token with "0.25", then a newline, then
			// the verdict's text.
			if (Mathf.Abs(offset) < 0.001f)
			{
				return text;
			}

			return Words.Format(offset > 0 ? "$vc_site_raised" : "$vc_site_lowered",
				Mathf.Abs(offset).ToString("0.00")) + "\n" + text;
		}

		// The house the plot becomes: green unless the verdict is red, yellow while it's still
		// being scanned, and red with the reason under it otherwise.
		public static string HouseLine(BuildingType type, SiteVerdict verdict)
		{
			// A null type still gives a line, with an empty name.
			var name = type != null ? L(type.NameToken) : "";
			var house = Words.Format("$vc_house_becomes", name);

			// A null verdict counts as not red and shows green.
			if (verdict == null || verdict.Colour != SiteColour.Red)
			{
				return Colour("#8fe388", house);
			}

			// Scanning keeps the whole block yellow with the scanning words under it. Any other
			// red reason turns the house line red and appends Describe with offset 0, so no height
			// line, and with the lead-in on.
			return verdict.Red == RedReason.Scanning
				? Colour("#ffd75e", house + "\n" + L(SiteText.RedToken(RedReason.Scanning)))
				: Colour("#ff6b6b", house) + "\n" + Describe(verdict, 0, true);
		}

		public static string NotARoomLine(string words)
		{
			return Colour("orange", words);
		}

		// With lead set, the verdict's own lead-in goes in front of the text.
		private static string Lead(SiteVerdict verdict, bool lead, string text)
		{
			if (!lead)
			{
				return text;
			}

			// The lead token depends on the colour, and the flag is set only for a red NoBuild. An
			// empty token passes an empty lead to SiteLead.With.
			var line = SiteLead.Token(verdict.Colour,
				verdict.Colour == SiteColour.Red && verdict.Red == RedReason.NoBuild);

			return SiteLead.With(line.Length > 0 ? L(line) : "", text);
		}

		// The yellow line: what has to be cleared and flattened, and either the tools that
		// takes or that the builder clears it.
		private static string Work(SiteVerdict verdict)
		{
			// Each Clear entry pairs a kind with its count, so 3 trees becomes
			// Words.Count("$vc_site_trees", 3).
			var kinds = verdict.Clear
				.Select(c => Words.Count(KindToken(c.Key), c.Value))
				.ToList();

			if (verdict.Flatten)
			{
				// The flatten wording names the stone only when Stone is above zero.
				kinds.Add(verdict.Stone > 0
					? Words.Format("$vc_site_flatten_stone", verdict.Stone)
					: L("$vc_site_flatten"));
			}

			var clearing = Words.Join(kinds);

			// With no tools listed, the builder's own wording is used. Otherwise each tool token
			// is localised and the names are listed.
			return verdict.Tools.Count == 0
				? Words.Format("$vc_site_builder_clears", clearing)
				: Words.Format("$vc_site_needs_tools", clearing,
					Join(verdict.Tools.Select(t => L(BuilderTools.ToolToken(t))).ToList()));
		}

		// What stays in the way until the camp reaches a higher level, or that no level clears it.
		public static string AboveLevel(SiteVerdict verdict)
		{
			// A null verdict or an empty list gives "", which Describe tests to skip the orange
			// line.
			if (verdict?.AboveLevel == null || verdict.AboveLevel.Count == 0)
			{
				return "";
			}

			var stopping = Words.Join(verdict.AboveLevel
				.Select(c => Words.Count(KindToken(c.Key), c.Value))
				.ToList());

			// With several kinds, the phrase goes to Words.Many without a count. With exactly one
			// kind, Words.Pick also receives that kind's count. For example, 2 rocks that need
			// level 3 gives Pick("$vc_site_above_level", 2, stopping, 3).
			if (verdict.AboveLevel.Count > 1)
			{
				if (verdict.NeedsLevel > 0)
				{
					return Words.Many("$vc_site_above_level", stopping, verdict.NeedsLevel);
				}

				return Words.Many("$vc_site_no_level", stopping);
			}

			// First() cannot fail here, because the list holds exactly one entry.
			var count = verdict.AboveLevel.First().Value;

			// A NeedsLevel of zero or less means no level clears it.
			if (verdict.NeedsLevel <= 0)
			{
				return Words.Pick("$vc_site_no_level", count, stopping);
			}

			return Words.Pick("$vc_site_above_level", count, stopping, verdict.NeedsLevel);
		}

		// Core decides which case applies; here it's only the words.
		public static string OwnPieceLine(SiteVerdict verdict)
		{
			// OwnPiece holds a token, which is localised before it goes into any of the lines.
			var what = L(verdict.OwnPiece);

			switch (verdict.OwnPieceWhy)
			{
				case OwnPieceWhy.InTheWay:
					// Only this case also names the new piece.
					return Words.Format("$vc_site_own_in_the_way", what,
						L(verdict.OwnPieceNewPiece));
				case OwnPieceWhy.Full:
					return Words.Format("$vc_site_own_full", what);
				case OwnPieceWhy.HasItem:
					return Words.Format("$vc_site_own_has_item", what);
				case OwnPieceWhy.PlayersBed:
					return Words.Format("$vc_site_own_bed", what);
				case OwnPieceWhy.KeepsWhat:
					return Words.Format("$vc_site_own_keeps", what);
				// Any other reason uses the unheld wording.
				default:
					return Words.Format("$vc_site_own_unheld", what);
			}
		}

		// How many pieces will be put back; empty when there are none.
		public static string PutBackLine(SiteVerdict verdict)
		{
			// Returns empty for a null verdict or for zero or negative put-backs.
			if (verdict == null || verdict.PutBacks <= 0)
			{
				return "";
			}

			return Words.Count("$vc_site_put_back", verdict.PutBacks);
		}

		// How far each side grows at the level shown, leaving out sides that grow less than a metre.
		public static string GrowsBy(GrowRoom.Growth seen)
		{
			// The order far, right, near, left matches indices 0 to 3 of Sides.
			string[] sides =
			{
				"$vc_site_grow_far", "$vc_site_grow_right", "$vc_site_grow_near",
				"$vc_site_grow_left"
			};

			var parts = new List<string>();

			for (var side = 0; side < 4; side++)
			{
				// A side of 2.6 shows as "3" and a side of 0.9 is left out. When every side is
				// left out, the grows line still shows with an empty list.
				if (seen.Sides[side] >= 1f)
				{
					parts.Add(Words.Format(sides[side], Mathf.Round(seen.Sides[side]).ToString("0")));
				}
			}

			return Colour("#c8c8c8", Words.Format("$vc_site_grows", seen.Level, Join(parts)));
		}

		// What building the tower would add to the camp's land, now and at level five.
		public static string TowerAdds(TowerPreview preview, float maxReach)
		{
			// A missing circle reads "0"; otherwise the radius is rounded to whole metres.
			string Radius(AreaCircle? circle) =>
				circle == null ? "0" : Mathf.Round(circle.Value.Radius).ToString("0");

			var cap = Mathf.Round(maxReach).ToString("0");
			// This picks between wording that gives the now and level-five radii and the _alone
			// wording that gives only the now radius.
			var stopsAtLevel5 = preview.GrowsByLevel5;

			string text;
			switch (preview.Case)
			{
				// This is fully qualified because TowerAdds is also this method's name.
				case VikingColonies.Core.TowerAdds.Full:
					text = stopsAtLevel5
						? Words.Format("$vc_tower_adds_full", Radius(preview.Now), Radius(preview.AtLevel5))
						: Words.Format("$vc_tower_adds_full_alone", Radius(preview.Now));
					break;
				case VikingColonies.Core.TowerAdds.Cut:
					text = stopsAtLevel5
						? Words.Format("$vc_tower_adds_cut", Radius(preview.Now), Radius(preview.AtLevel5), cap)
						: Words.Format("$vc_tower_adds_cut_alone", Radius(preview.Now), cap);
					break;
				case VikingColonies.Core.TowerAdds.NoneFits:
					text = Words.Format("$vc_tower_adds_none", cap);
					break;
				default:
					// Any other case gets a plain token, the _held_more one when NewLandAtLevel5
					// is set.
					text = L(preview.NewLandAtLevel5 ? "$vc_tower_adds_held_more" : "$vc_tower_adds_held");
					break;
			}

			return Colour(LandLineColour, text);
		}

		// Where the tower watches, to its radius, in the watch colour.
		public static string TowerWatch(float radius)
		{
			return Colour(WatchLineColour, Words.Format("$vc_tower_watch", Mathf.Round(radius).ToString("0")));
		}

		private static string Join(IReadOnlyList<string> items)
		{
			// Copies the items into a new list for Words.List.
			return Words.List(items.ToList());
		}

		private static string KindToken(ClearKind kind)
		{
			// Any kind not listed falls to leftovers; ClearKind.Rock gives "$vc_site_rocks".
			var part = kind == ClearKind.Item ? "items"
				: kind == ClearKind.Plant ? "plants"
				: kind == ClearKind.Tree ? "trees"
				: kind == ClearKind.Log ? "logs"
				: kind == ClearKind.Stump ? "stumps"
				: kind == ClearKind.Rock ? "rocks"
				: "leftovers";

			return "$vc_site_" + part;
		}

		public static string RedToken(RedReason reason)
		{
			// Any reason not listed, Float included, falls to the float token.
			switch (reason)
			{
				case RedReason.Water:
					return "$vc_site_red_water";
				case RedReason.NoBuild:
					return "$vc_site_red_nobuild";
				case RedReason.Ward:
					return "$vc_site_red_ward";
				case RedReason.OutsideColony:
					return "$vc_site_red_colony";
				case RedReason.NotYourColony:
					return "$vc_site_red_not_yours";
				case RedReason.Blocked:
				case RedReason.OtherBuilding:
					return "$vc_site_red_building";
				case RedReason.OtherSite:
					return "$vc_site_red_site";
				case RedReason.Grave:
					return "$vc_site_red_grave";
				case RedReason.Unbreakable:
					return "$vc_site_red_unbreakable";
				case RedReason.TooSteep:
					return "$vc_site_red_steep";
				case RedReason.TooHigh:
					return "$vc_site_red_high";
				case RedReason.OnlyOneStorehouse:
					return "$vc_site_red_one_storehouse";
				case RedReason.NeedsBuilderHut:
					return "$vc_site_red_needs_builder";
				case RedReason.OnlyOneMeadHall:
					return "$vc_site_red_one_meadhall";
				case RedReason.OwnPiece:
					return "$vc_site_red_own_piece";
				case RedReason.OnlyOneMinerHut:
					return "$vc_site_red_one_miner";
				case RedReason.OnlyOneSmeltersHut:
					return "$vc_site_red_one_smelter";
				case RedReason.SmeltersHutNeedsCamp2:
					return "$vc_site_red_needs_camp2";
				case RedReason.NoRoomHere:
					return "$vc_site_red_no_room";
				case RedReason.Unsheltered:
					return "$vc_site_red_unsheltered";
				case RedReason.FloorTileRoof:
					return "$vc_site_red_floor_tiles";
				case RedReason.RoomTooBig:
					return "$vc_site_red_room_big";
				case RedReason.NoWayIn:
					return "$vc_site_red_no_way_in";
				case RedReason.ChestFacesWall:
					return "$vc_site_red_faces_wall";
				case RedReason.RoomTaken:
					return "$vc_site_red_room_taken";
				case RedReason.NotYourHouse:
					return "$vc_site_red_not_your_house";
				case RedReason.PartOfHut:
					return "$vc_site_red_part_of_hut";
				case RedReason.NoBed:
					return "$vc_site_red_no_bed";
				case RedReason.NoCauldronOrTable:
					return "$vc_site_red_no_cauldron";
				case RedReason.NoOtherChest:
					return "$vc_site_red_no_chest";
				case RedReason.Scanning:
					return "$vc_site_red_scanning";
				case RedReason.BlockedByHouse:
				case RedReason.HouseInTheWay:
					return "$vc_site_red_house_in_way";
				case RedReason.RoomStacked:
					return "$vc_site_red_room_stacked";
				case RedReason.TooManyDoors:
					return "$vc_site_red_too_many_doors";
				default:
					return "$vc_site_red_float";
			}
		}

		private static string Colour(string hex, string text)
		{
			// The hex can also be a colour name, as "orange" is elsewhere in this file.
			return "<color=" + hex + ">" + text + "</color>";
		}

		private static string L(string token)
		{
			return Localization.instance.Localize(token);
		}
	}
}
