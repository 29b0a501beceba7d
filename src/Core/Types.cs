using System;
using System.Linq;

namespace VikingColonies.Core
{
    /// <summary>
    /// What one piece of a hut's plan costs to make: the crafting station it is made at and
    /// every material it takes.
    /// </summary>
    public sealed class PieceCost
    {
        public PieceCost(string station, System.Collections.Generic.IEnumerable<string> materials)
        {
            Station = station ?? "";
            Materials = materials != null ? new System.Collections.Generic.List<string>(materials)
                                          : new System.Collections.Generic.List<string>();
        }
        public string Station { get; }
        public System.Collections.Generic.IReadOnlyList<string> Materials { get; }
    }

    public static class EraTable
    {
        private static readonly System.Collections.Generic.Dictionary<string, Era> s_items =
            new System.Collections.Generic.Dictionary<string, Era>(System.StringComparer.OrdinalIgnoreCase)
        {
            // meadows
            { "Wood", Era.Meadows }, { "Stone", Era.Meadows }, { "Flint", Era.Meadows },
            { "Resin", Era.Meadows }, { "LeatherScraps", Era.Meadows }, { "DeerHide", Era.Meadows },
            { "Raspberry", Era.Meadows }, { "Dandelion", Era.Meadows }, { "Feathers", Era.Meadows },
            { "Honey", Era.Meadows },
            // black forest
            { "RoundLog", Era.BlackForest }, { "FineWood", Era.BlackForest }, { "Copper", Era.BlackForest },
            { "Tin", Era.BlackForest }, { "Bronze", Era.BlackForest }, { "BronzeNails", Era.BlackForest },
            { "GreydwarfEye", Era.BlackForest }, { "Coal", Era.BlackForest }, { "SurtlingCore", Era.BlackForest },
            { "Thistle", Era.BlackForest }, { "Blueberries", Era.BlackForest }, { "TrollHide", Era.BlackForest },
            { "BoneFragments", Era.BlackForest },
            // swamp
            { "Iron", Era.Swamp }, { "IronNails", Era.Swamp }, { "ElderBark", Era.Swamp }, { "Guck", Era.Swamp },
            { "Chain", Era.Swamp }, { "Bloodbag", Era.Swamp }, { "Ooze", Era.Swamp }, { "WitheredBone", Era.Swamp },
            { "Turnip", Era.Swamp },
            // mountains
            { "Silver", Era.Mountains }, { "Obsidian", Era.Mountains }, { "Crystal", Era.Mountains },
            { "WolfPelt", Era.Mountains }, { "WolfClaw", Era.Mountains }, { "WolfFang", Era.Mountains },
            { "FreezeGland", Era.Mountains }, { "Onion", Era.Mountains },
            // plains
            { "BlackMetal", Era.Plains }, { "Tar", Era.Plains }, { "LinenThread", Era.Plains },
            { "Needle", Era.Plains }, { "LoxPelt", Era.Plains }, { "Barley", Era.Plains }, { "Flax", Era.Plains },
            { "Cloudberry", Era.Plains },
            // mistlands
            { "BlackMarble", Era.Mistlands }, { "YggdrasilWood", Era.Mistlands }, { "Eitr", Era.Mistlands },
            { "BlackCore", Era.Mistlands }, { "ScaleHide", Era.Mistlands }, { "Carapace", Era.Mistlands },
            { "JuteRed", Era.Mistlands }, { "JuteBlue", Era.Mistlands }, { "MechanicalSpring", Era.Mistlands },
            { "Softtissue", Era.Mistlands },
            // ashlands
            { "Blackwood", Era.Ashlands }, { "Grausten", Era.Ashlands }, { "FlametalNew", Era.Ashlands },
            { "Flametal", Era.Ashlands }, { "CharredBone", Era.Ashlands }, { "AskHide", Era.Ashlands },
            { "Charredskull", Era.Ashlands }, { "CharcoalResin", Era.Ashlands },
            { "CelestialFeather", Era.Ashlands }, { "MoltenCore", Era.Ashlands },
            // deep north
            { "Frostwood", Era.DeepNorth }, { "Gold", Era.DeepNorth }, { "NornThread", Era.DeepNorth },
            { "MooseHide", Era.DeepNorth }, { "Ice", Era.DeepNorth }, { "FrostCore", Era.DeepNorth },
        };

        private static readonly System.Collections.Generic.Dictionary<string, Era> s_stations =
            new System.Collections.Generic.Dictionary<string, Era>(System.StringComparer.OrdinalIgnoreCase)
        {
            { "piece_workbench", Era.Meadows },     { "forge", Era.BlackForest },
            { "piece_stonecutter", Era.Swamp },     { "piece_artisanstation", Era.Plains },
            { "blackforge", Era.Mistlands },        { "piece_magetable", Era.Mistlands },
        };

        public static Era OfItem(string item)
        {
            Era e;
            return item != null && s_items.TryGetValue(item, out e) ? e : Era.None;
        }

        public static Era OfStation(string station)
        {
            Era e;
            return station != null && s_stations.TryGetValue(station, out e) ? e : Era.None;
        }

        /// <summary>Where a piece begins to make sense: the latest of its station and everything it puts in.</summary>
        public static Era OfPiece(PieceCost cost)
        {
            // Takes the latest era of the station and every material. Unknown names count as None,
            // which never raises the era.
            var era = OfStation(cost.Station);
            foreach (var item in cost.Materials)
            {
                var e = OfItem(item);
                if (e > era) era = e;
            }
            return era;
        }

