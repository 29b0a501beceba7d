/*
 * Classifies building materials and crafting stations into eras of the world's progression through
 * two case-insensitive tables. A piece ranks by the latest era among its station and materials.
 * Warning gathers the latest era used across all of a level's pieces and returns advice text when
 * that era comes before the era the level's band opens in; the save goes ahead whatever the
 * warning says. The comparisons rely on the Era enum's order, with a later era comparing greater,
 * and anything not in the tables counts as Era.None.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace VikingColonies.Core
{
    /// <summary>What a piece costs to build: the station it is built at and its materials.</summary>
    public sealed class PieceCost
    {
        public PieceCost(string station, IEnumerable<string> materials)
        {
            // Null station and null materials become an empty string and an empty list here, so
            // OfPiece can read both without checks. The materials are copied into a list of their
            // own.
            Station = station ?? "";
            Materials = materials != null ? materials.ToList() : new List<string>();
        }

        public string Station { get; }

        public IReadOnlyList<string> Materials { get; }
    }

    /// <summary>
    /// Which era of the world's progression a material or station belongs to, and the eras
    /// each hut level's band first and last asks for. Anything outside the tables belongs to
    /// no era.
    /// </summary>
    public static class EraTable
    {
        /// <summary>Item id to the era in which the progression meets it.</summary>
        private static readonly Dictionary<string, Era> s_items = new Dictionary<string, Era>(StringComparer.OrdinalIgnoreCase)
        {
            // Meadows.
            { "Wood", Era.Meadows }, { "Stone", Era.Meadows }, { "Flint", Era.Meadows },
            { "Resin", Era.Meadows }, { "LeatherScraps", Era.Meadows }, { "DeerHide", Era.Meadows },
            { "Raspberry", Era.Meadows }, { "Dandelion", Era.Meadows }, { "Feathers", Era.Meadows },
            { "Honey", Era.Meadows },
            // Black Forest.
            { "RoundLog", Era.BlackForest }, { "FineWood", Era.BlackForest }, { "Copper", Era.BlackForest },
            { "Tin", Era.BlackForest }, { "Bronze", Era.BlackForest }, { "BronzeNails", Era.BlackForest },
            { "GreydwarfEye", Era.BlackForest }, { "Coal", Era.BlackForest }, { "SurtlingCore", Era.BlackForest },
            { "Thistle", Era.BlackForest }, { "Blueberries", Era.BlackForest }, { "TrollHide", Era.BlackForest },
            { "BoneFragments", Era.BlackForest },
            // Swamp.
            { "Iron", Era.Swamp }, { "IronNails", Era.Swamp }, { "ElderBark", Era.Swamp },
            { "Guck", Era.Swamp }, { "Chain", Era.Swamp },
            { "Bloodbag", Era.Swamp }, { "Ooze", Era.Swamp }, { "WitheredBone", Era.Swamp }, { "Turnip", Era.Swamp },
            // Mountains.
            { "Silver", Era.Mountains }, { "Obsidian", Era.Mountains }, { "Crystal", Era.Mountains },
            { "WolfPelt", Era.Mountains }, { "WolfClaw", Era.Mountains }, { "WolfFang", Era.Mountains },
            { "FreezeGland", Era.Mountains }, { "Onion", Era.Mountains },
            // Plains.
            { "BlackMetal", Era.Plains }, { "Tar", Era.Plains }, { "LinenThread", Era.Plains },
            { "Needle", Era.Plains }, { "LoxPelt", Era.Plains }, { "Barley", Era.Plains }, { "Flax", Era.Plains },
            { "Cloudberry", Era.Plains },
            // Mistlands.
            { "BlackMarble", Era.Mistlands }, { "YggdrasilWood", Era.Mistlands },
            { "Eitr", Era.Mistlands },
            { "BlackCore", Era.Mistlands }, { "ScaleHide", Era.Mistlands }, { "Carapace", Era.Mistlands },
            { "JuteRed", Era.Mistlands }, { "JuteBlue", Era.Mistlands },
            { "MechanicalSpring", Era.Mistlands }, { "Softtissue", Era.Mistlands },
            // Ashlands.
            { "Blackwood", Era.Ashlands }, { "Grausten", Era.Ashlands }, { "FlametalNew", Era.Ashlands },
            { "Flametal", Era.Ashlands }, { "CharredBone", Era.Ashlands },
            { "AskHide", Era.Ashlands }, { "Charredskull", Era.Ashlands },
            { "CharcoalResin", Era.Ashlands }, { "CelestialFeather", Era.Ashlands }, { "MoltenCore", Era.Ashlands },
            // Deep North.
            { "Frostwood", Era.DeepNorth }, { "Gold", Era.DeepNorth }, { "NornThread", Era.DeepNorth },
            { "MooseHide", Era.DeepNorth }, { "Ice", Era.DeepNorth }, { "FrostCore", Era.DeepNorth },
        };

        /// <summary>Station id to the era in which the progression builds it.</summary>
        private static readonly Dictionary<string, Era> s_stations = new Dictionary<string, Era>(StringComparer.OrdinalIgnoreCase)
        {
            { "piece_workbench", Era.Meadows },
            { "forge", Era.BlackForest },
            { "piece_stonecutter", Era.Swamp },
            { "piece_artisanstation", Era.Plains },
            { "blackforge", Era.Mistlands },
            { "piece_magetable", Era.Mistlands },
        };

        /// <summary>The era each level's band first and last asks for, by level; level 0 has none.</summary>
        private static readonly Era[] s_bandFirst = { Era.None, Era.Meadows, Era.BlackForest, Era.Mountains, Era.Mistlands, Era.Ashlands };
        /// <summary>
        /// Both arrays have six entries, one per level from 0 to 5, and are indexed by the level
        /// after HutLevels.Clamp. For example, level 2's band runs from the Black Forest to the
        /// Swamp.
        /// </summary>
        private static readonly Era[] s_bandLast = { Era.None, Era.Meadows, Era.Swamp, Era.Plains, Era.Mistlands, Era.Ashlands };

        /// <summary>Classify one item by its id (case-insensitive).</summary>
        public static Era OfItem(string item)
        {
            // OrdinalIgnoreCase means "wood" and "WOOD" both classify as Meadows. A null id
            // returns None without reaching TryGetValue, which throws on a null key.
            return item != null && s_items.TryGetValue(item, out var era) ? era : Era.None;
        }

        /// <summary>Classify one station by its prefab id.</summary>
        public static Era OfStation(string station)
        {
            return station != null && s_stations.TryGetValue(station, out var era) ? era : Era.None;
        }

        /// <summary>
        /// Which era a piece belongs to: the later of its build station's era and its
        /// materials' eras.
        /// </summary>
        public static Era OfPiece(PieceCost cost)
        {
            // Starting from the station's era means a piece built at the forge from Meadows wood
            // still ranks Black Forest. A material that is not in the table can never lower the
            // result.
            var era = OfStation(cost.Station);
            foreach (var mat in cost.Materials)
            {
                var e = OfItem(mat);
                if (e > era)
                {
                    era = e;
                }
            }

            return era;
        }

        /// <summary>Which era a level opens in: the era its band first asks for.</summary>
        public static Era Opens(int level)
        {
            return BandFirst(level);
        }

        /// <summary>The era the level's band first asks for.</summary>
        public static Era BandFirst(int level)
        {
            // Opens and BandFirst give the same value. The level is clamped first so any int can
            // index the array.
            return s_bandFirst[HutLevels.Clamp(level)];
        }

        /// <summary>The era the level's band last asks for.</summary>
        public static Era BandLast(int level)
        {
            return s_bandLast[HutLevels.Clamp(level)];
        }

        /// <summary>
        /// The authoring warning for a level's design whose pieces all belong to eras before the
        /// one the level opens in, or null when there is none to give (level 1 and below, or no
        /// piece with an era).
        /// </summary>
        public static string Warning(int level, IEnumerable<PieceCost> pieces)
        {
            level = HutLevels.Clamp(level);
            // Level 0 opens in no era and level 1 opens in the Meadows, the first era in the item
            // table, so neither level is checked.
            if (level <= 1)
            {
                return null;
            }

            var saysIndex = Opens(level);
            var usedIndex = 0;
            foreach (var p in pieces)
            {
                // Each piece's era is cast to int, so usedIndex ends up holding the latest era
                // across all pieces. It stays 0 when no piece ranks above that, and then no
                // warning is given.
                usedIndex = Math.Max(usedIndex, (int)OfPiece(p));
            }

            // Example: a level-3 design opens in the Mountains. If its latest piece uses Swamp
            // iron, the Swamp ranks before the Mountains and the warning names the Mountains. A
            // single Mountains or Plains material anywhere in the design silences it.
            if (usedIndex == 0 || usedIndex >= (int)saysIndex)
            {
                return null;
            }

            return $"this level-{level} design uses nothing from {Name(saysIndex)}, so it can be built " +
                   "before that progression (saved anyway).";
        }

        /// <summary>The era's name for the authoring warnings.</summary>
        public static string Name(Era era)
        {
            // Era.None and any value not listed fall through to "no era".
            switch (era)
            {
                case Era.Meadows:
                    return "the Meadows";
                case Era.BlackForest:
                    return "the Black Forest";
                case Era.Swamp:
                    return "the Swamp";
                case Era.Mountains:
                    return "the Mountains";
                case Era.Plains:
                    return "the Plains";
                case Era.Mistlands:
                    return "the Mistlands";
                case Era.Ashlands:
                    return "the Ashlands";
                case Era.DeepNorth:
                    return "the Deep North";
                default:
                    return "no era";
            }
        }
    }
}
