/*
 * Holds one settler's saved state as public fields and turns it to and from the flat key/value
 * text that RecordCodec builds and reads. Encode always writes a version key and a core set of
 * keys, and writes the other keys only when their field differs from its default. Decode reads
 * every key back with a fallback, so a missing key gives the same value a new record starts with.
 * The Clear methods cascade, so ClearColony also drops the workplace and home. Level and Practise
 * map a WorkSkill to its level and experience pair, and FromV1 builds a record from the older
 * foundling data.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace VikingColonies.Core
{
    /// <summary>
    /// Everything we remember about one settler. A foundling, a hired settler and anyone met later all decode
    /// into this same shape, so the carry path, the employer path and the hire path no longer have to agree.
    /// </summary>
    public sealed class CitizenRecord
    {
        /// <summary>The shape we write today. A record one older is upgraded, never rejected.</summary>
        public const int CurrentVersion = 2;
        /// <summary>
        /// Sentinel for Arrived: Encode leaves out the "arrived" key when Arrived equals it, and
        /// Decode falls back to -1 when the key is absent.
        /// </summary>
        public const int ArrivedUnknown = -1;
        /// <summary>
        /// Sentinel for the day fields EveningDay, HitDay and JoblessSince, which start at -1;
        /// Encode writes each of them only when it differs from this value.
        /// </summary>
        public const int NoDay = -1;

        public string Id        = "";
        public string Name      = "";
        public int    Model;
        public string Hair      = "";
        public string Beard     = "";
        /// <summary>
        /// Three colour components, white by default; Decode and FromV1 fall back to a fresh white
        /// array when the stored value is not usable.
        /// </summary>
        public float[] Skin     = { 1f, 1f, 1f };
        public float[] HairColor = { 1f, 1f, 1f };

        public string ColonyId  = "";
        /// <summary>
        /// Null when there is no colony position; Decode stores ParseFloats's result here with no
        /// fallback, unlike Skin and HairColor.
        /// </summary>
        public float[] ColonyPos;

        /// <summary>The place they work, in the world. Empty when idle.</summary>
        public string Workplace = "";
        public float[] WorkplacePos;
        public string Job       = "";
        public string Carry     = "";
        public string Status    = "";

        // Skills.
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

        /// <summary>
        /// -1 until a first meal is recorded. The "meal" key is always written, even while it is
        /// -1.
        /// </summary>
        public int   LastMealDay = -1;
        public int   Kills;
        public int   Life;

        public string Home      = "";
        public float[] HomePos;
        public bool   Hungry;
        /// <summary>
        /// A double, written with the "R" format so that it reads back to the same value. Encode
        /// writes it only when ColonyGrace.IsLost accepts it, and Decode gives -1 for anything that
        /// does not parse as a finite number.
        /// </summary>
        public double HallLostAt = -1;

        public string Calling   = "";
        public string Trait     = "";
        public string Origin    = "";
        public int    Arrived   = -1;
        /// <summary>Walking in on their own for the first time. Persisted so a restart keeps it.</summary>
        public bool   Arriving;

        /// <summary>
        /// -1 means no mood yet. On load, ValidMood turns any value outside 0..100 back into -1.
        /// </summary>
        public int        Mood  = -1;
        public string     WhyMood = "";
        /// <summary>
        /// Decode keeps only the last five entries, so a longer list is cut to its newest tail on
        /// the next load.
        /// </summary>
        public List<string> LastMeals = new List<string>();

        public int    EveningDay = -1;
        /// <summary>Spoken a good evening recently: a cheap mood lift while they have company echoes.</summary>
        public bool   EveningCompany;

        public int    HitDay        = -1;

        /// <summary>The day they last had a job. Anchors the jobless cap, so pruning jobless houses cannot reset it.</summary>
        public int    JoblessSince = -1;

        /// <summary>
        /// These flags are derived from the id strings, so emptying a string is all it takes to
        /// clear the state it stands for.
        /// </summary>
        public bool   HasColony  { get { return !string.IsNullOrEmpty(ColonyId); } }
        public bool   IsEmployed { get { return !string.IsNullOrEmpty(Workplace); } }
        public bool   HasHome    { get { return !string.IsNullOrEmpty(Home); } }

        public void ClearHome()
        {
            Home = "";
            HomePos = null;
        }

        /// <summary>Forget the job they sent themselves to. Their home and their colony are untouched:
        /// a settler taken off a job stays part of the place and goes back to their bed at night.</summary>
        public void ClearWorkplace()
        {
            Workplace = "";
            WorkplacePos = null;
            Job = "";
        }

        /// <summary>
        /// Also clears the workplace and home, because both belong to the colony being left.
        /// </summary>
        public void ClearColony()
        {
            ColonyId = "";
            ColonyPos = null;
            ClearWorkplace();
            ClearHome();
        }

        /// <summary>
        /// Builds the key list in a fixed order before passing it to RecordCodec.Encode. The first
        /// block of keys is always present, possibly with empty values. Keys after it are appended
        /// only when their field differs from its default, which keeps typical records short.
        /// Woodcutting is always written as a level and experience pair, while farming, crafting,
        /// fighting and hauling are written only when either value is above zero.
        /// </summary>
        public string Encode()
        {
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
                    ? HallLostAt.ToString("R", CultureInfo.InvariantCulture)
                    : ""),
                Pair("life", Life > 0 ? RecordCodec.FormatInt(Life) : ""),
            };

            if (Calling.Length > 0) fields.Add(Pair("calling", Calling));
            if (Trait.Length > 0)   fields.Add(Pair("trait", Trait));
            if (Origin.Length > 0)  fields.Add(Pair("origin", Origin));
            if (Arrived != ArrivedUnknown) fields.Add(Pair("arrived", RecordCodec.FormatInt(Arrived)));
            if (Arriving)           fields.Add(Pair("arriving", "1"));
            if (Mood != -1)         fields.Add(Pair("mood", RecordCodec.FormatInt(Mood)));
            if (WhyMood.Length > 0) fields.Add(Pair("whymood", WhyMood));
            // Commas inside a meal name become spaces, and null entries become empty, so splitting
            // on commas in Decode yields the same names. For example, ["fish, dried", "bread"] is
            // saved as "fish  dried,bread".
            if (LastMeals.Count > 0) fields.Add(Pair("meals",
                string.Join(",", LastMeals.Select(m => (m ?? "").Replace(',', ' ')))));
            if (EveningDay != NoDay)   fields.Add(Pair("evening", RecordCodec.FormatInt(EveningDay)));
            if (EveningCompany)     fields.Add(Pair("company", "1"));
            if (HitDay != NoDay)       fields.Add(Pair("hitday", RecordCodec.FormatInt(HitDay)));
            if (JoblessSince != NoDay) fields.Add(Pair("joblesssince", RecordCodec.FormatInt(JoblessSince)));

            if (Farming > 0 || FarmingXp > 0)
                fields.Add(Pair("farming", RecordCodec.FormatFloats(new[] { Farming, FarmingXp })));
            if (Crafting > 0 || CraftingXp > 0)
                fields.Add(Pair("crafting", RecordCodec.FormatFloats(new[] { Crafting, CraftingXp })));
            if (Fighting > 0 || FightingXp > 0)
                fields.Add(Pair("fighting", RecordCodec.FormatFloats(new[] { Fighting, FightingXp })));
            if (Hauling > 0 || HaulingXp > 0)
                fields.Add(Pair("hauling", RecordCodec.FormatFloats(new[] { Hauling, HaulingXp })));

            if (Kills > 0) fields.Add(Pair("kills", RecordCodec.FormatInt(Kills)));

            // RecordCodec.Encode gives the final text form of the record.
            return RecordCodec.Encode(fields);
        }

        /// <summary>
        /// Never fails on a missing key. Each field falls back to the same default a new record
        /// starts with, so a record written before a key existed loads cleanly.
        /// </summary>
        public static CitizenRecord Decode(string text)
        {
            Dictionary<string, string> f = RecordCodec.Decode(text);

            // Skill pairs are parsed up front so the initializer can index them. If a pair does
            // not parse, the fallback is two zeros, so an untrained skill reads back as 0 level
            // and 0 experience.
            float[] wood = RecordCodec.ParseFloats(RecordCodec.Get(f, "woodcutting"), 2) ?? new float[2];
            float[] farm = RecordCodec.ParseFloats(RecordCodec.Get(f, "farming"), 2) ?? new float[2];
            float[] craft = RecordCodec.ParseFloats(RecordCodec.Get(f, "crafting"), 2) ?? new float[2];
            float[] fight = RecordCodec.ParseFloats(RecordCodec.Get(f, "fighting"), 2) ?? new float[2];
            float[] haul = RecordCodec.ParseFloats(RecordCodec.Get(f, "hauling"), 2) ?? new float[2];

            // Flags such as hungry, arriving and company count as true only for the exact text
            // "1", which is what Encode writes. Life and Kills are clamped to 0 or more. LastMeals
            // drops empty pieces and keeps the last five: "a,b,,c,d,e,f" becomes [b, c, d, e, f].
            var r = new CitizenRecord
            {
                Id       = RecordCodec.Get(f, "id"),
                Name     = RecordCodec.Get(f, "name"),
                Model    = RecordCodec.ParseInt(RecordCodec.Get(f, "model"), 0),
                Hair     = RecordCodec.Get(f, "hair"),
                Beard    = RecordCodec.Get(f, "beard"),
                Skin     = RecordCodec.ParseFloats(RecordCodec.Get(f, "skin"), 3) ?? new[] { 1f, 1f, 1f },
                HairColor = RecordCodec.ParseFloats(RecordCodec.Get(f, "haircolor"), 3) ?? new[] { 1f, 1f, 1f },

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
                HallLostAt = RecordCodec.TryParseFinite(RecordCodec.Get(f, "halllost"), out double lost) ? lost : -1,

                Life = Math.Max(0, RecordCodec.ParseInt(RecordCodec.Get(f, "life"), 0)),
                Calling = RecordCodec.Get(f, "calling"),
                Trait = RecordCodec.Get(f, "trait"),
                Origin = RecordCodec.Get(f, "origin"),
                Arrived = RecordCodec.ParseInt(RecordCodec.Get(f, "arrived"), -1),
                Arriving = RecordCodec.Get(f, "arriving") == "1",
                Mood = ValidMood(RecordCodec.ParseInt(RecordCodec.Get(f, "mood"), -1)),
                WhyMood = RecordCodec.Get(f, "whymood"),
                LastMeals = RecordCodec.Get(f, "meals").Split(',').Where(m => m.Length > 0).Reverse().Take(5).Reverse().ToList(),
                EveningDay = RecordCodec.ParseInt(RecordCodec.Get(f, "evening"), -1),
                EveningCompany = RecordCodec.Get(f, "company") == "1",
                HitDay = RecordCodec.ParseInt(RecordCodec.Get(f, "hitday"), -1),
                JoblessSince = RecordCodec.ParseInt(RecordCodec.Get(f, "joblesssince"), -1),

                Farming = farm[0],
                FarmingXp = farm[1],
                Crafting = craft[0],
                CraftingXp = craft[1],
                Fighting = fight[0],
                FightingXp = fight[1],
                Hauling = haul[0],
                HaulingXp = haul[1],

                Kills = Math.Max(0, RecordCodec.ParseInt(RecordCodec.Get(f, "kills"), 0)),
            };

            return r;
        }

        /// <summary>
        /// Returns the level without its experience. A WorkSkill value not listed here gives 0.
        /// </summary>
        public float Level(WorkSkill skill)
        {
            switch (skill)
            {
                case WorkSkill.Woodcutting: return Woodcutting;
                case WorkSkill.Farming:     return Farming;
                case WorkSkill.Crafting:    return Crafting;
                case WorkSkill.Fighting:    return Fighting;
                case WorkSkill.Hauling:     return Hauling;
                default:                    return 0f;
            }
        }

        /// <summary>
        /// Passes the skill's level and experience by ref and returns whatever SettlerSkill.Raise
        /// returns. A skill not listed here changes nothing and returns false.
        /// </summary>
        public bool Practise(WorkSkill skill, float amount)
        {
            switch (skill)
            {
                case WorkSkill.Woodcutting: return SettlerSkill.Raise(ref Woodcutting, ref WoodcuttingXp, amount);
                case WorkSkill.Farming:     return SettlerSkill.Raise(ref Farming, ref FarmingXp, amount);
                case WorkSkill.Crafting:    return SettlerSkill.Raise(ref Crafting, ref CraftingXp, amount);
                case WorkSkill.Fighting:    return SettlerSkill.Raise(ref Fighting, ref FightingXp, amount);
                case WorkSkill.Hauling:     return SettlerSkill.Raise(ref Hauling, ref HaulingXp, amount);
                default:                    return false;
            }
        }

        /// <summary>
        /// Maps any value outside 0 to 100 to the -1 "no mood" sentinel. For example, 150 becomes
        /// -1 and 100 stays 100.
        /// </summary>
        private static int ValidMood(int mood)
        {
            if (mood < 0 || mood > 100) return -1;
            return mood;
        }

        /// <summary>
        /// Build a record from what a foundling carried, the only data we had before. Everything else
        /// (colony, job, skills, where home is) is still to be decided by the caller.
        /// </summary>
        public static CitizenRecord FromV1(string colonyId, string name, int model, string hair, string beard, float[] skin, float[] hairColor,
            string carry, string status)
        {
            // Null strings become empty strings. The caller's skin and hair-colour arrays are
            // stored as they are, not copied, when they hold exactly three values. Otherwise a
            // fresh white array is used instead.
            return new CitizenRecord
            {
                Name = name ?? "",
                Model = model,
                Hair = hair ?? "",
                Beard = beard ?? "",
                Skin = skin != null && skin.Length == 3 ? skin : new[] { 1f, 1f, 1f },
                HairColor = hairColor != null && hairColor.Length == 3 ? hairColor : new[] { 1f, 1f, 1f },
                ColonyId = colonyId ?? "",
                Carry = carry ?? "",
                Status = status ?? "",
            };
        }

        /// <summary>
        /// Shorthand so the key list in Encode stays readable.
        /// </summary>
        private static KeyValuePair<string, string> Pair(string key, string value) => new KeyValuePair<string, string>(key, value);
    }
}