        /// <summary>The first era of a hut's own level band.</summary>
        public static Era BandFirst(int level) => s_bandFirst[HutLevels.Clamp(level)];
        public static Era BandLast(int level) => s_bandLast[HutLevels.Clamp(level)];

        /// <summary>
        /// Where a hut can begin to make sense: its own band's first era.
        /// </summary>
        public static Era Opens(int level) => BandFirst(level);

        /// <summary>
        /// A warning where a level asks for less from a later era than its design would suggest,
        /// or null where it does not; always null at level 1.
        /// </summary>
        public static string Warning(int level, System.Collections.Generic.IEnumerable<PieceCost> pieces)
        {
            level = HutLevels.Clamp(level);
            if (level <= 1) return null;
            var opens = Opens(level);
            int most = 0;
            // most stays 0 when no piece uses anything with an era, and then no warning is given.
            foreach (var p in pieces) most = Math.Max(most, (int)OfPiece(p));
            if (most == 0 || most >= (int)opens) return null;
            return $"this level-{level} design uses nothing from {Name(opens)}, so it can be built before that progression (saved anyway).";
        }

        public static string Name(Era era)
        {
            switch (era)
            {
                case Era.Meadows: return "the Meadows";
                case Era.BlackForest: return "the Black Forest";
                case Era.Swamp: return "the Swamp";
                case Era.Mountains: return "the Mountains";
                case Era.Plains: return "the Plains";
                case Era.Mistlands: return "the Mistlands";
                case Era.Ashlands: return "the Ashlands";
                case Era.DeepNorth: return "the Deep North";
                default: return "no era";
            }
        }

        /// <summary>
        /// Indexed by the clamped hut level, with index 0 unused as None. A level's band runs from
        /// its first entry to its last, for example level 3 runs from the Mountains to the Plains.
        /// </summary>
        private static readonly Era[] s_bandFirst = { Era.None, Era.Meadows, Era.BlackForest, Era.Mountains, Era.Mistlands, Era.Ashlands };
        private static readonly Era[] s_bandLast = { Era.None, Era.Meadows, Era.Swamp, Era.Plains, Era.Mistlands, Era.Ashlands };
    }

    /// <summary>
    /// Spacing for repeated work: a short pause before the first retry, doubling up to a
    /// minute — so a design the game keeps refusing costs the frame rate a handful of
    /// checks a minute rather than a check every frame.
    /// </summary>
    public sealed class ErrorBackoff
    {
        /// <summary>The first pause — short, so an ordinary problem is retried almost at once.</summary>
        public const float FirstPause = 5f;

        /// <summary>The longest pause — a problem that will not be fixed is not asked about more than this often.</summary>
        public const float MaxPause = 60f;

        public const float CalmAfter = 60f;

        /// <summary>How often a long string of mistakes is reported — in one line, not one a time.</summary>
        public const float ReportEvery = 60f;

        private float _pauseUntil = float.NegativeInfinity, _nextPause = FirstPause, _lastReport = float.NegativeInfinity;
        private int _unreported;

        /// <summary>How long was waited after the last slip.</summary>
        public float LastPause { get; private set; }

        /// <summary>Whether another attempt should wait, at <paramref name="now"/>.</summary>
        public bool Paused(float now) => now < _pauseUntil;

        /// <summary>
        /// Records a slip at <paramref name="now"/> and says how long to wait before trying again.
        /// Once a minute it also says how many slips went unreported since the last time it did,
        /// so a string of the same error is reported as a count.
        /// </summary>
        public int Fail(float now)
        {
            // More than CalmAfter seconds since the last pause ended resets the pause to its
            // shortest, so an old streak does not slow a new one.
            if (now - _pauseUntil > CalmAfter) _nextPause = FirstPause;
            LastPause = _nextPause;
            _pauseUntil = now + LastPause;
            // Pauses run 5, 10, 20, 40, 60, 60 seconds.
            _nextPause = Math.Min(MaxPause, _nextPause * 2f);
            _unreported++;
            // 0 means keep quiet. Otherwise it returns the count since the last report, which
            // includes this slip, so the first slip is always reported as 1.
            if (now - _lastReport < ReportEvery) return 0;
            _lastReport = now;
            int report = _unreported;
            _unreported = 0;
            return report;
        }
    }

    /// <summary>
    /// One colonist this story has lost — her name, what she was, and what the story says
    /// killed her.
    /// </summary>
    public sealed class FallenLine
    {
        public int Day;

        /// <summary>
        /// What the game keeps to know it is the same settler. Empty where a line was remembered
        /// before settlers knew any id at all, or where the body could not be seen to carry one.
        /// </summary>
        public string Id = "";
        public string Name = "";
        public string Job = "";
        public string Cause = "";
        public string CauseArg = "";
        public string Record = "";

        public const int NotBack = -1;

        /// <summary>
        /// Without an id, name and day stand in as the key, written without culture so the key
        /// reads the same in any locale. Two settlers of the same name lost on the same day share
        /// one key.
        /// </summary>
        public string Key => Id != null && Id.Length > 0 ? Id : "saga:" + Name + "@" + Day.ToString(System.Globalization.CultureInfo.InvariantCulture);
        internal FallenLine Copy(bool withRecord) => new FallenLine { Id = Id, Name = Name, Job = Job, Day = Day, Cause = Cause, CauseArg = CauseArg, Record = withRecord ? Record : "", BackDay = BackDay };

        /// <summary>NotBack until the game brings her back: the day she came back.</summary>
        public int BackDay = NotBack;

        /// <summary>Whether she came back at all.</summary>
        public bool Returned => BackDay >= 0;
    }
}
