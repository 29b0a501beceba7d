using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using VikingColonies.Buildings;
using VikingColonies.Config;
using VikingColonies.Core;
using VikingColonies.Jobs;

namespace VikingColonies.Citizens
{
    /// <summary>
    /// How the game meets our settlers: their name and state on hover, their own skill levels
    /// for woodcutting and fighting, guard practice, armour and kills, protection from cheat
    /// kills, players and turrets, and ballistas that pass over them.
    /// </summary>
    internal static class CitizenPatches
    {
        [HarmonyPatch]
        private static class HoverNameHook
        {
            // The name over the head is the settler's own.
            [HarmonyPatch(typeof(Character), nameof(Character.GetHoverName))]
            [HarmonyPostfix]
            private static void HoverName(Character __instance, ref string __result)
            {
                // Only bodies carrying a Citizen are renamed; every other character keeps the
                // game's own hover name.
                var citizen = __instance.GetComponent<Citizen>();
                if (citizen != null) { __result = citizen.DisplayName; }
            }
        }

        [HarmonyPatch]
        private static class HoverTextHook
        {
            [HarmonyPatch(typeof(Character), nameof(Character.GetHoverText))]
            [HarmonyPostfix]
            private static void HoverText(Character __instance, ref string __result)
            {
                var citizen = __instance.GetComponent<Citizen>();
                // Characters without a Citizen keep the game's hover text untouched.
                if (citizen == null) { return; }
                // What she is doing right now, under her name, localised by the key it is kept as.
                string state = Localization.instance.Localize(citizen.Status ?? "");
                // An activity that belongs in the hover is added to the state line.
                if (ActivityWords.Decode(citizen.Doing, out var activityKey, out var bell, out var target)
                    && ActivityWords.InHover(activityKey))
                {
                    // The activity text fills its placeholders with the localised bell and target,
                    // so all three keys must be localisable.
                    state = ActivityWords.Hover(state, SafeText.Format(Localization.instance.Localize(activityKey),
                        Localization.instance.Localize(bell), Localization.instance.Localize(target)));
                }
                // With no state to show, the hover is only the name, so no empty line is left
                // under it.
                __result = string.IsNullOrEmpty(state) ? citizen.DisplayName : citizen.DisplayName + "\n" + state;
                // The character line under that state: the trait, what she is good at, and,
                // when the mood setting is on and she belongs to a colony, her mood.
                var record = citizen.Record;
                string trait = Localization.instance.Localize(Traits.Token(citizen.TraitKind));
                // Only the first character is raised; an empty trait word stays empty and skips
                // this.
                if (trait.Length > 0) { trait = char.ToUpperInvariant(trait[0]) + trait.Substring(1); }
                // Both an empty calling and "none" mean she has no speciality, so no "good at"
                // part is shown.
                if (record.Calling.Length > 0 && record.Calling != "none")
                {
                    trait += " · " + Localization.instance.Localize("$vc_good_at_" + record.Calling);
                }
                if (ColonyConfig.Mood.Value && record.HasColony)
                {
                    var moodOver = citizen.MoodLevel;
                    var moodWord = Localization.instance.Localize(MoodLevels.Token(moodOver));
                    // Levels that MoodLevels marks with ShowsWords are drawn in orange to stand
                    // out; the rest keep the grey of the line.
                    trait += " · " + (MoodLevels.ShowsWords(moodOver) ? "<color=orange>" + moodWord + "</color>" : moodWord);
                }
                __result += "\n<color=#c8c8c8>" + trait + "</color>";
                // Hunger is shown only where the colony's settlers have to eat, so a colony where
                // they don't never shows it.
                if (citizen.Record.Hungry && Colony.Creative.SettlersEat(citizen.Record.ColonyId))
                {
                    __result += "\n<color=orange>" + Localization.instance.Localize("$vc_hungry") + "</color>";
                }
            }
        }

