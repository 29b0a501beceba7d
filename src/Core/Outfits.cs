/*
 * Builds the set of garments a colonist puts on from a fixed table of trade looks: each job maps
 * to a hat, a dyed tunic with an optional cape variant, legs and, for the guard, a cape chosen by
 * era. For reads the row for a job and level, checks each piece against the caller's exists test,
 * and swaps a missing piece for the first available wardrobe item of the same slot. That swap
 * relies on SlotOf, which sorts prefab names into slots by their prefixes. The lookups for plain
 * tunic, dye, slot, cloth and the full item list all read the same static tables, so a change to
 * one row reaches every lookup.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace VikingColonies.Core
{
    /// <summary>
    /// A hut's kit. Each trade has its own look — a lumberjack in a fur cap and a rust-red tunic,
    /// a guard in a woad tunic and a cape — and the look is the job's, not the wearer's.
    /// </summary>
    public static class Outfits
    {
        /// <summary>
        /// Slot names, which also serve as name patterns: SlotOf matches Helmet as a prefix and
        /// Legs as a suffix of prefab names, so renaming either changes how prefabs are classified.
        /// </summary>
        public const string Chest = "Chest", Legs = "Legs", Helmet = "Helmet", Shoulder = "Shoulder";

        /// <summary>The bookkeeping key — several pieces can be in the kit at once — and its value:
        /// the look is on, or has been brought, or has been packed.</summary>
        public const string MarkKey = "vc_outfit", LookMark = "1", CopyMark = "copy";

        /// <summary>
        /// Prefab names shared by several trade rows. PlainTunicOf and DyeOf take the first row
        /// that matches, and that is consistent because every row using a given tunic gives it the
        /// same dye and the same plain partner.
        /// </summary>
        private const string Leather = "ArmorLeatherLegs", Rags = "ArmorRagsLegs";
        private const string RustTunic = "ArmorTunic4", RustCape = "ArmorTunic5";
        private const string OchreTunic = "ArmorTunic7", OchreCape = "ArmorTunic8";
        private const string WoadTunic = "ArmorTunic1", WoadCape = "ArmorTunic2";
        private const string UndyedTunic = "ArmorTunic10", LeatherTunic = "ArmorLeatherChest";

        /// <summary>One job's look, in full: the hat it wears, the colour of the cloth, the tunic, and
        /// the legs.</summary>
        public static IReadOnlyList<TradeLook> Trades { get { return s_trades; } }

        /// <summary>What this hut wears at this level: the job's hat, tunic (with cape from level 3
        /// where the trade has one), legs and, for a guard, the cape of the level's era. A piece
        /// that does not exist is replaced by a wardrobe piece for the same slot, if one exists;
        /// otherwise the slot is left out.</summary>
        public static List<OutfitPiece> For(string jobId, int level, Func<string, bool> exists)
        {
            // An unknown, empty or null job falls back to the jobless rags row.
            TradeLook trade = LookOf(jobId);
            // With no exists test every piece counts as available, so no wardrobe substitution
            // ever happens.
            var has = exists ?? (_ => true);
            var wanted = new List<OutfitPiece>();
            // An empty Hat, as for the jobless row and the guard, leaves the helmet slot out
            // rather than adding an empty prefab.
            if (trade.Hat.Length > 0) wanted.Add(new OutfitPiece { Slot = Helmet, Prefab = trade.Hat });

            // From level 3 a trade with a cape tunic wears it; the others keep their plain tunic.
            string tunic = HutLevels.Clamp(level) >= 3 && trade.TunicWithCape.Length > 0
                ? trade.TunicWithCape
                : trade.Tunic;
            // Only the chest piece carries the trade's dye; the hat, legs and cape have none set.
            wanted.Add(new OutfitPiece { Slot = Chest, Prefab = tunic, Dye = trade.Dye });
            wanted.Add(new OutfitPiece { Slot = Legs, Prefab = trade.Legs });
            // Example: a guard at a level that EraTable.BandFirst places in Mountains gets
            // CapeWolf in the shoulder slot, beside the woad tunic and leather legs.
            if (trade.GuardCape) wanted.Add(new OutfitPiece { Slot = Shoulder, Prefab = GuardCape(level) });

            var outfit = new List<OutfitPiece>();
            // The wardrobe is looked up by the row's Job, so the jobless row asks for it with an
            // empty string.
            string[] stock = Wardrobe.For(trade.Job);
            foreach (OutfitPiece piece in wanted)
            {
                // Wanted pieces are kept in the order helmet, chest, legs, shoulder, so the result
                // lists its slots in that order, with gaps where nothing fit.
                if (has(piece.Prefab)) outfit.Add(piece);
                else
                {
                    // The trade's piece is missing: take a wardrobe piece for the same slot instead.
                    string fit = stock.FirstOrDefault(p => SlotOf(p) == piece.Slot && has(p));
                    if (fit != null) outfit.Add(new OutfitPiece { Slot = piece.Slot, Prefab = fit });
                }
            }
            return outfit;
        }

        /// <summary>
        /// The level is banded into an era by EraTable.BandFirst, and the cape is looked up by that
        /// era; the dictionary indexer throws if that era has no entry in s_capeByEra.
        /// </summary>
        public static string GuardCape(int level)
        {
            return s_capeByEra[EraTable.BandFirst(level)];
        }

        /// <summary>
        /// The plain tunic a tunic-with-cape belongs to; any other tunic is returned as it is.
        /// </summary>
        public static string PlainTunicOf(string tunic)
        {
            // The Length check keeps an empty string from matching the rows that have no cape
            // tunic. Example: ArmorTunic5 matches the lumberjack row and yields ArmorTunic4, while
            // ArmorTunic1 matches no cape column and comes back unchanged.
            TradeLook trade = s_trades.FirstOrDefault(t => t.TunicWithCape.Length > 0 && t.TunicWithCape == tunic);
            return trade == null ? tunic : trade.Tunic;
        }

        public static string SlotOf(string prefab)
        {
            // Null or empty has no slot.
            if (string.IsNullOrEmpty(prefab)) return "";
            // The prefix tests run in the order helmet, cape, armor. Examples: HelmetHat3 is
            // Helmet, CapeWolf is Shoulder, ArmorLeatherLegs is Legs and ArmorTunic4 is Chest; a
            // name fitting none of these gets an empty slot.
            if (prefab.StartsWith(Helmet, StringComparison.Ordinal)) return Helmet;
            if (prefab.StartsWith("Cape", StringComparison.Ordinal)) return Shoulder;
            if (prefab.StartsWith("Armor", StringComparison.Ordinal)) return prefab.EndsWith(Legs, StringComparison.Ordinal) ? Legs : Chest;
            return "";
        }

        /// <summary>
        /// Every item an outfit might hold: each trade's hat, tunics and legs, every guard cape,
        /// and every wardrobe item.
        /// </summary>
        public static IEnumerable<string> AllItems
        {
            get
            {
                // Rows leave empty strings for missing hats and cape tunics, so empties are
                // filtered out. Shared tunics and legs appear in many rows, so Distinct lists each
                // of them once.
                return s_trades.SelectMany(t => new[] { t.Hat, t.Tunic, t.TunicWithCape, t.Legs })
                    .Concat(s_capeByEra.Values).Concat(Wardrobe.AllItems).Where(p => p.Length > 0).Distinct();
            }
        }

        public static Dye DyeOf(string tunic)
        {
            // The empty check matters: without it, an empty tunic would match the first row that
            // has no cape tunic.
            if (string.IsNullOrEmpty(tunic)) return Dye.None;
            // Example: ArmorTunic8 matches the farmer's cape column and gives Ochre, while an
            // unlisted tunic gives Dye.None.
            TradeLook trade = s_trades.FirstOrDefault(t => t.Tunic == tunic || t.TunicWithCape == tunic);
            return trade == null ? Dye.None : trade.Dye;
        }

        /// <summary>
        /// Whether this prefab is a garment at all: a known cloth piece, a tunic, a dress or a hat.
        /// </summary>
        public static bool IsCloth(string prefab)
        {
            // A name counts if it is in the explicit set or has one of three prefixes. Example:
            // HelmetHat3 passes by prefix and HelmetStrawHat only through the set, while
            // HelmetLeather and ArmorLeatherLegs are not cloth.
            return !string.IsNullOrEmpty(prefab) && (s_cloth.Contains(prefab)
                || prefab.StartsWith("ArmorTunic", StringComparison.Ordinal)
                || prefab.StartsWith("ArmorDress", StringComparison.Ordinal)
                || prefab.StartsWith("HelmetHat", StringComparison.Ordinal));
        }

        private static TradeLook LookOf(string jobId)
        {
            // The Length check stops a null or empty jobId from matching the jobless row by name;
            // it reaches that row through the fallback instead, so that row must stay first in
            // s_trades.
            return s_trades.FirstOrDefault(t => t.Job.Length > 0 && t.Job == jobId) ?? s_trades[0];
        }

        /// <summary>
        /// Builds one table row; guardCape defaults to false, so only the guard row needs to pass
        /// it.
        /// </summary>
        private static TradeLook Trade(string job, string hat, HatShape shape, Dye dye, string tunic,
            string tunicWithCape, string legs, bool guardCape = false)
        {
            return new TradeLook { Job = job, Hat = hat, Shape = shape, Dye = dye, Tunic = tunic,
                TunicWithCape = tunicWithCape, Legs = legs, GuardCape = guardCape };
        }

        /// <summary>
        /// One row per job; row 0 also serves as the fallback for any unknown job.
        /// </summary>
        private static readonly TradeLook[] s_trades =
        {
            // A colonist with no job dresses in rags.
            Trade("", "", HatShape.None, Dye.Rags, "ArmorRagsChest", "", Rags),
            Trade("lumberjack", "HelmetHat3", HatShape.FurCap, Dye.Rust, RustTunic, RustCape, Leather),
            Trade("forager", "HelmetHat2", HatShape.TwistedScarf, Dye.Rust, RustTunic, RustCape, "ArmorTrollLeatherLegs"),
            Trade("farmer", "HelmetStrawHat", HatShape.StrawHat, Dye.Ochre, OchreTunic, OchreCape, Leather),
            Trade("builder", "HelmetLeather", HatShape.LeatherHelmet, Dye.Leather, LeatherTunic, "", Leather),
            Trade("guard", "", HatShape.None, Dye.Woad, WoadTunic, "", Leather, guardCape: true),
            Trade("courier", "HelmetHat5", HatShape.SimpleCap, Dye.Woad, WoadTunic, WoadCape, Leather),
            Trade("cook", "HelmetHat6", HatShape.TiedScarf, Dye.Undyed, UndyedTunic, "", Rags),
            Trade("miner", "HelmetHat7", HatShape.TwistedScarf, Dye.Leather, LeatherTunic, "", Leather),
            Trade("keeper", "HelmetHat9", HatShape.ExtravagantCap, Dye.Ochre, OchreTunic, OchreCape, Leather),
            Trade("herder", "HelmetHat8", HatShape.FurCap, Dye.Ochre, OchreTunic, OchreCape, Leather),
            Trade("hunter", "HelmetHat4", HatShape.ExtravagantCap, Dye.Rust, RustTunic, RustCape, Leather),
            Trade("fisher", "HelmetFishingHat", HatShape.FishingHat, Dye.Rust, RustTunic, RustCape, Leather),
            Trade("smith", "HelmetSweatBand", HatShape.Headband, Dye.Leather, LeatherTunic, "", Leather),
            Trade("brewer", "HelmetHat10", HatShape.SimpleCap, Dye.Undyed, UndyedTunic, "", Rags),
            Trade("stoker", "HelmetHat1", HatShape.TiedScarf, Dye.Leather, LeatherTunic, "", Leather),
        };

        /// <summary>
        /// Guard capes by era, read by GuardCape and AllItems.
        /// </summary>
        private static readonly Dictionary<Era, string> s_capeByEra = new Dictionary<Era, string>
        {
            [Era.Meadows] = "CapeDeerHide",
            [Era.BlackForest] = "CapeTrollHide",
            [Era.Mountains] = "CapeWolf",
            [Era.Mistlands] = "CapeFeather",
            [Era.Ashlands] = "CapeAsh",
        };

        /// <summary>
        /// Garments whose names the prefix rules in IsCloth do not catch.
        /// </summary>
        private static readonly HashSet<string> s_cloth = new HashSet<string>
        {
            "HelmetStrawHat", "HelmetFishingHat", "HelmetSweatBand",
            "ArmorHarvester1", "ArmorHarvester2", "ArmorRagsChest", "ArmorRagsLegs",
        };
    }
}
