using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using VikingColonies.Buildings;
using VikingColonies.Citizens;
using VikingColonies.Config;
using VikingColonies.Construction;
using VikingColonies.Core;


namespace VikingColonies.Gui
{
    // The colony's Raven tips. Each is seen once, then stays in the Raven menu.
    internal static class HuginTips
    {
        public const string Colony = "vc_tip_colony";
        public const string Builder = "vc_tip_builder";
        public const string Needs = "vc_tip_needs";
        public const string Worker = "vc_tip_worker";
        public const string Night = "vc_tip_night";
        public const string Hunger = "vc_tip_hunger";
        public const string Death = "vc_tip_death";
        public const string FreeTime = "vc_tip_freetime";
        public const string Evening = "vc_tip_evening";
        public const string Field = "vc_tip_field";
        public const string Stock = "vc_tip_stock";
        public const string Storehouse = "vc_tip_storehouse";
        public const string Mood = "vc_tip_mood";
        public const string Trophy = "vc_tip_trophy";

        /// <summary>
        /// The list is the single set of our tip names: the tutorial entries are registered from it
        /// and Unqueue without a name only takes keys found in it, so a tip left out here is
        /// neither resolvable nor cleared.
        /// </summary>
        private static readonly string[] s_all =
            new[] { Colony, Builder, Needs, Worker, Night, Hunger, Death, FreeTime, Evening, Field, Mood, Stock, Trophy, Storehouse }
            .Concat(HuginTips.StepLines()).ToArray();

        // How close you have to be to a place for its tip to be shown.
        private const float NearMetres = 40f;

        // The first-hour ladder as Hugin lines: one tip per step, built from the
        // step table so the ladder lives in one place.
        private static IEnumerable<string> StepLines()
        {
            // Walks every step from BuilderHut through Steady by enum value, so the steps must
            // stay contiguous in that range; Substring(1) drops the first character of the line
            // token to get the tip name.
            for (StartStep step = StartStep.BuilderHut; step <= StartStep.Steady;
                 step = step + 1)
                yield return GuidedStart.LineToken(step).Substring(1);
        }

        private static AccessTools.FieldRef<List<Raven.RavenText>> TempTextsRef()
        {
            try
            {
                // The queue is a private static field of Raven, reached by name; if it cannot be
                // found the ref stays null and Queued and Unqueue quietly do nothing.
                return AccessTools.StaticFieldRefAccess<List<Raven.RavenText>>(AccessTools.Field(typeof(Raven), "m_tempTexts"));
            }
            catch (Exception)
            {
                return null;
            }
        }

        // A tip already sitting in the Raven queue waiting its turn is not shown
        // again (and nothing else the player queued is touched).
        private static readonly AccessTools.FieldRef<List<Raven.RavenText>> s_tempTexts = TempTextsRef();

        public static bool Queued(string tip)
        {
            List<Raven.RavenText> texts = s_tempTexts != null ? s_tempTexts() : null;
            // Null entries and a missing list both count as not queued, so a tip may then be shown
            // again while already waiting.
            return texts != null && texts.Any(t => t != null && t.m_key == tip);
        }

        // Drop tips still waiting in the queue -- lines no longer true as the
        // colony moves on must not appear after them. Without a name, all of
        // our tips still waiting are taken.
        public static void Unqueue(string tip = null)
        {
            List<Raven.RavenText> texts = s_tempTexts != null ? s_tempTexts() : null;
            if (texts == null) return;
            // Only entries with our keys are removed; anything else in the queue keeps its place
            // and order.
            texts.RemoveAll(t => t != null && t.m_key != null
                && (tip == null ? s_all.Contains(t.m_key) : t.m_key == tip));
        }

        // A new game session starts with none of our tips left waiting.
        [HarmonyPatch]
        private static class ClearQueuedHook
        {
            /// <summary>
            /// Runs after Game.Start so tips queued in an earlier session cannot surface in the new
            /// one.
            /// </summary>
            [HarmonyPatch(typeof(Game), "Start")]
            [HarmonyPostfix]
            private static void ClearQueued()
            {
                HuginTips.Unqueue(null);
            }
        }