        // A settler's woodcutting strength comes from her own woodcutting level, scaled by
        // her work speed.
        [HarmonyPatch]
        private static class WoodcuttingStrengthHook
        {
            [HarmonyPatch(typeof(Character), nameof(Character.GetRandomSkillFactor))]
            [HarmonyPostfix]
            private static void WoodcuttingStrength(Character __instance, Skills.SkillType skill, ref float __result)
            {
                // Every other skill keeps the game's factor; only woodcutting is replaced for
                // settlers.
                if (skill != Skills.SkillType.WoodCutting) { return; }
                var citizen = __instance.GetComponent<Citizen>();
                if (citizen != null)
                {
                    // The random roll is passed in so SettlerSkill decides the spread; work speed
                    // then scales it, so a speed of 0.5 halves the factor.
                    __result = SettlerSkill.DamageFactor(citizen.Record.Woodcutting, UnityEngine.Random.value) * citizen.WorkSpeed;
                }
            }
        }

        // A guard's weapon strength comes from her own fighting level, scaled by her work speed.
        [HarmonyPatch]
        private static class FightingStrengthHook
        {
            [HarmonyPatch(typeof(Character), nameof(Character.GetRandomSkillFactor))]
            [HarmonyPostfix]
            private static void FightingStrength(Character __instance, Skills.SkillType skill, ref float __result)
            {
                // The same method serves non-weapon skills, which this hook leaves alone.
                if (!IsWeaponSkill(skill)) { return; }
                var citizen = __instance.GetComponent<Citizen>();
                // Only guards get a fighting-level factor; other settlers keep the game's own
                // value.
                if (citizen != null && citizen.Record.Job == "guard")
                {
                    __result = SettlerSkill.DamageFactor(citizen.Record.Fighting, UnityEngine.Random.value) * citizen.WorkSpeed;
                }
            }
        }


        // The cheat kill: a settler hit that SettlerSafety judges to be a kill command is
        // refused and counted.
        [HarmonyPatch]
        private static class CheatKillHook
        {
            [HarmonyPatch(typeof(Character), nameof(Character.Damage))]
            [HarmonyPrefix]
            private static bool Spare(Character __instance, HitData hit)
            {
                // Hits on anything but a settler, or without hit data, go on untouched.
                if (hit == null || __instance == null || __instance.GetComponent<Citizen>() == null) { return true; }
                // Whether the hit has an attacker is part of the judgement, so the damage amount
                // alone does not decide it.
                if (!SettlerSafety.CheatKill(hit.m_damage.m_damage, !hit.m_attacker.IsNone())) { return true; }
                CheatKillsSparedForTest++;
                // Returning false skips Character.Damage, so the settler takes nothing from this
                // hit.
                return false;
            }
        }

        // A settler's blow. One who is not a guard may only hit what she is fighting: that
        // blow practises her fighting and is noted, any other is refused and counted. A guard's
        // blow lands and practises only on a target the guard rules allow; a blow that would
        // reach a settler, a player or a tamed creature is refused, counted and logged.
        [HarmonyPatch]
        private static class FightingPracticeHook
        {
            [HarmonyPatch(typeof(Character), nameof(Character.Damage))]
            [HarmonyPrefix]
            private static bool FightingPractice(Character __instance, HitData hit)
            {
                var attacker = hit?.GetAttacker()?.GetComponent<Citizen>();
                // Blows from anyone but a settler are not this hook's concern.
                if (attacker == null) { return true; }
                if (attacker.Record.Job != "guard")
                {
                    var ai = attacker.GetComponent<AI.CitizenAI>();
                    // A non-guard with no fight under way is let through unchanged and does not
                    // practise.
                    if (ai == null || ai.FightTarget == null) { return true; }
                    // A blow landing on anyone but her current fight target is dropped, so swings
                    // at a crowd only hurt the one she fights.
                    if (ai.FightTarget != __instance) { StrayFightHitsForTest++; return false; }
                    attacker.Practise(WorkSkill.Fighting);
                    ai.NoteBlowLanded();
                    return true;
                }
                // Any target the guard rules reject gets no damage, whoever it is; only settlers,
                // players and tamed creatures are counted and logged.
                if (!GuardRules.IsTarget(GuardJob.FactsOf(attacker.Body, __instance)))
                {
                    if (__instance.GetComponent<Citizen>() != null || __instance.IsPlayer() || __instance.IsTamed())
                    {
                        FriendlyHitsForTest++;
                        Log.Warn(attacker.CitizenName + "'s blow reached " + __instance.m_name + ", who is no monster (it did nothing)");
                    }
                    return false;
                }
                // Practice comes only from blows that go through.
                attacker.Practise(WorkSkill.Fighting);
                return true;
            }
        }

