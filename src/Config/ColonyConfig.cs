/*
 * Declares the mod's settings and binds them to a BepInEx ConfigFile through Jotunn's BindConfig
 * extension. Each setting gets a section, key, default, description and, for numbers, an
 * AcceptableValueRange. Entries bound with synced: true follow the server's value, while those
 * with synced: false stay each player's own. Most settings are public static ConfigEntry fields,
 * and each stays null until Bind runs, so Bind must be called with the plugin's ConfigFile before
 * any field is read. The four camp level costs are kept in a private array instead, and
 * HallLevelCost maps a level number onto that array.
 */
using BepInEx;
using BepInEx.Configuration;
using Jotunn.Extensions;
using UnityEngine;
using VikingColonies.Core;

namespace VikingColonies.Config
{
    /// <summary>
    /// The class has no instance state and no static constructor, so nothing here gives a field a
    /// value except Bind. Bind assigns every public field once per call. Reading .Value from a
    /// field before that throws a NullReferenceException.
    /// </summary>
    internal static class ColonyConfig
    {
        public static ConfigEntry<bool> VerboseLog;
        public static ConfigEntry<bool> HuginTips;
        public static ConfigEntry<bool> AskForFeedback;
        public static ConfigEntry<bool> WordsAboveHeads;
        public static ConfigEntry<float> WindowScale;
        public static ConfigEntry<bool> SmallTalk;
        public static ConfigEntry<bool> FreeTime;
        public static ConfigEntry<bool> Pastimes;
        public static ConfigEntry<bool> EveningGathering;
        public static ConfigEntry<bool> SleepInBeds;
        public static ConfigEntry<bool> TendFires;
        public static ConfigEntry<bool> CarryToStock;
        public static ConfigEntry<bool> NewcomersWalkIn;
        public static ConfigEntry<bool> FallenReturn;
        /// <summary>
        /// Paired with FallenReturn; going by its description, it counts for nothing while
        /// FallenReturn is off.
        /// </summary>
        public static ConfigEntry<int> FallenReturnDays;
        /// <summary>
        /// A fraction added to work speed, not a multiplier: the default 0.2 reads as 1.2 times as
        /// fast in a settler's own trade.
        /// </summary>
        public static ConfigEntry<float> CallingBonus;
        public static ConfigEntry<bool> Mood;
        public static ConfigEntry<int> HallWoodCost;
        public static ConfigEntry<int> HallStoneCost;
        public static ConfigEntry<int> StartingCitizens;
        public static ConfigEntry<float> ColonyRadius;
        public static ConfigEntry<float> MaxReach;
        public static ConfigEntry<int> WatchtowerWoodCost;
        public static ConfigEntry<bool> GuardsEnabled;
        public static ConfigEntry<float> ChaseBeyondPatrol;
        public static ConfigEntry<float> RetreatHealth;
        public static ConfigEntry<float> HelpRadius;
        public static ConfigEntry<bool> LoadBallistas;
        public static ConfigEntry<bool> TowersStopSpawns;
        public static ConfigEntry<bool> SettlersSafeFromTrees;
        public static ConfigEntry<bool> SettlersGoIndoorsAtNight;
        public static ConfigEntry<bool> SettlersShelterInRaids;
        public static ConfigEntry<bool> SettlersFightBack;
        public static ConfigEntry<int> TownHallGraceDays;
        public static ConfigEntry<bool> SettlersEat;
        public static ConfigEntry<float> HungryWorkSpeed;
        public static ConfigEntry<int> NewcomersPerDay;
        public static ConfigEntry<int> NewcomerFood;
        public static ConfigEntry<int> MaxSettlers;
        public static ConfigEntry<bool> HallLevels;
        public static ConfigEntry<bool> HallBeatenBossesCount;
        public static ConfigEntry<float> HallRadiusPerLevel;
        public static ConfigEntry<int> SettlersAtLevel1;
        public static ConfigEntry<int> SettlersPerLevel;
        /// <summary>
        /// An enum entry, so the file holds one of the DeathMessageStyle names rather than a
        /// number.
        /// </summary>
        public static ConfigEntry<DeathMessageStyle> DeathMessage;
        public static ConfigEntry<int> LumberjackHutWoodCost;
        public static ConfigEntry<int> ForagerHutWoodCost;
        public static ConfigEntry<int> FarmWoodCost;
        public static ConfigEntry<int> StorehouseWoodCost;
        public static ConfigEntry<int> CourierCarry;
        public static ConfigEntry<int> CourierCarryPerLevel;
        public static ConfigEntry<int> FieldWoodCost;
        public static ConfigEntry<int> MemorialStoneCost;
        public static ConfigEntry<int> FarmerCarryCapacity;
        public static ConfigEntry<int> CookCarryCapacity;
        public static ConfigEntry<int> CookReserveDays;
        public static ConfigEntry<float> ForagerWorkRadius;
        public static ConfigEntry<float> ForagerRadiusPerLevel;
        public static ConfigEntry<int> ForagerCarryCapacity;
        public static ConfigEntry<float> WorkRadius;
        public static ConfigEntry<float> RadiusPerLevel;
        public static ConfigEntry<int> RowsPerLevel;
        public static ConfigEntry<int> CarryCapacity;
        public static ConfigEntry<bool> ReplantEnabled;
        public static ConfigEntry<bool> ReplantNeedsCultivator;
        public static ConfigEntry<float> LearningRate;
        public static ConfigEntry<float> LeaveTreesNearBuildings;
        public static ConfigEntry<int> BuilderHutWoodCost;
        public static ConfigEntry<int> LonghouseWoodCost;
        public static ConfigEntry<float> BuilderReach;
        public static ConfigEntry<float> SecondsPerPiece;
        public static ConfigEntry<bool> RebuildMissingPieces;
        public static ConfigEntry<int> BuilderCarryCapacity;
        /// <summary>
        /// Unity KeyCode entries are stored by key name, and like the other keys here they are
        /// bound unsynced, so each player picks their own.
        /// </summary>
        public static ConfigEntry<KeyCode> RaiseHutKey;
        public static ConfigEntry<KeyCode> LowerHutKey;
        public static ConfigEntry<CreativeSetting> CreativeMode;
        public static ConfigEntry<KeyCode> CreativeLevelUpKey;
        public static ConfigEntry<KeyCode> CreativeLevelDownKey;
        public static ConfigEntry<bool> CommandFile;
        public static ConfigEntry<bool> SkipIntro;
        /// <summary>
        /// Both AutoStart strings default to empty, which their descriptions treat as off. They
        /// take no range and are used only together.
        /// </summary>
        public static ConfigEntry<string> AutoStartCharacter;
        public static ConfigEntry<string> AutoStartWorld;
        public static ConfigEntry<int> GearWear;
        public static ConfigEntry<string> Language;
        public static ConfigEntry<int> MeadHallWoodCost;
        public static ConfigEntry<int> AreaWoodCost;
        public static ConfigEntry<int> AreaMaxSide;
        public static ConfigEntry<float> AreaMaxDistance;