        // Lets ShowTutorial resolve our tip names: the entries go in after
        // Awake has set up the list.
        [HarmonyPatch(typeof(Tutorial), "Awake")]
        private static class AddTextsHook
        {
            [HarmonyPostfix]
            private static void AddTexts(Tutorial __instance)
            {
                if (__instance == null || __instance.m_texts == null) return;
                foreach (string name in s_all)
                {
                    // Skips names already present, so a second Awake never adds duplicate entries.
                    if (__instance.m_texts.Any(t => t != null && t.m_name == name)) continue;
                    // The topic, label and text are localisation tokens built from the name; for
                    // "vc_tip_night" they are "$vc_tip_night_topic" and "$vc_tip_night". Empty
                    // triggers keep the game from raising these tips by itself.
                    __instance.m_texts.Add(new Tutorial.TutorialText
                    {
                        m_name = name,
                        m_topic = "$" + name + "_topic",
                        m_label = "$" + name + "_topic",
                        m_text = "$" + name,
                        m_globalKeyTrigger = "",
                        m_tutorialTrigger = "",
                    });
                }
            }
        }

        // True once the game's tutorial list knows every one of our tip names.
        public static bool Registered =>
            Tutorial.instance != null && s_all.All(n => Tutorial.instance.m_texts.Any(t => t != null && t.m_name == n));

        public static IEnumerable<string> All => s_all;

        // A seen tip stays down -- seen tips are sacred, in the Raven menu forever.
        public static void Show(string tip)
        {
            Player me = Player.m_localPlayer;
            if (me == null || !ColonyConfig.HuginTips.Value) return;
            // Both checks matter: HaveSeenTutorial covers tips already shown, Queued covers tips
            // waiting their turn, which are not yet marked seen.
            if (me.HaveSeenTutorial(tip) || Queued(tip)) return;
            me.ShowTutorial(tip);
        }

        // Place-tips are about the spot they name: only when you are there.
        public static void ShowNear(Vector3 where, string tip)
        {
            Player me = Player.m_localPlayer;
            // Inclusive bound: standing exactly 40 metres away still counts as near.
            if (me != null && Vector3.Distance(me.transform.position, where) <= NearMetres)
                Show(tip);
        }

        // A trophy for the next hall level is in your inventory and a town hall
        // you may manage is near -- Raven's line, once per character.
        public static void CheckTrophy()
        {
            Player me = Player.m_localPlayer;
            if (me == null || !ColonyConfig.HuginTips.Value || !Raven.m_tutorialsEnabled
                || !ColonyConfig.HallLevels.Value || me.HaveSeenTutorial(Trophy) || Queued(Trophy)) return;
            Vector3 me_pos = me.transform.position;
            // Only halls within 100 metres count, the nearest first; a farther hall the player may
            // manage is never considered.
            ColonyBuilding hall = ColonyBuilding.TownHalls()
                .Where(h => Vector3.Distance(h.transform.position, me_pos) <= 100f)
                .OrderBy(h => Vector3.Distance(h.transform.position, me_pos))
                .FirstOrDefault();
            if (hall == null || !ColonyPermissions.LocalMayManage(hall)) return;
            // Looks at the trophies for the level after the current one, so a hall at level 2
            // checks those listed for level 3.
            string[] next = TownHallLevels.TrophiesFor(hall.Level + 1);
            // A single matching trophy in the inventory is enough.
            bool any = next.Any(t => me.GetInventory().GetItem(t, -1, true) != null);
            if (any) Show(Trophy);
        }

        // The hall a player's first-hour is measured against: the nearest town
        // hall whose radius covers the position.
        internal static ColonyBuilding StepsHall(Vector3 me) =>
            ColonyBuilding.TownHalls()
                .Where(h => Vector3.Distance(h.transform.position, me)
                            <= Buildings.HallRules.PerksAt(h.Level).Radius)
                .OrderBy(h => Vector3.Distance(h.transform.position, me))
                .FirstOrDefault();

