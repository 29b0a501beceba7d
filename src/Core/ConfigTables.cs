/*
 * Turns text tables into rows and back. Parse is the single reader: it strips # comments, splits
 * on |, and keeps only lines with the right column count and a name. Merge lays added rows over
 * shipped rows by key; BiomeRows and Biomes apply it to the four-column biome table and decode
 * rows through ReadBiome, which checks names with the caller's callbacks. EncodeForSync packs
 * several named tables into one string. Decode splits that string back at bracketed headers and
 * runs each block through Parse again, using the column count the receiving side knows.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace VikingColonies.Core
{
    /// <summary>
    /// Name strings are held as constants so each is spelled once, and All exposes the names,
    /// sections and keys alike, as one IReadOnlyList.
    /// </summary>
    public static class ConfigNames
    {
        public const string TownHallSection = "Town Hall";
        public const string ColonySection = "Colony";
        public const string LumberjackHutSection = "Lumberjack Hut";
        public const string LumberjackSection = "Lumberjack";
        public const string BuilderHutSection = "Builder Hut";
        public const string LonghouseSection = "Longhouse";
        public const string ForagerHutSection = "Forager Hut";
        public const string ForagerSection = "Forager";
        public const string FarmSection = "Farm";
        public const string FarmerSection = "Farmer";
        public const string FieldSection = "Field";
        public const string BuilderSection = "Builder";
        public const string PlacingSection = "Placing";
        public const string DeveloperSection = "Developer";
        public const string CreativeSection = "Creative";

        public const string StorageSection = "Storage";
        public const string MessagesSection = "Messages";
        public const string WatchtowerSection = "Watchtower";
        public const string StorehouseSection = "Storehouse";
        public const string MemorialSection = "Memorial";
        public const string WindowsSection = "Windows";
        public const string WindowScale = "Scale";
        public const string CourierSection = "Courier";
        public const string MeadHallSection = "Mead Hall";
        public const string CookSection = "Cook";
        public const string MinerHutSection = "Miner Hut";
        public const string SmelterHutSection = "Smelter Hut";
        public const string Carry = "Carry";
        public const string CarryPerLevel = "CarryPerLevel";
        public const string GuardsSection = "Guards";
        public const string AreaSection = "Area";
        public const string MaxSide = "MaxSide";
        public const string MaxDistance = "MaxDistance";

        public const string WoodCost = "WoodCost";
        public const string StoneCost = "StoneCost";
        public const string StartingCitizens = "StartingCitizens";
        public const string ColonyRadius = "ColonyRadius";
        public const string WorkRadius = "WorkRadius";
        public const string CarryCapacity = "CarryCapacity";
        public const string ReserveDays = "ReserveDays";
        public const string Replant = "Replant";
        public const string ReplantNeedsCultivator = "ReplantNeedsCultivator";
        public const string LearningRate = "LearningRate";
        public const string Reach = "Reach";
        public const string SecondsPerPiece = "SecondsPerPiece";
        public const string RaiseKey = "RaiseKey";
        public const string LowerKey = "LowerKey";
        public const string CreativeMode = "CreativeMode";
        public const string CreativeLevelUpKey = "LevelUpKey";
        public const string CreativeLevelDownKey = "LevelDownKey";
        public const string CommandFile = "CommandFile";

        public const string RadiusPerLevel = "RadiusPerLevel";
        public const string RowsPerLevel = "RowsPerLevel";
        public const string SkipIntro = "SkipIntro";
        public const string AutoStartCharacter = "AutoStartCharacter";
        public const string AutoStartWorld = "AutoStartWorld";
        public const string TestFrameCap = "TestFrameCap";
        public const string SettlersSafeFromTrees = "SettlersSafeFromTrees";
        public const string DeathMessage = "DeathMessage";
        public const string SettlersGoIndoorsAtNight = "SettlersGoIndoorsAtNight";
        public const string SettlersShelterInRaids = "SettlersShelterInRaids";
        public const string SettlersFightBack = "SettlersFightBack";
        public const string TownHallGraceDays = "TownHallGraceDays";
        public const string SettlersEat = "SettlersEat";
        public const string HungryWorkSpeed = "HungryWorkSpeed";
        public const string NewcomersPerDay = "NewcomersPerDay";
        public const string NewcomerFood = "NewcomerFood";
        public const string MaxSettlers = "MaxSettlers";

        public const string Levels = "Levels";
        public const string SettlersAtLevel1 = "SettlersAtLevel1";
        public const string SettlersPerLevel = "SettlersPerLevel";
        public const string Level2Cost = "Level2Cost";
        public const string Level3Cost = "Level3Cost";
        public const string Level4Cost = "Level4Cost";
        public const string Level5Cost = "Level5Cost";
        public const string BeatenBossesCount = "BeatenBossesCount";
        public const string VerboseLog = "VerboseLog";
        public const string HuginTips = "HuginTips";
        public const string AskForFeedback = "AskForFeedback";
        public const string WordsAboveHeads = "WordsAboveHeads";
        public const string RebuildMissingPieces = "RebuildMissingPieces";
        public const string FreeTime = "FreeTime";
        public const string SmallTalk = "SmallTalk";
        public const string Language = "Language";
        public const string GearWear = "GearWear";
        public const string EveningGathering = "EveningGathering";
        public const string Yule = "Yule";
        public const string Pastimes = "Pastimes";
        public const string SleepInBeds = "SleepInBeds";
        public const string TendFires = "TendFires";
        public const string CarryToStock = "CarryToStock";
        public const string LeaveTreesNearBuildings = "LeaveTreesNearBuildings";
        public const string NewcomersWalkIn = "NewcomersWalkIn";
        public const string FallenReturn = "FallenReturn";
        public const string FallenReturnDays = "FallenReturnDays";
        public const string CallingBonus = "CallingBonus";
        public const string Mood = "Mood";
        public const string MaxReach = "MaxReach";
        public const string Enabled = "Enabled";
        public const string ChaseBeyondPatrol = "ChaseBeyondPatrol";
        public const string RetreatHealth = "RetreatHealth";
        public const string HelpRadius = "HelpRadius";
        public const string LoadBallistas = "LoadBallistas";
        public const string StopsSpawns = "StopsSpawns";
        public const string SettingsUpdate = "SettingsUpdate";
        public static readonly IReadOnlyList<string> All = new[]
        {
            TownHallSection, ColonySection, LumberjackHutSection, LumberjackSection,
            BuilderHutSection, BuilderSection, WoodCost, StoneCost, StartingCitizens, ColonyRadius,
            WorkRadius, CarryCapacity, Replant, ReplantNeedsCultivator, LearningRate, Reach, SecondsPerPiece,
            PlacingSection, RaiseKey, LowerKey, DeveloperSection, CommandFile,
            SkipIntro, AutoStartCharacter, AutoStartWorld, TestFrameCap,
            StorageSection, RadiusPerLevel, RowsPerLevel, MessagesSection,
            SettlersSafeFromTrees, DeathMessage, SettlersGoIndoorsAtNight, SettlersShelterInRaids, SettlersFightBack,
            TownHallGraceDays,
            LonghouseSection, SettlersEat, HungryWorkSpeed, NewcomersPerDay, NewcomerFood, MaxSettlers,
            ForagerHutSection, ForagerSection, VerboseLog,
            HuginTips, AskForFeedback, WordsAboveHeads,
            FarmSection, FarmerSection, RebuildMissingPieces, FreeTime, Pastimes, SmallTalk, EveningGathering, Yule, SleepInBeds, TendFires,
            CarryToStock, LeaveTreesNearBuildings, NewcomersWalkIn,
            CallingBonus,
            Mood,
            FieldSection, WatchtowerSection, GuardsSection,
            MaxReach, Enabled, ChaseBeyondPatrol, RetreatHealth, HelpRadius, LoadBallistas, StopsSpawns,
            Levels, SettlersAtLevel1, SettlersPerLevel,
            Level2Cost, Level3Cost, Level4Cost, Level5Cost,
            BeatenBossesCount,
            CreativeSection, CreativeMode, CreativeLevelUpKey, CreativeLevelDownKey,
            StorehouseSection, CourierSection,
            Carry, CarryPerLevel,
            MeadHallSection, CookSection, ReserveDays, MinerHutSection, SmelterHutSection,
            WindowsSection, WindowScale, MemorialSection,
            FallenReturn, FallenReturnDays,
            Language,
            GearWear,
            SettingsUpdate,
            AreaSection, MaxSide, MaxDistance
        };
    }

    /// <summary>
    /// Reads the mod's tables. Every table is one line per row: the name first, then the other
    /// columns after it, separated by <c>|</c>. Everything past a <c>#</c> is ignored, and a line that
    /// fits no table is skipped with a warning instead of ending the read.
    /// </summary>
    public static class ConfigTables
    {
        /// <summary>Every row of a table, with <paramref name="columns"/> the number of columns a row
        /// needs, its name included. A row that fits no table is skipped with <paramref name="warn"/> rather
        /// than ending the read.</summary>
        public static List<string[]> Parse(string text, int columns, Action<string> warn)
        {
            var rows = new List<string[]>();
            // Lines are split on \n only; a trailing \r from Windows line ends is removed by the
            // Trim below. Null text reads as empty and gives no rows.
            var lines = (text ?? "").Split('\n');
            for (var n = 0; n < lines.Length; n++)
            {
                var line = lines[n];
                // Everything from the first # is cut before splitting, so no cell can contain #,
                // and a line holding only a comment becomes empty and is skipped without a
                // warning.
                var hash = line.IndexOf('#');
                if (hash >= 0) { line = line.Substring(0, hash); }
                line = line.Trim();
                if (line.Length == 0) { continue; }
                // Each cell is trimmed and empty cells still count: "Oak | a | 3 | 2 # note" gives
                // four cells, and "Oak||3|2" also gives four, the second of them empty.
                var cells = line.Split('|').Select(c => c.Trim()).ToArray();
                if (cells.Length != columns)
                {
                    // n + 1 counts every line of the text, blank and comment lines included, so
                    // the number matches the line in the file.
                    if (warn != null) { warn("Table line " + (n + 1) + ": " + cells.Length + " columns where " + columns + " are needed, skipped: " + line); }
                    continue;
                }
                if (cells[0].Length == 0)
                {
                    if (warn != null) { warn("Table line " + (n + 1) + ": no name in its first column, skipped: " + line); }
                    continue;
                }
                rows.Add(cells);
            }
            return rows;
        }

        /// <summary>
        /// The shipped rows with the added ones laid over them: an added row with the same
        /// <paramref name="keyColumns"/> first columns as a shipped row replaces it, any other is
        /// appended. <paramref name="accept"/>, when given, leaves out added rows it rejects.
        /// </summary>
        public static List<string[]> Merge(List<string[]> shipped, List<string[]> added, int keyColumns = 1, Func<string[], bool> accept = null)
        {
            // The rows go into a new list over the same row arrays, so the shipped list itself is
            // never reordered or grown.
            var rows = new List<string[]>(shipped ?? new List<string[]>());
            foreach (var row in added ?? new List<string[]>())
            {
                // The filter applies only to added rows; shipped rows are kept as they are.
                if (accept != null && !accept(row)) { continue; }
                // A replacement keeps the shipped row's position, and new keys go to the end. When
                // two added rows share a key, the first is placed and the second replaces it, so
                // the last one wins.
                var at = rows.FindIndex(r => SameKey(r, row, keyColumns));
                if (at >= 0) { rows[at] = row; } else { rows.Add(row); }
            }
            return rows;
        }

        /// <summary>The biome table: the shipped rows with the added rows the game can use laid over
        /// them.</summary>
        public static List<string[]> BiomeRows(string shippedText, string addedText,
                                               Func<string, bool> biomeExists,
                                               Func<string, bool> keyKnown, Action<string> warn)
        {
            // Both texts are read as four-column tables. An added row that ReadBiome rejects is
            // left out of the merge, so the shipped row with the same name stays in force instead
            // of being removed. Shipped rows are not checked here; Biomes decodes them and warns
            // about bad ones.
            return Merge(Parse(shippedText, 4, warn), Parse(addedText, 4, warn), 1,
                row => ReadBiome(row, biomeExists, keyKnown, warn) != null);
        }

        /// <summary>Every row of a biome table that the game can use, decoded; the others are left out
        /// with a warning.</summary>
        public static List<BiomeRow> Biomes(List<string[]> rows,
                                            Func<string, bool> biomeExists,
                                            Func<string, bool> keyKnown, Action<string> warn)
        {
            // Given the rows from BiomeRows, an added row rejected there has already been warned
            // about, but a bad shipped row is warned about only here.
            return rows.Select(row => ReadBiome(row, biomeExists, keyKnown, warn))
                       .Where(b => b != null)
                       .ToList();
        }

        private static BiomeRow ReadBiome(string[] row, Func<string, bool> biomeExists,
                                          Func<string, bool> keyKnown, Action<string> warn)
        {
            // This relies on the row having four cells, which Parse guarantees for biome tables.
            if (!biomeExists(row[0]))
            {
                if (warn != null) { warn("Biomes table: the game has no biome " + row[0] + ", row skipped"); }
                return null;
            }
            // The literal "always", matched case-sensitively, is accepted without asking keyKnown;
            // any other value must be a key the callback knows.
            if (row[1] != "always" && !keyKnown(row[1]))
            {
                if (warn != null) { warn("Biomes table: no such world key as " + row[1] + ", row " + row[0] + " skipped"); }
                return null;
            }
            int weight, packs;
            // Weight must be a whole number from 1 to 5 inclusive, while packs may be any whole
            // number, zero or negative included. Example: a weight of "3" passes, but "6" or "2.5"
            // rejects the row.
            if (!Whole(row[2], out weight) || weight < 1 || weight > 5 || !Whole(row[3], out packs))
            {
                if (warn != null) { warn("Biomes table: a bad number in row " + row[0] + ", skipped"); }
                return null;
            }
            return new BiomeRow(row[0], row[1], weight, packs);
        }

        /// <summary>Whether both rows have the same first <paramref name="keyColumns"/> columns.</summary>
        private static bool SameKey(string[] a, string[] b, int keyColumns)
        {
            for (var i = 0; i < keyColumns; i++)
            {
                // String == is ordinal and case-sensitive, so "Oak" and "oak" are different keys,
                // and a row shorter than the key never matches.
                if (i >= a.Length || i >= b.Length || a[i] != b[i]) { return false; }
            }
            return true;
        }

        /// <summary>
        /// The tables as one string, to send to everyone who joins: each table's name on its own line in
        /// square brackets, then its rows one per line with the columns joined by <c>|</c>.
        /// </summary>
        public static string EncodeForSync(IEnumerable<KeyValuePair<string, List<string[]>>> tables)
        {
            var text = new StringBuilder();
            foreach (var table in tables)
            {
                // No escaping is done: this relies on the cells having come through Parse, which
                // leaves no \n, | or # inside a cell, so Decode reads the text back cell for cell.
                // A table with no rows still writes its header.
                text.Append('[').Append(table.Key).Append("]\n");
                foreach (var row in table.Value)
                {
                    text.Append(string.Join("|", row)).Append('\n');
                }
            }
            return text.ToString();
        }

        /// <summary>
        /// The tables from <see cref="EncodeForSync"/>, read the same way the files are: the named tables
        /// only, under their own names. A table the receiving side has no name for is left out with a
        /// warning.
        /// </summary>
        public static Dictionary<string, List<string[]>> Decode(string text, Func<string, int> columnsOf, Action<string> warn)
        {
            var tables = new Dictionary<string, List<string[]>>(StringComparer.Ordinal);
            string name = null;
            var lines = new StringBuilder();
            // Lines collect under the latest header and are parsed only when the next header or
            // the end of the text closes the block, because the column count depends on the
            // table's name.
            foreach (var raw in (text ?? "").Split('\n'))
            {
                var line = raw.Trim();
                if (line.Length == 0) { continue; }
                // A line counts as a header only when it is longer than two characters, bracketed
                // and free of |, so a row with more than one column is never taken for one.
                if (IsHeader(line))
                {
                    // The previous block is closed before the name switches; a header naming a
                    // table already read replaces that table's rows.
                    Finish(tables, name, lines, columnsOf, warn);
                    name = line.Substring(1, line.Length - 2);
                    lines.Clear();
                    continue;
                }
                if (name == null)
                {
                    if (warn != null) { warn("Tables from the server: a row before any table, skipped"); }
                    continue;
                }
                lines.Append(line).Append('\n');
            }
            // The last block has no header after it, so it is closed here.
            Finish(tables, name, lines, columnsOf, warn);
            return tables;
        }

        private static void Finish(Dictionary<string, List<string[]>> tables, string name,
                                   StringBuilder lines, Func<string, int> columnsOf, Action<string> warn)
        {
            if (name == null) { return; }
            // columnsOf answers 0 or less for a name this side does not know; the whole block is
            // then dropped with one warning rather than one per row.
            var columns = columnsOf(name);
            if (columns <= 0)
            {
                if (warn != null) { warn("Tables from the server: no table called " + name + " here, left out"); }
                return;
            }
            // Line numbers in Parse's warnings here count from the first row after the block's
            // header, not from the start of the whole text.
            tables[name] = Parse(lines.ToString(), columns, warn);
        }

        private static bool IsHeader(string line)
        {
            return line.Length > 2 && line[0] == '[' && line[line.Length - 1] == ']'
                && line.IndexOf('|') < 0;
        }

        private static bool Whole(string text, out int value)
        {
            // With the invariant culture and NumberStyles.Integer, surrounding spaces and a
            // leading sign are allowed, but thousands separators and decimals are not.
            return int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out value);
        }
    }
}
