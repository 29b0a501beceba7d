/*
 * Holds the name of every config section and key as a string constant, and lists each of them
 * exactly once in the read-only array All. Nothing here ties a key to a section: a section name
 * and a key name are both plain strings, and the pairing is made only where they are used. Most
 * values equal the constant's own name; the section values with spaces and a few keys noted below
 * are the exceptions. A name added here does not appear in All until it is also written into that
 * array.
 */
using System.Collections.Generic;

namespace VikingColonies.Core
{
    /// <summary>
    /// The names of every config section and key — the one list the settings are read from.
    /// </summary>
    public static class ConfigNames
    {
        /// <summary>
        /// Section values can contain a space, as "Town Hall" does, so a lookup must use the exact
        /// stored string and not the constant's identifier.
        /// </summary>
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
        /// <summary>
        /// The value is "Scale", not "WindowScale"; it sits beside WindowsSection in the
        /// declarations, but nothing here binds it to that section.
        /// </summary>
        public const string WindowScale = "Scale";
        public const string CourierSection = "Courier";
        /// <summary>
        /// Carry and CarryPerLevel are key names placed among the section names; CarryCapacity
        /// further down is a separate key with a different value, so the three must not be mixed
        /// up.
        /// </summary>
        public const string Carry = "Carry";
        public const string CarryPerLevel = "CarryPerLevel";
        public const string GuardsSection = "Guards";
        /// <summary>
        /// WoodCost and StoneCost begin the long run of key names. Sections and keys share one flat
        /// set of constants, and apart from WindowScale, Carry and CarryPerLevel above, the Section
        /// suffix is what separates section names from key names.
        /// </summary>
        public const string WoodCost = "WoodCost";
        public const string StoneCost = "StoneCost";
        public const string StartingCitizens = "StartingCitizens";
        public const string ColonyRadius = "ColonyRadius";
        public const string WorkRadius = "WorkRadius";
        public const string CarryCapacity = "CarryCapacity";
        public const string Replant = "Replant";
        public const string ReplantNeedsCultivator = "ReplantNeedsCultivator";
        public const string LearningRate = "LearningRate";
        public const string Reach = "Reach";
        public const string SecondsPerPiece = "SecondsPerPiece";
        public const string RaiseKey = "RaiseKey";
        public const string LowerKey = "LowerKey";
        public const string CreativeMode = "CreativeMode";
        /// <summary>
        /// Both values drop the Creative prefix and read "LevelUpKey" and "LevelDownKey", so the
        /// stored key differs from the constant's identifier.
        /// </summary>
        public const string CreativeLevelUpKey = "LevelUpKey";
        public const string CreativeLevelDownKey = "LevelDownKey";
        public const string CommandFile = "CommandFile";
        public const string RadiusPerLevel = "RadiusPerLevel";
        public const string RowsPerLevel = "RowsPerLevel";
        public const string SkipIntro = "SkipIntro";
        public const string AutoStartCharacter = "AutoStartCharacter";
        public const string AutoStartWorld = "AutoStartWorld";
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
        /// <summary>
        /// Levels, the two settler counts and the cost keys form one group; the costs are named for
        /// levels 2 to 5 only, and no Level1Cost name exists.
        /// </summary>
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
        public const string EveningGathering = "EveningGathering";
        public const string SleepInBeds = "SleepInBeds";
        public const string TendFires = "TendFires";
        public const string CarryToStock = "CarryToStock";
        public const string LeaveTreesNearBuildings = "LeaveTreesNearBuildings";
        public const string NewcomersWalkIn = "NewcomersWalkIn";
        /// <summary>
        /// FallenReturn and FallenReturnDays are also the last two entries of All, after
        /// MemorialSection, even though they are declared before the last constants here.
        /// </summary>
        public const string FallenReturn = "FallenReturn";
        public const string FallenReturnDays = "FallenReturnDays";
        public const string CallingBonus = "CallingBonus";
        public const string Mood = "Mood";
        public const string MaxReach = "MaxReach";
        /// <summary>
        /// Enabled is a bare key with no section in its name; the section it is read under is
        /// chosen wherever the name is used.
        /// </summary>
        public const string Enabled = "Enabled";
        public const string ChaseBeyondPatrol = "ChaseBeyondPatrol";
        public const string RetreatHealth = "RetreatHealth";
        public const string HelpRadius = "HelpRadius";
        public const string LoadBallistas = "LoadBallistas";
        /// <summary>
        /// StopsSpawns ends the declarations, but All follows its own order, which is not this
        /// declaration order, so any code that reads All by position depends on that array alone.
        /// </summary>
        public const string StopsSpawns = "StopsSpawns";

        /// <summary>Every section and key name, in the order they were introduced.</summary>
        public static readonly IReadOnlyList<string> All = new[]
        {
            TownHallSection, ColonySection, LumberjackHutSection, LumberjackSection,
            BuilderHutSection, BuilderSection, WoodCost, StoneCost, StartingCitizens,
            ColonyRadius, WorkRadius, CarryCapacity, Replant, ReplantNeedsCultivator,
            LearningRate, Reach, SecondsPerPiece, PlacingSection, RaiseKey, LowerKey,
            DeveloperSection, CommandFile, SkipIntro, AutoStartCharacter, AutoStartWorld,
            StorageSection, RadiusPerLevel, RowsPerLevel, MessagesSection,
            SettlersSafeFromTrees, DeathMessage, SettlersGoIndoorsAtNight,
            SettlersShelterInRaids, SettlersFightBack, TownHallGraceDays, LonghouseSection,
            SettlersEat, HungryWorkSpeed, NewcomersPerDay, NewcomerFood, MaxSettlers,
            ForagerHutSection, ForagerSection, VerboseLog, HuginTips, AskForFeedback,
            WordsAboveHeads, FarmSection, FarmerSection, RebuildMissingPieces, FreeTime,
            SmallTalk, EveningGathering, SleepInBeds, TendFires, CarryToStock,
            LeaveTreesNearBuildings, NewcomersWalkIn, CallingBonus, Mood, FieldSection,
            WatchtowerSection, GuardsSection, MaxReach, Enabled, ChaseBeyondPatrol,
            RetreatHealth, HelpRadius, LoadBallistas, StopsSpawns, Levels,
            SettlersAtLevel1, SettlersPerLevel, Level2Cost, Level3Cost, Level4Cost,
            Level5Cost, BeatenBossesCount, CreativeSection, CreativeMode,
            CreativeLevelUpKey, CreativeLevelDownKey, StorehouseSection, CourierSection,
            Carry, CarryPerLevel, WindowsSection, WindowScale, MemorialSection,
            FallenReturn, FallenReturnDays
        };
    }
}