        // The shield: every blocked attack is noted by the guard's job.
        [HarmonyPatch]
        private static class ShieldBlockHook
        {
            [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.BlockAttack))]
            [HarmonyPostfix]
            private static void ShieldBlocked(Humanoid __instance, bool __result)
            {
                // Only a block that succeeded is counted.
                if (!__result) { return; }
                var citizen = __instance.GetComponent<AI.CitizenAI>();
                (citizen?.JobForTest as Jobs.GuardJob)?.NoteBlock();
            }
        }

        // A guard's weapon always counts as loaded: nothing on a settler loads it.
        [HarmonyPatch]
        private static class GuardCrossbowHook
        {
            [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.IsWeaponLoaded))]
            [HarmonyPostfix]
            private static void Loaded(Humanoid __instance, ref bool __result)
            {
                // Only turns a false into true for guards; everyone else keeps the game's answer.
                if (!__result && IsGuard(__instance)) { __result = true; }
            }
        }

        // A guard's armour comes from GuardJob.ArmourOf and is applied to the hit before the
        // damage is taken.
        [HarmonyPatch]
        private static class GuardArmourHook
        {
            [HarmonyPatch(typeof(Character), nameof(Character.RPC_Damage))]
            [HarmonyPrefix]
            private static void Armour(Character __instance, HitData hit)
            {
                // Only humanoid guards wear this armour; any other body takes the hit as the game
                // reckons it.
                if (hit == null || !(__instance is Humanoid wearer) || !IsGuard(wearer)) { return; }
                var fraction = GuardJob.ArmourOf(wearer);
                // A fraction of zero or less leaves the hit as it is.
                if (fraction > 0f) { hit.ApplyArmor(fraction); }
            }
        }

        // A guard's kill: the last hit on a creature that dies (neither a player nor a
        // settler) is read before OnDeath runs, and a guard who dealt it counts the kill.
        [HarmonyPatch]
        private static class GuardKillHook
        {
            /// <summary>
            /// m_lastHit is private, so it is read through a field reference built once.
            /// </summary>
            private static readonly AccessTools.FieldRef<Character, HitData> s_lastHit =
                AccessTools.FieldRefAccess<Character, HitData>("m_lastHit");

            [HarmonyPatch(typeof(Character), nameof(Character.OnDeath))]
            [HarmonyPrefix]
            private static void Died(Character __instance)
            {
                // The deaths of players and settlers never count as a guard's kill.
                if (__instance == null || __instance.IsPlayer() || __instance.GetComponent<Citizen>() != null) { return; }
                var last = s_lastHit(__instance);
                var killer = last?.GetAttacker()?.GetComponent<Citizen>();
                // A kill only counts when the last blow came from a settler whose job is guard at
                // the moment of death.
                if (killer != null && killer.Record != null && killer.Record.Job == "guard") { killer.CountKill(); }
            }
        }

        // Settlers take no damage from players, nor from turrets.
        [HarmonyPatch]
        private static class BlockPlayerDamageHook
        {
            [HarmonyPatch(typeof(Character), nameof(Character.Damage))]
            [HarmonyPrefix]
            private static bool BlockPlayerDamage(Character __instance, HitData hit)
            {
                if (hit == null || __instance.GetComponent<Citizen>() == null) { return true; }
                // A hit is let through only when it is neither from a Player nor of the Turret hit
                // type.
                return !(hit.GetAttacker() is Player) && hit.m_hitType != HitData.HitType.Turret;
            }
        }

        // A ballista passes over settlers, and over players inside a colony: when the stock
        // search picks one, it runs again with those taken off the character list, and the
        // ballista gets the next creature in sight or none. Logged once a session.
        [HarmonyPatch]
        private static class TurretSparesSettlersHook
        {
            private static bool s_searching;
            private static bool s_logSpared = true;   // once per session

            [HarmonyPatch(typeof(BaseAI), nameof(BaseAI.FindClosestCreature))]
            [HarmonyPostfix]
            private static void SpareSettlers(ref Character __result, Transform me, Vector3 eyePoint,
                float hearRange, float viewRange, float viewAngle, bool alerted, bool mistVision,
                bool passiveAggresive, bool includePlayers, bool includeTamed, bool includeEnemies,
                List<Character> onlyTargets)
            {
                // s_searching stops this postfix reacting to its own nested search below, which
                // would recurse.
                if (s_searching || __result == null || me == null) { return; }
                var citizenTarget = __result.GetComponent<Citizen>() != null;
                var playerTarget = __result is Player;
                if (!citizenTarget && !playerTarget) { return; }
                var turret = me.GetComponentInParent<Turret>();
                if (turret == null) { return; }
                var inColony = ColonyAreas.ColonyAt(turret.transform.position) != null;
                // Outside a colony a ballista keeps its player target; settlers are spared
                // everywhere.
                if (playerTarget && !inColony) { return; }
                var quarry = citizenTarget ? __result.GetComponent<Citizen>().CitizenName : "a player";
                var all = Character.GetAllCharacters();
                // The shared character list is edited in place for the nested search, so a copy is
                // kept to put it back.
                var allBefore = new List<Character>(all);
                s_searching = true;
                try
                {
                    // Null entries stay; only settlers, and players when inside a colony, are
                    // taken off.
                    all.RemoveAll(c => c != null && (c.GetComponent<Citizen>() != null || (inColony && c is Player)));
                    __result = BaseAI.FindClosestCreature(me, eyePoint, hearRange, viewRange,
                        viewAngle, alerted, mistVision, passiveAggresive, includePlayers,
                        includeTamed, includeEnemies, onlyTargets);
                }
                finally
                {
                    // Done in finally so the game's character list is whole again even if the
                    // search throws.
                    all.Clear();
                    all.AddRange(allBefore);
                    s_searching = false;
                }
                // Dropped again if the second search still came back with a spared character, so
                // the ballista then has no target.
                if (__result != null && (__result.GetComponent<Citizen>() != null || (inColony && __result is Player))) { __result = null; }
                if (s_logSpared)
                {
                    s_logSpared = false;
                    Log.Info("A ballista passes over " + quarry + (__result != null ? " for the " + __result.m_name : " (nothing else in sight)") + " (once a session)");
                }
                if (citizenTarget) { SparedForTest++; } else { SparedPlayersForTest++; }
            }
        }

        private static bool IsGuard(Character c)
        {
            // A null character is no guard.
            var citizen = c != null ? c.GetComponent<Citizen>() : null;
            return citizen != null && citizen.Record != null && citizen.Record.Job == "guard";
        }

        private static bool IsWeaponSkill(Skills.SkillType skill)
        {
            switch (skill)
            {
                // Every weapon skill, Unarmed and Crossbows included, goes through the guard's
                // fighting level.
                case Skills.SkillType.Swords: case Skills.SkillType.Knives: case Skills.SkillType.Clubs:
                case Skills.SkillType.Polearms: case Skills.SkillType.Spears: case Skills.SkillType.Axes:
                case Skills.SkillType.Bows: case Skills.SkillType.Unarmed: case Skills.SkillType.Crossbows:
                    return true;
                default: return false;
            }
        }
        // The tallies the tests read back.
        internal static int FriendlyHitsForTest;     // guard blows refused on a settler, a player or a pet
        internal static int StrayFightHitsForTest;   // a blow that was not her fight's
        internal static int CheatKillsSparedForTest; // a kill-command blow refused, settler intact
        internal static int SparedForTest;      // ballista answers steered away from a settler
        internal static int SparedPlayersForTest; // ... and away from players in a colony
    }
}
