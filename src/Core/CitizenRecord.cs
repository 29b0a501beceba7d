/*
 * Holds one settler's saved record as plain fields and turns it to and from a keyed text form
 * through RecordCodec. Encode always writes the identity, looks, place and woodcutting fields, and
 * writes most later fields only when they differ from their defaults. Decode reads each key on its
 * own and falls back to those same defaults when a key is absent or unreadable, so a sheet without
 * a key decodes to what a fresh record holds. The Clear methods empty linked place fields
 * together, and Level and Practise route a WorkSkill to its matching level and experience fields.
 * FromV1 builds a record from the loose values of the older layout.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace VikingColonies.Core
{
    /// <summary>
    /// What a citizen is, for keeping. Written when one is recruited, decoded
    /// again when their colony is raised - so the founders and every newcomer keep the
    /// body they were given, plus what they can do, where they belong, and where they are
    /// living.
    ///
    /// Decoding reads what is there and defaults what is not, so adding the next skill
    /// does not orphan the records a settler already has.
    /// </summary>
    public sealed class CitizenRecord
    {
        /// <summary>
        /// Written as the "v" key by every Encode; Decode never reads it back, so fields are told
        /// apart by their keys alone.
        /// </summary>
        public const int CurrentVersion = 2;

        /// <summary>What <see cref="Arrived"/> holds while it is not known.</summary>
        public const int ArrivedUnknown = -1;

        /// <summary>A day field that has not been set.</summary>
        public const int NoDay = -1;

        /// <summary>
        /// Left empty by FromV1, and by Decode when the sheet has no "id" key.
        /// </summary>
        public string Id = "";
        public string Name = "";
        /// <summary>
        /// Decodes to 0 when the key is missing or unreadable.
        /// </summary>
        public int Model;
        public string Hair = "";
        public string Beard = "";
        /// <summary>
        /// Three colour multipliers; Decode asks ParseFloats for three values and falls back to all
        /// ones when it yields none, and FromV1 does the same for anything but a three-entry array.
        /// </summary>
        public float[] Skin = { 1f, 1f, 1f };
        public float[] HairColor = { 1f, 1f, 1f };

        /// <summary>
        /// An empty id is what HasColony reads as having no colony, and ClearColony empties it so.
        /// </summary>
        public string ColonyId = "";

        /// <summary>Where the colony was, so recalling this one lands with the others.</summary>
        public float[] ColonyPos;

        /// <summary>
        /// Empty means unemployed to IsEmployed; ClearWorkplace empties it together with its
        /// position and job so none of the three outlives the others.
        /// </summary>
        public string Workplace = "";
        public float[] WorkplacePos;

        /// <summary>What they do there - "lumberjack".</summary>
        public string Job = "";

        /// <summary>
        /// Each skill is a level plus its experience, stored as one two-number entry. Only
        /// woodcutting is always written; the others are written once either number is above zero,
        /// and a missing entry decodes as zero for both.
        /// </summary>
        public float Woodcutting;
        public float WoodcuttingXp;
        public float Farming;
        public float FarmingXp;
        public float Crafting;
        public float CraftingXp;
        public float Fighting;
        public float FightingXp;
        public float Hauling;
        public float HaulingXp;
        public float Cooking;
        public float CookingXp;

        /// <summary>The world's day of their last meal - what tells them a settlement is not looking after them.</summary>
        public int LastMealDay = -1;

        /// <summary>
        /// Both come through FromV1 from the older layout as well as being written under their own
        /// keys.
        /// </summary>
        public string Carry = "";
        public string Status = "";

        /// <summary>Kills counted to their name.</summary>
        public int Kills;

        /// <summary>
        /// Written as "1" or an empty value, and read back as true only for exactly "1".
        /// </summary>
        public bool Hungry;

        /// <summary>
        /// Empty is what HasHome reads as no bed.
        /// </summary>
        public string Home = "";
        public float[] HomePos;

        /// <summary>When the colony was lost, -1 while it is not.</summary>
        public double HallLostAt = -1d;

        /// <summary>Years lived, from having been OF the colony.</summary>
        public int Life;

        /// <summary>What they came looking to do ("farming"), which biases which jobs they are minded to take. Empty for founders.</summary>
        public string Calling = "";

        /// <summary>The trait they carry (<see cref="TraitRules"/>) - a quality of what they are, not a skill. Fixed at recruitment.</summary>
        public string Trait = "";

        /// <summary>Where they came from ("a failed colony", "a wandering trader") - a line on their sheet.</summary>
        public string Origin = "";

        /// <summary>When they finished settling in (<see cref="ArrivedUnknown"/> while not known) - so the period carries over a relog.</summary>
        public int Arrived = -1;

        /// <summary>Still arriving when last seen.</summary>
        public bool Arriving;

        /// <summary>Their mood (0..100, -1 = not set), so it carries over a relog and a raising.</summary>
        public int Mood = -1;

        /// <summary>What the mood column is showing, as a phrase rather than two numbers.</summary>
        public string WhyMood = "";

        /// <summary>What they most recently ate - carried over a relog. Empty until they eat in this colony.</summary>
        public List<string> LastMeals = new List<string>();

        /// <summary>What they have done of an evening - carried over a relog.</summary>
        public List<string> LastPastimes = new List<string>();

        /// <summary>The world's day of the last evening, -1 until they have had one - so the period carries over a relog and a new settler's first evening is their own.</summary>
        public int EveningDay = -1;

        /// <summary>Whether that evening was spent in company - carried over a relog.</summary>
        public bool EveningCompany;

        /// <summary>The world's day they last stood beside a colonist who was struck, or fainted, and did not raise a hand for them - -1 until it has happened. What keeps them out of "proud".</summary>
        public int HitDay = -1;

        /// <summary>The world's day they have been jobless since. An experienced settler waits for work to open up rather than dropping the tools they know.</summary>
        public int JoblessSince = -1;

        /// <summary>The last feast this settler sat down to - when, what and how much was on the board.</summary>
        public FeastServing LastFeast = FeastServing.None;

        /// <summary>0 = nobody. Otherwise the id of the one they belong to.</summary>
        public long Owner;

        /// <summary>When they are due to arrive, -1 while they are not on the way.</summary>
        public double Arrives = -1d;

        /// <summary>
        /// Written only when true, so a sheet without the key decodes as not leaving.
        /// </summary>
        public bool Leaving;

        /// <summary>Still arriving, from an abandoned old camp.</summary>
        public bool FromOldCamp;

        /// <summary>The gear they carry.</summary>
        public List<GearItem> Gear = new List<GearItem>();

        /// <summary>The gear is their own.</summary>
        public bool OwnGear;

        /// <summary>
        /// The outfit level at the buy, not now. 0 = an unknown level (a record from before), and 0 is not a level.
        /// </summary>
        public int OutfitLevel;

        /// <summary>Wears a name bestowed for something they did. Kept beside <see cref="BynameDay"/> as a PAIR rather than one fused string - see <see cref="Bynames.Ref"/> for why the day matters.</summary>
        public string Byname = "";

        /// <summary>The world's day the byname was bestowed - only meaningful with <see cref="Byname"/>.</summary>
        public int BynameDay;

        /// <summary>What they have DONE, counted by day and for all time.</summary>
        public DeedCounts Deeds = new DeedCounts();

        /// <summary>WHICH deed earned <see cref="Byname"/>. Empty on a record from before this, which keeps its name: nobody's is taken away for not carrying a thing it could not have recorded.</summary>
        public string BynameNew = "";

        /// <summary>Whether a colony is being raised from this.</summary>
        public bool HasColony { get { return !string.IsNullOrEmpty(ColonyId); } }

        /// <summary>Whether this one has work to go to.</summary>
        public bool IsEmployed { get { return !string.IsNullOrEmpty(Workplace); } }

        /// <summary>Whether this one has been given a bed.</summary>
        public bool HasHome { get { return !string.IsNullOrEmpty(Home); } }

        /// <summary>Whether this one goes to bed at home at night: a bed, and neither arriving nor leaving.</summary>
        public bool Sleep { get { return HasHome && !Arriving && !Leaving; } }

        /// <summary>
        /// Name and position are cleared together so a position never remains for a home that is
        /// gone.
        /// </summary>
        public void ClearHome()
        {
            Home = "";
            HomePos = null;
        }

        /// <summary>
        /// The job is cleared with the workplace, since it names what is done at that place.
        /// </summary>
        public void ClearWorkplace()
        {
            Workplace = "";
            WorkplacePos = null;
            Job = "";
        }

        /// <summary>Forgets the colony and everything of it - its place, the work there, and the bed.</summary>
        public void ClearColony()
        {
            // Arrives goes back to -1, its not-on-the-way value, and FromOldCamp is cleared,
            // because both describe the journey to this colony.
            ColonyId = "";
            ColonyPos = null;
            Arrives = -1d;
            FromOldCamp = false;
            // Work and bed belong to the colony, so they go with it through the same methods the
            // single clears use.
            ClearWorkplace();
            ClearHome();
        }

        /// <summary>
        /// The pairs reach RecordCodec in list order, and the first block is written for every
        /// record even when a value is empty.
        /// </summary>
        public string Encode()
        {
            // HallLostAt is written in the round-trip "R" format only when ColonyGrace.IsLost
            // accepts it, otherwise as an empty value; Life is written only above zero.
            var fields = new List<KeyValuePair<string, string>>
            {
                Pair("v", RecordCodec.FormatInt(CurrentVersion)),
                Pair("id", Id),
                Pair("name", Name),
                Pair("model", RecordCodec.FormatInt(Model)),
                Pair("hair", Hair),
                Pair("beard", Beard),
                Pair("skin", RecordCodec.FormatFloats(Skin)),
                Pair("haircolor", RecordCodec.FormatFloats(HairColor)),
                Pair("colony", ColonyId),
                Pair("colonypos", RecordCodec.FormatFloats(ColonyPos)),
                Pair("work", Workplace),
                Pair("workpos", RecordCodec.FormatFloats(WorkplacePos)),
                Pair("job", Job),
                Pair("carry", Carry),
                Pair("status", Status),
                Pair("woodcutting", RecordCodec.FormatFloats(new[] { Woodcutting, WoodcuttingXp })),
                Pair("meal", RecordCodec.FormatInt(LastMealDay)),
                Pair("hungry", Hungry ? "1" : ""),
                Pair("home", Home),
                Pair("homepos", RecordCodec.FormatFloats(HomePos)),
                Pair("halllost", ColonyGrace.IsLost(HallLostAt)
                    ? HallLostAt.ToString("R", CultureInfo.InvariantCulture) : ""),
                Pair("life", Life > 0 ? RecordCodec.FormatInt(Life) : ""),
            };
            // From here on, each field is added only when it differs from what Decode falls back
            // to, so a default never takes up a key.
            if (Calling.Length > 0) { fields.Add(Pair("calling", Calling)); }
            if (Trait.Length > 0) { fields.Add(Pair("trait", Trait)); }
            if (Origin.Length > 0) { fields.Add(Pair("origin", Origin)); }
            // Arrived and the day fields are compared against their named sentinels, all -1, so an
            // unknown day is never written.
            if (Arrived != ArrivedUnknown) { fields.Add(Pair("arrived", RecordCodec.FormatInt(Arrived))); }
            if (Arriving) { fields.Add(Pair("arriving", "1")); }
            if (Mood != -1) { fields.Add(Pair("mood", RecordCodec.FormatInt(Mood))); }
            if (WhyMood.Length > 0) { fields.Add(Pair("whymood", WhyMood)); }
            // Commas separate the meals, so a comma inside a meal becomes a space and a null
            // becomes empty, which Decode then drops. Every meal is written; the cap of five is
            // applied only when reading.
            if (LastMeals.Count > 0) { fields.Add(Pair("meals", string.Join(",", LastMeals.Select(m => (m ?? "").Replace(',', ' ')).ToArray()))); }
            if (EveningDay != NoDay) { fields.Add(Pair("evening", RecordCodec.FormatInt(EveningDay))); }
            if (EveningCompany) { fields.Add(Pair("company", "1")); }
            if (HitDay != NoDay) { fields.Add(Pair("hitday", RecordCodec.FormatInt(HitDay))); }
            if (JoblessSince != NoDay) { fields.Add(Pair("joblesssince", RecordCodec.FormatInt(JoblessSince))); }
            // A skill at zero level and zero experience is left out and reads back as zeros.
            if (Farming > 0f || FarmingXp > 0f)
            {
                fields.Add(Pair("farming", RecordCodec.FormatFloats(new[] { Farming, FarmingXp })));
            }
            if (Crafting > 0f || CraftingXp > 0f)
            {
                fields.Add(Pair("crafting", RecordCodec.FormatFloats(new[] { Crafting, CraftingXp })));
            }
            if (Fighting > 0f || FightingXp > 0f)
            {
                fields.Add(Pair("fighting", RecordCodec.FormatFloats(new[] { Fighting, FightingXp })));
            }
            if (Hauling > 0f || HaulingXp > 0f)
            {
                fields.Add(Pair("hauling", RecordCodec.FormatFloats(new[] { Hauling, HaulingXp })));
            }
            if (Cooking > 0f || CookingXp > 0f)
            {
                fields.Add(Pair("cooking", RecordCodec.FormatFloats(new[] { Cooking, CookingXp })));
            }
            if (Kills > 0) { fields.Add(Pair("kills", RecordCodec.FormatInt(Kills))); }
            // 0 means nobody, so it is left out; the invariant culture makes it read back the same
            // under any locale.
            if (Owner != 0L)
            {
                fields.Add(Pair("owner", Owner.ToString(CultureInfo.InvariantCulture)));
            }
            // The arrival time is written only when LeftBehind.OnTheWay accepts it, in the "R"
            // format so the double decodes to the same value.
            if (LeftBehind.OnTheWay(Arrives))
            {
                fields.Add(Pair("arrives", Arrives.ToString("R", CultureInfo.InvariantCulture)));
            }
            if (Leaving) { fields.Add(Pair("leaving", "1")); }
            if (FromOldCamp) { fields.Add(Pair("fromold", "1")); }
            // Pastimes are flattened the same way as meals: commas become spaces and nulls become
            // empty.
            if (LastPastimes.Count > 0) { fields.Add(Pair("pastimes", string.Join(",", LastPastimes.Select(m => (m ?? "").Replace(',', ' ')).ToArray()))); }
            // The feast, gear and deeds each use their own encoder and become a single value under
            // one key.
            if (LastFeast.Had) { fields.Add(Pair("feast", LastFeast.Encode())); }
            if (Gear.Count > 0) { fields.Add(Pair("gear", GearKit.Encode(Gear))); }
            if (OwnGear) { fields.Add(Pair("owngear", "1")); }
            if (OutfitLevel > 0) { fields.Add(Pair("outfitlvl", RecordCodec.FormatInt(OutfitLevel))); }
            if (!Deeds.IsEmpty) { fields.Add(Pair("deeds", Deeds.Encode())); }
            // Name and day are joined by Bynames.Ref into one value, and Decode splits them again
            // with Bynames.TryParse.
            if (Byname.Length > 0) { fields.Add(Pair("byname", Bynames.Ref(Byname, BynameDay))); }
            if (BynameNew.Length > 0) { fields.Add(Pair("bynamenew", BynameNew)); }

            return RecordCodec.Encode(fields);
        }

        /// <summary>
        /// Every key is looked up separately, so a missing or unparseable key defaults only its own
        /// field.
        /// </summary>
        public static CitizenRecord Decode(string text)
        {
            var f = RecordCodec.Decode(text);
            // A skill entry has to give two numbers, level then experience; when ParseFloats
            // yields nothing, both default to zero.
            var wood = RecordCodec.ParseFloats(RecordCodec.Get(f, "woodcutting"), 2) ?? new float[2];
            var farm = RecordCodec.ParseFloats(RecordCodec.Get(f, "farming"), 2) ?? new float[2];
            var craft = RecordCodec.ParseFloats(RecordCodec.Get(f, "crafting"), 2) ?? new float[2];
            var fight = RecordCodec.ParseFloats(RecordCodec.Get(f, "fighting"), 2) ?? new float[2];
            var haul = RecordCodec.ParseFloats(RecordCodec.Get(f, "hauling"), 2) ?? new float[2];
            var cook = RecordCodec.ParseFloats(RecordCodec.Get(f, "cooking"), 2) ?? new float[2];
            // bynameClean records whether the stored byname parsed, and it decides below whether
            // BynameNew is kept.
            bool bynameClean = Bynames.TryParse(RecordCodec.Get(f, "byname"), out string bynameWord, out int bynameDay);
            // HallLostAt must parse as finite, and Arrives as finite and not negative; otherwise
            // each becomes -1.
            double hallLostAt;
            double arrives;
            // Ranges are enforced while reading: Life, Kills and OutfitLevel are raised to at
            // least 0, and Mood goes through ValidMood. Meals and pastimes keep only their last
            // five non-empty entries, so Reverse, Take(5), Reverse turns a,b,c,d,e,f,g into
            // c,d,e,f,g in the original order.
            var knew = new CitizenRecord
            {
                Id = RecordCodec.Get(f, "id"),
                Name = RecordCodec.Get(f, "name"),
                Model = RecordCodec.ParseInt(RecordCodec.Get(f, "model"), 0),
                Hair = RecordCodec.Get(f, "hair"),
                Beard = RecordCodec.Get(f, "beard"),
                Skin = RecordCodec.ParseFloats(RecordCodec.Get(f, "skin"), 3) ?? new float[] { 1f, 1f, 1f },
                HairColor = RecordCodec.ParseFloats(RecordCodec.Get(f, "haircolor"), 3)
                    ?? new float[] { 1f, 1f, 1f },
                ColonyId = RecordCodec.Get(f, "colony"),
                ColonyPos = RecordCodec.ParseFloats(RecordCodec.Get(f, "colonypos"), 3),
                Workplace = RecordCodec.Get(f, "work"),
                WorkplacePos = RecordCodec.ParseFloats(RecordCodec.Get(f, "workpos"), 3),
                Job = RecordCodec.Get(f, "job"),
                Carry = RecordCodec.Get(f, "carry"),
                Status = RecordCodec.Get(f, "status"),
                Woodcutting = wood[0],
                WoodcuttingXp = wood[1],
                LastMealDay = RecordCodec.ParseInt(RecordCodec.Get(f, "meal"), -1),
                Hungry = RecordCodec.Get(f, "hungry") == "1",
                Home = RecordCodec.Get(f, "home"),
                HomePos = RecordCodec.ParseFloats(RecordCodec.Get(f, "homepos"), 3),
                HallLostAt = RecordCodec.TryParseFinite(RecordCodec.Get(f, "halllost"), out hallLostAt)
                    ? hallLostAt : -1d,
                Life = Math.Max(0, RecordCodec.ParseInt(RecordCodec.Get(f, "life"), 0)),
                Calling = RecordCodec.Get(f, "calling"),
                Trait = RecordCodec.Get(f, "trait"),
                Origin = RecordCodec.Get(f, "origin"),
                Arrived = RecordCodec.ParseInt(RecordCodec.Get(f, "arrived"), ArrivedUnknown),
                Arriving = RecordCodec.Get(f, "arriving") == "1",
                Mood = ValidMood(RecordCodec.ParseInt(RecordCodec.Get(f, "mood"), -1)),
                WhyMood = RecordCodec.Get(f, "whymood"),
                LastMeals = RecordCodec.Get(f, "meals").Split(',').Where(m => m.Length > 0).Reverse().Take(5).Reverse().ToList(),
                LastPastimes = RecordCodec.Get(f, "pastimes").Split(',').Where(m => m.Length > 0).Reverse().Take(5).Reverse().ToList(),
                EveningDay = RecordCodec.ParseInt(RecordCodec.Get(f, "evening"), NoDay),
                EveningCompany = RecordCodec.Get(f, "company") == "1",
                HitDay = RecordCodec.ParseInt(RecordCodec.Get(f, "hitday"), NoDay),
                JoblessSince = RecordCodec.ParseInt(RecordCodec.Get(f, "joblesssince"), NoDay),
                Farming = farm[0],
                FarmingXp = farm[1],
                Crafting = craft[0],
                CraftingXp = craft[1],
                Fighting = fight[0],
                FightingXp = fight[1],
                Hauling = haul[0],
                HaulingXp = haul[1],
                Cooking = cook[0],
                CookingXp = cook[1],
                Kills = Math.Max(0, RecordCodec.ParseInt(RecordCodec.Get(f, "kills"), 0)),
                LastFeast = FeastServing.Decode(RecordCodec.Get(f, "feast")),
                Owner = RecordCodec.ParseLong(RecordCodec.Get(f, "owner"), 0L),
                Arrives = RecordCodec.TryParseFinite(RecordCodec.Get(f, "arrives"), out arrives) && arrives >= 0d
                    ? arrives : -1d,
                Leaving = RecordCodec.Get(f, "leaving") == "1",
                FromOldCamp = RecordCodec.Get(f, "fromold") == "1",
                Gear = GearKit.Decode(RecordCodec.Get(f, "gear")),
                OwnGear = RecordCodec.Get(f, "owngear") == "1",
                OutfitLevel = Math.Max(0, RecordCodec.ParseInt(RecordCodec.Get(f, "outfitlvl"), 0)),
                Deeds = DeedCounts.Decode(RecordCodec.Get(f, "deeds")),
                Byname = bynameWord,
                BynameDay = bynameDay,
                // Only one the soul could actually HAVE earned counts as a deed to be beaten.
                BynameNew = bynameClean && IsDeed(RecordCodec.Get(f, "bynamenew"))
                    ? RecordCodec.Get(f, "bynamenew") : "",
            };

            // Nothing here rejects the sheet as a whole; an unreadable field just takes its
            // default.
            return knew;
        }

        /// <summary>A word this build knows - "seeded", or one <see cref="Bynames"/> knows.</summary>
        private static bool IsDeed(string deed)
        {
            // Accepts "seeded" as well as whatever Bynames.IsKnown accepts; any other word makes
            // Decode drop BynameNew.
            return deed == "seeded" || Bynames.IsKnown(deed);
        }

        /// <summary>A level this build does not know is no skill at all.</summary>
        public float Level(WorkSkill skill)
        {
            // Only the level is returned, never the experience beside it.
            switch (skill)
            {
                case WorkSkill.Woodcutting: return Woodcutting;
                case WorkSkill.Farming: return Farming;
                case WorkSkill.Crafting: return Crafting;
                case WorkSkill.Fighting: return Fighting;
                case WorkSkill.Hauling: return Hauling;
                case WorkSkill.Cooking: return Cooking;
                default: return 0f;
            }
        }

        /// <summary>Records that a skill was used. False for a skill this build does not know.</summary>
        public bool Practise(WorkSkill skill, float amount)
        {
            // Passes the matching level and experience fields by reference to SettlerSkill.Raise,
            // which updates them in place, and returns what it reports.
            switch (skill)
            {
                case WorkSkill.Woodcutting:
                    return SettlerSkill.Raise(ref Woodcutting, ref WoodcuttingXp, amount);
                case WorkSkill.Farming:
                    return SettlerSkill.Raise(ref Farming, ref FarmingXp, amount);
                case WorkSkill.Crafting:
                    return SettlerSkill.Raise(ref Crafting, ref CraftingXp, amount);
                case WorkSkill.Fighting:
                    return SettlerSkill.Raise(ref Fighting, ref FightingXp, amount);
                case WorkSkill.Hauling:
                    return SettlerSkill.Raise(ref Hauling, ref HaulingXp, amount);
                case WorkSkill.Cooking:
                    return SettlerSkill.Raise(ref Cooking, ref CookingXp, amount);
                default:
                    return false;
            }
        }

        /// <summary>
        /// 0..100, or -1. A sheet that goes out of range reads as
        /// unknown rather than being pinned to an end of the scale.
        /// </summary>
        private static int ValidMood(int mood)
        {
            // For example, 42 stays 42, while 150 or -7 both become -1, the same value an unset
            // mood has.
            return mood < 0 || mood > 100
                ? -1 : mood;
        }

        /// <summary>
        /// Carries on a record the builds before this one wrote - a colony id, a name and
        /// a face, with the skills and the place to look after going to their defaults.
        /// </summary>
        public static CitizenRecord FromV1(string colonyId, string name, int model, string hair,
            string beard, float[] skin, float[] hairColor, string carry, string status)
        {
            // Only the older layout's fields are filled; Id, places, skills and the rest keep
            // their field defaults, such as Mood -1 and no workplace. Null strings become empty,
            // and a colour array is kept only with exactly three entries, otherwise all ones.
            return new CitizenRecord
            {
                Name = name ?? "",
                Model = model,
                Hair = hair ?? "",
                Beard = beard ?? "",
                Skin = skin != null && skin.Length == 3 ? skin : new float[] { 1f, 1f, 1f },
                HairColor = hairColor != null && hairColor.Length == 3
                    ? hairColor : new float[] { 1f, 1f, 1f },
                ColonyId = colonyId ?? "",
                Carry = carry ?? "",
                Status = status ?? "",
            };
        }

        /// <summary>
        /// Shorthand that keeps the field list in Encode readable.
        /// </summary>
        private static KeyValuePair<string, string> Pair(string key, string value)
        {
            return new KeyValuePair<string, string>(key, value);
        }
    }
}
