/*
 * Builds the hover text for a site from its SiteVerdict. A red verdict shows its localized reason,
 * a yellow one lists the clearing and flattening work, the tools a builder needs and anything
 * above the usable level, and any other shows the ready line. A nonzero offset puts a raised or
 * lowered line above the state. Every phrase comes from a localization token, and counts choose
 * between singular and plural tokens.
 */
using System.Collections.Generic;
using System.Linq;
using VikingColonies.Core;

namespace VikingColonies.Construction
{
  // The hover text a site shows: the work it owes, what a builder would need, and
  // why it is red, said plainly rather than read off a colour.
  internal static class SiteText
  {
    public static string Describe(SiteVerdict verdict, float offset)
    {
      string state;
      string above;
      switch (verdict.Colour)
      {
        case SiteColour.Red:
          state = Colour("#ff6b6b", L(RedToken(verdict.Red)));
          break;
        case SiteColour.Yellow:
          state = Colour("#ffd75e", Work(verdict));
          above = AboveLevel(verdict);
          if (above.Length > 0) state += "\n" + Colour("orange", above);
          break;
        default:
          state = Colour("#8fe388", L("$vc_site_ready"));
          break;
      }
      // An offset under 0.001 either way counts as none; otherwise, for example, -0.25 picks the
      // lowered token filled with "0.25".
      if (System.Math.Abs(offset) < 0.001f) return state;
      return string.Format(L(offset > 0 ? "$vc_site_raised" : "$vc_site_lowered"), System.Math.Abs(offset).ToString("0.00")) + "\n" + state;
    }

    static string Work(SiteVerdict verdict)
    {
      // Clear maps each kind to its count, and the count both picks the token's plural and fills
      // its number slot.
      var reasons = verdict.Clear.Select(c => string.Format(L(KindToken(c.Key, c.Value)), c.Value)).ToList();
      // The stone amount is mentioned only when it is positive.
      if (verdict.Flatten) reasons.Add(verdict.Stone > 0 ? string.Format(L("$vc_site_flatten_stone"), verdict.Stone) : L("$vc_site_flatten"));
      var need = string.Join(", ", reasons);
      // With no tools listed, the work goes into the builder-clears line alone.
      if (verdict.Tools.Count == 0) return string.Format(L("$vc_site_builder_clears"), need);
      return string.Format(L("$vc_site_needs_tools"), need, Join(verdict.Tools.Select(t => L(BuilderTools.ToolToken(t))).ToList()));
    }

    // What stands above the level the site can be built from, and the level
    // it would take, if any.
    public static string AboveLevel(SiteVerdict verdict)
    {
      if (verdict?.AboveLevel == null || verdict.AboveLevel.Count == 0) return "";
      var names = string.Join(", ", verdict.AboveLevel.Select(c => string.Format(L(KindToken(c.Key, c.Value)), c.Value)));
      // The sum runs across all kinds, so one rock plus one tree takes the plural wording too.
      var several = verdict.AboveLevel.Sum(c => c.Value) > 1;
      // A NeedsLevel of zero or below means no level is given; otherwise the level fills the
      // second slot.
      return verdict.NeedsLevel <= 0
        ? string.Format(L(several ? "$vc_site_no_level_many" : "$vc_site_no_level"), names)
        : string.Format(L(several ? "$vc_site_above_level_many" : "$vc_site_above_level"), names, verdict.NeedsLevel);
    }

    static string Join(IReadOnlyList<string> items)
    {
      // An empty list gives "", a single item comes back alone.
      if (items.Count <= 1) return items.FirstOrDefault() ?? "";
      // For three tools a, b, c this gives "a, b" plus the localized "and" plus "c".
      return string.Join(", ", items.Take(items.Count - 1)) + " " + L("$vc_and") + " " + items[items.Count - 1];
    }

    static string KindToken(ClearKind kind, int count)
    {
      var name = kind switch
      {
        ClearKind.Item => "item",
        ClearKind.Plant => "plant",
        ClearKind.Tree => "tree",
        ClearKind.Log => "log",
        ClearKind.Stump => "stump",
        ClearKind.Rock => "rock",
        _ => "leftover",
      };
      // Only a count of exactly one keeps the singular; a count of 3 rocks gives $vc_site_rocks.
      return $"$vc_site_{name}" + (count == 1 ? "" : "s");
    }

    /// <summary>
    /// Any reason without its own entry falls to the float token.
    /// </summary>
    public static string RedToken(RedReason reason) => reason switch
    {
      RedReason.Water => "$vc_site_red_water",
      RedReason.NoBuild => "$vc_site_red_nobuild",
      RedReason.Ward => "$vc_site_red_ward",
      RedReason.OutsideColony => "$vc_site_red_colony",
      RedReason.NotYourColony => "$vc_site_red_not_yours",
      RedReason.OtherBuilding => "$vc_site_red_building",
      RedReason.OtherSite => "$vc_site_red_site",
      RedReason.Grave => "$vc_site_red_grave",
      RedReason.Unbreakable => "$vc_site_red_unbreakable",
      RedReason.TooSteep => "$vc_site_red_steep",
      RedReason.TooHigh => "$vc_site_red_high",
      RedReason.OnlyOneStorehouse => "$vc_site_red_one_storehouse",
      RedReason.NeedsBuilderHut => "$vc_site_red_needs_builder",
      _ => "$vc_site_red_float",
    };

    /// <summary>
    /// The colour may be a hex code or a name, as "orange" above.
    /// </summary>
    static string Colour(string hex, string text) => $"<color={hex}>{text}</color>";

    static string L(string token) => Localization.instance.Localize(token);
  }
}