        /// <summary>What raising the camp to a level costs, from its chest (empty: none).</summary>
        public static string HallLevelCost(int level)
        {
            // Cost entries start at level 2, so the level is shifted down by two. Level 2 reads
            // index 0 and level 5 reads index 3, while level 1 gives -1 and level 6 gives 4, both
            // outside the array.
            int i = level - 2;
            // An index outside the array, an unbound slot or a null value all give an empty
            // string, which the summary reads as no cost. Before Bind runs the array is empty, so
            // every level gives an empty string instead of throwing.
            return (i >= 0 && i < s_levelCosts.Length && s_levelCosts[i] != null) ? (s_levelCosts[i].Value ?? "") : "";
        }

        /// <summary>
        /// Starts as an empty array instead of null so that HallLevelCost can test Length safely
        /// before Bind has run. Bind replaces it with a four-slot array filled in the same loop.
        /// </summary>
        private static ConfigEntry<string>[] s_levelCosts = new ConfigEntry<string>[0];

        /// <summary>
        /// Each BindConfig call creates the entry with its default when the file lacks it and
        /// otherwise reads the stored value. With an AcceptableValueRange, BepInEx clamps any value
        /// outside the range to the nearest bound, so readers of these fields only see values
        /// within the listed limits. synced: true marks an entry for Jotunn's server-to-client
        /// sync, which is why those descriptions speak of the server's value.
        /// </summary>
        public static void Bind(ConfigFile config)
        {
            // Both camp costs accept 0, so a camp can be raised with no wood or no stone. A file
            // value of 900 is clamped and read back as 500.
            HallWoodCost = config.BindConfig("Town Hall", "WoodCost", 20, "Wood needed to raise a Chieftain's Camp (on a server, the server's).", synced: true, acceptableValues: new AcceptableValueRange<int>(0, 500));
            HallStoneCost = config.BindConfig("Town Hall", "StoneCost", 10, "Stone needed to raise a Chieftain's Camp (on a server, the server's).", synced: true, acceptableValues: new AcceptableValueRange<int>(0, 500));
            HallLevels = config.BindConfig("Town Hall", "Levels", true,
                "The Chieftain's Camp has levels (1-5), each raised by showing it the trophies of the Forsaken met since the level before and paying materials from its chest; each level widens the colony's area, makes room for more settlers and opens the next age of huts (huts go as high as the camp). Off: as before 1.4 (area Colony.ColonyRadius, settlers up to Colony.MaxSettlers, huts limited by the Builder's Hut only).", synced: true);
            // Only meaningful with Levels on, since it changes which trophies count toward the
            // next level.
            HallBeatenBossesCount = config.BindConfig("Town Hall", "BeatenBossesCount", true,
                "A Forsaken this world has already beaten counts for the camp as if its trophy were shown (a trophy hung on the sacrificial stones can't be taken back). Off: only trophies shown at the camp count.", synced: true);
            // Going by the ColonyRadius description, a level-3 camp at defaults reaches 50 + 2 ×
            // 10 = 70 m. With this set to 0, the area stays at ColonyRadius whatever the level.
            HallRadiusPerLevel = config.BindConfig("Town Hall", "RadiusPerLevel", 10f, "Metres added to the colony's area (around the camp) per camp level above 1.", synced: true, acceptableValues: new AcceptableValueRange<float>(0f, 50f));
            // At defaults a level-1 camp grows to 10 settlers and each of the four higher levels
            // adds 5. A level-5 camp thus reaches 10 + 4 × 5 = 30, the same as the MaxSettlers
            // default, and per both descriptions neither value lifts the count past MaxSettlers.
            SettlersAtLevel1 = config.BindConfig("Town Hall", "SettlersAtLevel1", 10, "How many settlers a colony with a level-1 camp grows to (never past Colony.MaxSettlers).", synced: true, acceptableValues: new AcceptableValueRange<int>(1, 100));
            SettlersPerLevel = config.BindConfig("Town Hall", "SettlersPerLevel", 5, "More settlers per camp level above 1 (never past Colony.MaxSettlers).", synced: true, acceptableValues: new AcceptableValueRange<int>(0, 50));
            // Key i names the cost of level i + 2. This order must match the two-level offset in
            // HallLevelCost, or a level would read another level's cost.
            string[] costKeys = { "Level2Cost", "Level3Cost", "Level4Cost", "Level5Cost" };
            // Sized from the key list, so another key here also widens the range of levels that
            // HallLevelCost answers for.
            s_levelCosts = new ConfigEntry<string>[costKeys.Length];
            for (int i = 0; i < costKeys.Length; i++)
            {
                // The default string for each level comes from TownHallLevels.DefaultCost with the
                // level number. The Prefab:count format is only described here: a string entry has
                // no range to clamp, and nothing in this class parses or checks it.
                s_levelCosts[i] = config.BindConfig("Town Hall", costKeys[i], TownHallLevels.DefaultCost(i + 2),
                    $"Materials raising the camp to level {i + 2} uses up from its chest, as Prefab:count by commas (the items' " +
                    "prefab names, as the game's spawn command takes them). Empty: only the trophies.", synced: true);
            }
            // The range starts at 0, so a new camp may be set to begin with no citizens at all.
            StartingCitizens = config.BindConfig("Colony", "StartingCitizens", 4, "Citizens who arrive when a Chieftain's Camp is raised.", synced: true, acceptableValues: new AcceptableValueRange<int>(0, 10));
            ColonyRadius = config.BindConfig("Colony", "ColonyRadius", 50f, "How far from a level-1 camp (metres) colony buildings can be built. Each camp level above 1 adds Town Hall › RadiusPerLevel, and each Watchtower adds a circle of its own (within Colony › MaxReach).", synced: true, acceptableValues: new AcceptableValueRange<float>(20f, 150f));
            // Measured from the camp, unlike a tower's own circle. Its lowest allowed value, 50 m,
            // is still no smaller than the default ColonyRadius.
            MaxReach = config.BindConfig("Colony", "MaxReach", 150f,
                "How far from the camp (metres) the colony may reach with its Watchtowers: of a tower near it only the part of its area within reach counts (its guard still keeps watch).", synced: true,
                acceptableValues: new AcceptableValueRange<float>(50f, 500f));
            // Like the other building WoodCost entries, it lives in a section named after the
            // building, so several keys called WoodCost sit side by side in the file.
            WatchtowerWoodCost = config.BindConfig("Watchtower", "WoodCost", 20,
                "Wood needed to place a Watchtower (on a server, the server's); the builder then puts up its building.", synced: true,
                acceptableValues: new AcceptableValueRange<int>(0, 500));
            // Off changes how a guard behaves rather than removing the guard, per the description.
            GuardsEnabled = config.BindConfig("Guards", "Enabled", true,
                "Watchtower guards fight monsters near the colony. Off: a guard shelters like any settler.", synced: true);
            ChaseBeyondPatrol = config.BindConfig("Guards", "ChaseBeyondPatrol", 10f,
                "How far (metres) past their patrol area a guard follows a monster before they let it go and walk back.", synced: true,
                acceptableValues: new AcceptableValueRange<float>(0f, 50f));
            // A share of full health, not a percentage: 0.3 means below 30%. The upper bound 0.75
            // keeps it below the 80% at which the description says a guard comes back out, and 0
            // is allowed.
            RetreatHealth = config.BindConfig("Guards", "RetreatHealth", 0.3f,
                "Below this share of their health a guard goes back to their tower to heal (they come out again at 80%).", synced: true,
                acceptableValues: new AcceptableValueRange<float>(0f, 0.75f));
            // The range allows 0. The description's rule of at least twice the patrol is not
            // enforced by this entry.
            HelpRadius = config.BindConfig("Guards", "HelpRadius", 80f,
                "How far from their tower (metres) a guard comes when a monster attacks someone inside the colony's area (at least twice their patrol).", synced: true,
                acceptableValues: new AcceptableValueRange<float>(0f, 300f));
            LoadBallistas = config.BindConfig("Guards", "LoadBallistas", true,
                "Guards on watch keep the colony's ballistas within their patrol loaded from what the colony's chests can spare.", synced: true);
            // Bound in the Watchtower section although it sits among the guard entries. Section
            // names, not the order of calls, decide where a key appears in the file.
            TowersStopSpawns = config.BindConfig("Watchtower", "StopsSpawns", true,
                "A finished Watchtower keeps monsters from springing up within its circle, as a workbench or a fire does.", synced: true);
            SettlersSafeFromTrees = config.BindConfig("Colony", "SettlersSafeFromTrees", true,
                "Settlers aren't hurt by falling trees and rolling logs (players still are).", synced: true);
            SettlersGoIndoorsAtNight = config.BindConfig("Colony", "SettlersGoIndoorsAtNight", true,
                "Settlers stop work at night and sleep inside their huts (off: they rest outdoors by their hut and the builder works on).", synced: true);
            SettlersShelterInRaids = config.BindConfig("Colony", "SettlersShelterInRaids", true,
                "During a Valheim raid at the colony, settlers shelter inside their huts.", synced: true);
            // Only decides whether settlers fight or flee; which creatures count as weak is left
            // to the code that reads it.
            SettlersFightBack = config.BindConfig("Colony", "SettlersFightBack", true,
                "Settlers fight off a weak creature that goes for them (a Neck, a Greyling, a Boar; Greydwarfs and Skeletons as the colony grows) instead of running; they still run when hurt. Guards drive a weak monster stirred up in the colony out before it bites. Off: settlers run and guards wait for an attack, as before 1.5.0.", synced: true);
            // 0 is allowed and has its own meaning in the description: a 30-second end instead of
            // any days of grace.
            TownHallGraceDays = config.BindConfig("Colony", "TownHallGraceDays", 3,
                "In-game days a colony lives on after losing its Chieftain's Camp: a new camp raised among its huts in that time takes it over. 0 = the colony ends 30 seconds after its camp is gone.", synced: true,
                acceptableValues: new AcceptableValueRange<int>(0, 10));
            // Off turns off daily eating altogether, so a maintainer should check it before
            // reading HungryWorkSpeed.
            SettlersEat = config.BindConfig("Colony", "SettlersEat", true,
                "Settlers eat once a day from the colony's chests (the plainest food first); one who finds nothing is hungry and works slower.", synced: true);
            // 1 means no slowdown, and the range stops at 0.1, so the value read here is never
            // zero.
            HungryWorkSpeed = config.BindConfig("Colony", "HungryWorkSpeed", 0.5f,
                "How fast a hungry settler works (1 = as fast as a fed one).", synced: true,
                acceptableValues: new AcceptableValueRange<float>(0.1f, 1f));
            // Capped at 5 a day; 0 turns newcomers off without touching MaxSettlers.
            NewcomersPerDay = config.BindConfig("Colony", "NewcomersPerDay", 1,
                "Newcomers who may arrive at the camp each day, while the colony has a free bed and food (0 = none).", synced: true, acceptableValues: new AcceptableValueRange<int>(0, 5));
            // 0 is allowed, so a newcomer may be set to need and eat no food at all.
            NewcomerFood = config.BindConfig("Colony", "NewcomerFood", 5,
                "Food items in the camp's chest a newcomer needs, and eats when they arrive.", synced: true,
                acceptableValues: new AcceptableValueRange<int>(0, 50));
            // Pastimes adds to FreeTime by its description, so turning FreeTime off leaves little
            // for Pastimes to do.
            FreeTime = config.BindConfig("Colony", "FreeTime", true,
                "Settlers with nothing to do sit on benches and chairs, sit by burning fires, chat and stroll near their hut or the camp (off: they wait standing, as before 0.14).", synced: true);
            Pastimes = config.BindConfig("Colony", "Pastimes", true,
                "In their free time settlers also take up pastimes: board games, stories, toasts, sparring, archery, dancing, petting tame animals (off: they only sit, chat and stroll).", synced: true);
            EveningGathering = config.BindConfig("Colony", "EveningGathering", true,
                "In the evening, before night, settlers stop work and gather round the colony's fire (the burning campfire or hearth nearest the camp; the camp with none), then go indoors at night.", synced: true);
            SleepInBeds = config.BindConfig("Colony", "SleepInBeds", true,
                "At night a settler with a home lies in their Longhouse bed (off: they stand by it, as before 0.15).", synced: true);
            // The 10 fuel left behind is fixed in the description, not a setting.
            TendFires = config.BindConfig("Colony", "TendFires", true,
                "Settlers with nothing to do keep the colony's fires fed from its chests (always leaving 10 of the fuel for you).", synced: true);
            CarryToStock = config.BindConfig("Colony", "CarryToStock", true,
                "Settlers with nothing to do carry what a building keeps in stock and lacks from colony chests that can spare it (off: kept items are still left alone).", synced: true);
            NewcomersWalkIn = config.BindConfig("Colony", "NewcomersWalkIn", true,
                "Newcomers, and the first settlers of a new camp, walk in from the edge of the colony (off: they appear at the camp).", synced: true);
            Mood = config.BindConfig("Colony", "Mood", true,
                "Settlers have a mood from their home, meals, evenings and the colony's news: it speeds up or slows down their work, and nobody joins an unhappy colony (off: everyone is content and newcomers come as before).", synced: true);
            // The upper bound 1 stands for twice as fast in a settler's trade; 0 gives no
            // difference.
            CallingBonus = config.BindConfig("Colony", "CallingBonus", 0.2f,
                "How much faster a settler works in the trade they're good at (0.2 = 20% faster; 0 = no difference).", synced: true,
                acceptableValues: new AcceptableValueRange<float>(0f, 1f));
            // The range starts at 1, so a colony can never be set to hold no settlers.
            MaxSettlers = config.BindConfig("Colony", "MaxSettlers", 30, "No newcomers once a colony has this many settlers.", synced: true, acceptableValues: new AcceptableValueRange<int>(1, 100));
            // Bound unsynced, so each player turns the tips on or off for themselves.
            HuginTips = config.BindConfig("Messages", "HuginTips", true,
                "Hugin, the raven, explains the colony as you play: the first Chieftain's Camp, a hut without a Builder's Hut, the first things the builder needs, the first worker, a field, the Keep in stock tab, the storehouse, free time and the evening fire, night, hunger, moods, trophies and a death. Each tip once per character, and only with the game's tutorials on. Each player's own.", synced: false);
            // Unlike the other Messages switches around it, this one is synced, so on a server the
            // server's value wins over the player's file.
            AskForFeedback = config.BindConfig("Messages", "AskForFeedback", true,
                "Once on this computer, at a good moment (a hut near you reaching level 2, or two hours with a colony), a small window asks what you think of the mod, with links to its Discord and its GitHub page. Nothing is sent from the game. Off: it never asks; the Feedback button in the camp's window stays. On a server, the server's setting is used.", synced: true);
            WordsAboveHeads = config.BindConfig("Messages", "WordsAboveHeads", true,
                "A settler near you who needs you says so above their head (\"Needs 12 Wood\", \"Storage full\", \"Hungry\"). Each player's own.", synced: false);
            // Clamped to 0.75–1.5. The description adds that a window too tall for the screen is
            // shrunk to fit beyond this.
            WindowScale = config.BindConfig("Windows", "Scale", 1f,
                "The size of VikingColonies' windows on your screen (0.75 to 1.5; a window too tall for the screen is made to fit). Each player's own.", synced: false,
                acceptableValues: new AcceptableValueRange<float>(0.75f, 1.5f));
            SmallTalk = config.BindConfig("Messages", "SmallTalk", true,
                "Settlers greet you by name once a day and make small talk above their heads in their free time (needs always come first). Each player's own.", synced: false);
            // An enum entry stored by name; bound unsynced, so each player chooses how deaths are
            // shown.
            DeathMessage = config.BindConfig("Messages", "DeathMessage", DeathMessageStyle.CentreAndChat,
                "How you're told a settler died: CentreAndChat (a message in the middle of the screen and a line in the chat) or ChatOnly. Each player's own.", synced: false);
            FarmWoodCost = config.BindConfig("Farm", "WoodCost", 20, "Wood needed to place a Farm (on a server, the server's); the builder then puts up its building.", synced: true, acceptableValues: new AcceptableValueRange<int>(0, 500));
            StorehouseWoodCost = config.BindConfig("Storehouse", "WoodCost", 20, "Wood needed to place a Storehouse (on a server, the server's); the builder then puts up its building.", synced: true, acceptableValues: new AcceptableValueRange<int>(0, 500));
            // With CarryPerLevel, a level-3 storehouse's courier carries 50 + 2 × 25 = 100 items a
            // trip at defaults, per both descriptions.
            CourierCarry = config.BindConfig("Courier", "Carry", 50, "How many items a courier carries a trip at a level-1 storehouse (on a server, the server's).", synced: true, acceptableValues: new AcceptableValueRange<int>(1, 500));
            // 0 is allowed, which keeps every storehouse level at the base Carry.
            CourierCarryPerLevel = config.BindConfig("Courier", "CarryPerLevel", 25, "How many more a courier carries for each storehouse level above 1 (on a server, the server's).", synced: true, acceptableValues: new AcceptableValueRange<int>(0, 500));
            // A percentage: 100 wears settlers' gear as a player's, 0 never wears it.
            GearWear = config.BindConfig("Colony", "GearWear", 100,
                "How fast settlers' tools and gear wear, in percent of a player's (0 = never).", synced: true,
                acceptableValues: new AcceptableValueRange<int>(0, 200));
            // "Game" (or empty) follows the game's language; LanguageSetting.Shown reads it.
            Language = config.BindConfig("Messages", "Language", LanguageSetting.Game,
                "The language of the mod's words: Game (the game's own) or a language name. Each player's own.", synced: false);
            MeadHallWoodCost = config.BindConfig("Mead Hall", "WoodCost", 20, "Wood needed to place a Mead Hall (on a server, the server's); the builder then puts up its building.", synced: true, acceptableValues: new AcceptableValueRange<int>(0, 500));
            AreaWoodCost = config.BindConfig("Area", "WoodCost", 4, "Wood needed to place an area post (on a server, the server's).", synced: true, acceptableValues: new AcceptableValueRange<int>(0, 500));
            // AreaSizes.Cap keeps the side within 16..96 whatever is set here.
            AreaMaxSide = config.BindConfig("Area", "MaxSide", 48, "The longest side (metres) of an area marked out with posts.", synced: true, acceptableValues: new AcceptableValueRange<int>(16, 96));
            // Added on top of the owning hut's work radius, so a level-2 lumberjack hut at
            // defaults takes areas up to 40 + 10 + 10 = 60 m away.
            AreaMaxDistance = config.BindConfig("Area", "MaxDistance", 10f, "How far (metres) past its hut's work radius an area may lie and still be the hut's.", synced: true, acceptableValues: new AcceptableValueRange<float>(0f, 50f));
            FieldWoodCost = config.BindConfig("Field", "WoodCost", 4, "Wood needed to place a field marker (on a server, the server's).", synced: true, acceptableValues: new AcceptableValueRange<int>(0, 500));
            MemorialStoneCost = config.BindConfig("Memorial", "StoneCost", 20,
                "Stone needed to raise a memorial stone, where a colony remembers its fallen (on a server, the server's).", synced: true, acceptableValues: new AcceptableValueRange<int>(0, 500));
            // Off by default, unlike most Colony switches. Per the description, only deaths while
            // it is on lead to a return.
            FallenReturn = config.BindConfig("Colony", "FallenReturn", false,
                "Dead settlers walk back into the colony after a few days (off: death is final). Only a settler who died while this was on comes back: their name, trait, trade and skills, not their home, hut or load.", synced: true);
            // The range allows up to 30 days; 0 means the same day.
            FallenReturnDays = config.BindConfig("Colony", "FallenReturnDays", 3,
                "With Colony.FallenReturn on: the days after a death before the settler walks back in (one a day, in daylight, while the colony has room; 0: the same day).", synced: true,
                acceptableValues: new AcceptableValueRange<int>(0, 30));

            FarmerCarryCapacity = config.BindConfig("Farmer", "CarryCapacity", 20, "How many items the farmer carries before walking back to deliver.", synced: true, acceptableValues: new AcceptableValueRange<int>(1, 200));
            CookCarryCapacity = config.BindConfig("Cook", "CarryCapacity", 20, "How many items the cook carries to and from the Mead Hall's stations at a time.", synced: true, acceptableValues: new AcceptableValueRange<int>(1, 200));
            // Counted in days per settler, so the stock it asks for grows with the colony; 0 turns
            // the reserve off.
            CookReserveDays = config.BindConfig("Cook", "ReserveDays", 2, "Days of meals for every settler the cook keeps in the Mead Hall's stock (0 = none).", synced: true, acceptableValues: new AcceptableValueRange<int>(0, 10));
            ForagerHutWoodCost = config.BindConfig("Forager Hut", "WoodCost", 20, "Wood needed to place a Forager's Hut (on a server, the server's); the builder then puts up its building.", synced: true, acceptableValues: new AcceptableValueRange<int>(0, 500));
            ForagerWorkRadius = config.BindConfig("Forager", "WorkRadius", 40f, "How far from their hut (metres) the forager picks wild berries and mushrooms.", synced: true, acceptableValues: new AcceptableValueRange<float>(10f, 100f));
            // At defaults a level-3 Forager's Hut reaches 40 + 2 × 10 = 60 m.
            ForagerRadiusPerLevel = config.BindConfig("Forager", "RadiusPerLevel", 10f, "Metres added to the forager's work area for each level of their hut above 1.", synced: true, acceptableValues: new AcceptableValueRange<float>(0f, 50f));
            ForagerCarryCapacity = config.BindConfig("Forager", "CarryCapacity", 20, "How many items the forager carries before walking back to deliver.", synced: true, acceptableValues: new AcceptableValueRange<int>(1, 200));
            LumberjackHutWoodCost = config.BindConfig("Lumberjack Hut", "WoodCost", 20, "Wood needed to build a Lumberjack's Hut (on a server, the server's).", synced: true, acceptableValues: new AcceptableValueRange<int>(0, 500));
            // WorkRadius, RadiusPerLevel and CarryCapacity carry no trade in their field names but
            // are bound under Lumberjack, so they are the lumberjack's settings only.
            WorkRadius = config.BindConfig("Lumberjack", "WorkRadius", 40f, "How far from its hut (metres) the lumberjack works.", synced: true, acceptableValues: new AcceptableValueRange<float>(10f, 100f));
            RadiusPerLevel = config.BindConfig("Lumberjack", "RadiusPerLevel", 10f, "Metres added to the lumberjack's work area for each level of their hut above 1.", synced: true, acceptableValues: new AcceptableValueRange<float>(0f, 50f));
            // Bound under Storage rather than Lumberjack despite its neighbours, and capped at 3
            // rows per level.
            RowsPerLevel = config.BindConfig("Storage", "RowsPerLevel", 1, "Rows added to a colony building's chest for each level above 1 (the camp's too, by its level).", synced: true, acceptableValues: new AcceptableValueRange<int>(0, 3));
            // The lumberjack's load, with a higher default and limit (50, up to 500) than the
            // farmer's or forager's (20, up to 200).
            CarryCapacity = config.BindConfig("Lumberjack", "CarryCapacity", 50, "How many items the lumberjack carries before walking back to deliver.", synced: true, acceptableValues: new AcceptableValueRange<int>(1, 500));
            // This and the next entry are bound with no synced argument and no range, unlike the
            // other Lumberjack entries, so they take the extension's default for syncing.
            ReplantEnabled = config.BindConfig("Lumberjack", "Replant", true, "Whether the lumberjack plants a sapling where they cut a tree.");
            ReplantNeedsCultivator = config.BindConfig("Lumberjack", "ReplantNeedsCultivator", true, "Whether the lumberjack only replants while a Cultivator is in the Lumberjack's Hut's storage (like the base game's bronze age).");
            // 0 turns the check off; the range stops at 20 m.
            LeaveTreesNearBuildings = config.BindConfig("Lumberjack", "LeaveTreesNearBuildings", 3f, "Lumberjacks leave a tree standing when its trunk is within this many metres of a piece a player built (0 = off). The builder still clears trees from a building site.", synced: true, acceptableValues: new AcceptableValueRange<float>(0f, 20f));
            // The range 0.01–5 allows settlers to learn up to five times as fast as a player per
            // action.
            LearningRate = config.BindConfig("Colony", "LearningRate", 0.25f,
                "How fast settlers improve at their work (Woodcutting, Farming, Crafting): practice per action compared with a player's per hit (1 = as fast as a player; they work all day, so less is fairer). Before 0.22: Lumberjack.LearningRate.", synced: true,
                acceptableValues: new AcceptableValueRange<float>(0.01f, 5f));
            // Runs after LearningRate is bound, so a real entry is passed. Called before it, the
            // argument would be null. It passes the old Lumberjack section and key that the
            // description names.
            ConfigMoves.Move(config, "Lumberjack", "LearningRate", LearningRate);
            BuilderHutWoodCost = config.BindConfig("Builder Hut", "WoodCost", 20, "Wood needed to build a Builder's Hut (on a server, the server's).", synced: true, acceptableValues: new AcceptableValueRange<int>(0, 500));
            LonghouseWoodCost = config.BindConfig("Longhouse", "WoodCost", 20, "Wood needed to place a Longhouse (on a server, the server's); the builder then puts up its building.", synced: true, acceptableValues: new AcceptableValueRange<int>(0, 500));
            // Limited to 5–30 m; per the description, line of sight is not needed.
            BuilderReach = config.BindConfig("Builder", "Reach", 15f, "How far (metres) the builder reaches from where they stand; they don't need to see the spot.", synced: true, acceptableValues: new AcceptableValueRange<float>(5f, 30f));
            // Only the hammer time per piece: at the default 2 s, a 30-piece building takes 60 s
            // of hammering before any walking or fetching.
            SecondsPerPiece = config.BindConfig("Builder", "SecondsPerPiece", 2f, "Seconds of hammer work per building piece (walking and fetching come on top).", synced: true, acceptableValues: new AcceptableValueRange<float>(0.5f, 10f));
            BuilderCarryCapacity = config.BindConfig("Builder", "CarryCapacity", 50, "How many items the builder carries from the chests per trip.", synced: true, acceptableValues: new AcceptableValueRange<int>(1, 500));
            RebuildMissingPieces = config.BindConfig("Builder", "RebuildMissingPieces", true, "A finished colony building whose pieces are broken (a troll, a fire, a falling tree) has them put back by a builder. Pieces you take away with your hammer are left out.", synced: true);
            // At 25 cm a press, the 2 m limit in the description takes 8 presses of RaiseKey, and
            // the same of LowerKey the other way.
            RaiseHutKey = config.BindConfig("Placing", "RaiseKey", KeyCode.PageUp, "Raises a hut 25 cm while you place it (up to 2 m). Each player's own key.", synced: false);
            LowerHutKey = config.BindConfig("Placing", "LowerKey", KeyCode.PageDown, "Lowers a hut 25 cm while you place it (down to 2 m). Each player's own key.", synced: false);

            // An enum entry whose Auto default depends on world and admin settings, per the
            // description. It is synced, so on a server the server's choice holds.
            CreativeMode = config.BindConfig("Creative", "CreativeMode", CreativeSetting.Auto, "Creative mode (1.5): Auto turns it on in a world with the No build cost setting, and for an admin with debug mode's free building (B): huts placed and upgraded at once, free builders, added settlers. Off: never. On a server, the server's.", synced: true);
            // Per-player keys that only act while creative mode is on.
            CreativeLevelUpKey = config.BindConfig("Creative", "LevelUpKey", KeyCode.Equals, "In creative, raises the level a colony building goes up at while you place it. Each player's own key.", synced: false);
            CreativeLevelDownKey = config.BindConfig("Creative", "LevelDownKey", KeyCode.Minus, "In creative, lowers that level (down to 'the builder builds it'). Each player's own key.", synced: false);

            // Off by default and unsynced. Its description limits it to test worlds whose names
            // start with VCTest and to devcommands being on.
            CommandFile = config.BindConfig("Developer", "CommandFile", false,
                "For testing the mod: runs VikingColonies console commands written into BepInEx/VikingColonies-commands.txt (only in a test world, one whose name starts with VCTest, and while devcommands is on; answers go to VikingColonies-commands-out.txt). Leave off when playing.", synced: false);
            SkipIntro = config.BindConfig("Developer", "SkipIntro", false, "Skips the intro film when the game starts.", synced: false);
            // Empty turns both AutoStart entries off; AutoStartWorld is the other half of the
            // pair.
            AutoStartCharacter = config.BindConfig("Developer", "AutoStartCharacter", "", "For testing the mod: with AutoStartWorld, the game goes straight from the main menu into that world with this character (once per launch). Empty = off.", synced: false);
            AutoStartWorld = config.BindConfig("Developer", "AutoStartWorld", "", "For testing the mod: the world AutoStartCharacter goes straight into. Only a test world, one whose name starts with VCTest. Empty = off.", synced: false);
            // Its description says it is always on in VCTest worlds whatever is set here, and that
            // some log lines are written either way.
            VerboseLog = config.BindConfig("Developer", "VerboseLog", false,
                "Writes every settler's step (walks, doors, swings, deliveries) to BepInEx/LogOutput.log, for finding out why something went wrong. Always on in test worlds (a name starting with VCTest). Start-up, deaths, the colony's saga, warnings and errors are written either way.", synced: false);
        }
    }
}