        // The proof a state line is claiming, from what the place already is.
        internal static StartFacts StepFacts(ColonyBuilding hall)
        {
            string colony = hall.ColonyId;
            // Only valid, fully built buildings of this colony count as proof; a building still
            // under construction does not satisfy its step.
            var builds = ColonyBuilding.All
                .Where(b => b != null && b.IsValid && b.ColonyId == colony
                    && b.GetComponent<ConstructionModule>()?.IsBuilt == true)
                .ToList();
            TownHallModule module = hall.GetComponent<TownHallModule>();
            return new StartFacts
            {
                HasCamp = module != null && module.Founded,
                BuiltBuilderHut = builds.Any(b => b.TypeId == "builder_hut"),
                HasWorker = VikingColonies.Citizens.Citizen.All.Any(
                    c => c != null && c.Record.ColonyId == colony
                        && GuidedStart.CountsAsWorker(c.Record.Job)),
                BuiltLonghouse = builds.Any(b => b.TypeId == "longhouse"),
                BuiltWatchtower = builds.Any(b => b.TypeId == "watchtower"),
                CampFood = module != null ? module.Needs().Food : 0,
                FoodEach = module != null ? module.NewcomerRules.FoodEach : 1,
                CampLevel = hall.Level,
                LevelsOn = ColonyConfig.HallLevels.Value,
            };
        }

        // The colony's next first-hour line, raised when you are within a hall
        // you may manage: shown once, then in the Raven menu like every other.
        public static void CheckFirstSteps()
        {
            Player me = Player.m_localPlayer;
            if (me == null || !ColonyConfig.HuginTips.Value || !Raven.m_tutorialsEnabled) return;
            ColonyBuilding hall = StepsHall(me.transform.position);
            if (hall == null || !ColonyPermissions.LocalMayManage(hall)) return;
            StartFacts facts = StepFacts(hall);
            // Lines of steps already passed are taken back out of the queue.
            foreach (string stale in GuidedStart.StaleLines(facts))
                Unqueue(stale.Substring(1));
            StartStep step = GuidedStart.Next(facts);
            // The line depends on whether the colony tip has been seen or queued;
            // an empty line means nothing to say.
            string line = GuidedStart.LineToken(step,
                me.HaveSeenTutorial(Colony) || Queued(Colony));
            // Nothing is said when the step table gives no line.
            if (line.Length == 0) return;
            string tip = line.Substring(1);
            // The line for no step is only shown once another step line was seen.
            if (step == StartStep.None && !StepLines().Any(l => l != tip && me.HaveSeenTutorial(l))) return;
            Show(tip);
        }

        /// <summary>
        /// At night, near the closest town hall: the night tip, as the tip rules
        /// decide from the distance, the hall's radius and whether the colony
        /// has citizens.
        /// </summary>
        public static void CheckNight()
        {
            Player me = Player.m_localPlayer;
            if (me == null || EnvMan.instance == null || !ColonyConfig.HuginTips.Value || !Raven.m_tutorialsEnabled
                || Queued(Night) || me.HaveSeenTutorial(Night) || !EnvMan.IsNight()) return;
            Vector3 my = me.transform.position;
            ColonyBuilding hall = ColonyBuilding.TownHalls()
                .OrderBy(h => Vector3.Distance(h.transform.position, my)).FirstOrDefault();
            if (hall == null) return;
            // Reduced to 0 or 1: the rule only learns whether the colony has any citizens, not how
            // many.
            int colonists = Citizens.Citizen.All.Any(c =>
                    c != null && c.Record.ColonyId == hall.ColonyId) ? 1 : 0;
            // The night check is repeated here because the rule takes it as an input; the distance
            // is to the nearest hall of any level, with that hall's own radius.
            if (TipRules.NightNearColony(EnvMan.IsNight(),
                    Vector3.Distance(hall.transform.position, my),
                    Buildings.HallRules.PerksAt(hall.Level).Radius, colonists))
                Show(Night);
        }
    }
}
