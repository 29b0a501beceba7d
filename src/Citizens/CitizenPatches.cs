/*
 * Changes how the game's own character, humanoid and AI methods treat settlers, through Harmony
 * prefixes and postfixes on those methods. The hover name and text are rebuilt from the settler's
 * record: status, activity, trade, nature, mood, tool, hunger, downed prompt and building errand.
 * The random skill factor is replaced for chopping and for a guard's weapon skills. Prefixes on
 * Damage and RPC_Damage decide whether a blow on or by a settler is dealt, add guard armour and
 * record which creature hurt the colony. A turret's target search is rerun with settlers, and
 * players inside a colony, taken out, and each settler's kills are counted at the victim's death.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using VikingColonies.AI;
using VikingColonies.Buildings;
using VikingColonies.Colony;
using VikingColonies.Config;
using VikingColonies.Construction;
using VikingColonies.Core;
using VikingColonies.Jobs;

namespace VikingColonies.Citizens
{
    /// <summary>
    /// Makes a settler look and work like a character: its name over its head, its job when you
    /// look at it, its skill and its strength at work, its blow in a fight, the shield it
    /// fights behind, and the armour it takes a hit through.
    /// </summary>
    internal static class CitizenPatches
    {
        /// <summary>A guard's blows that reached one of the colony's own, this run.</summary>
        internal static int FriendlyHitsForTest;

        /// <summary>A settler's blows that fell on something other than its marked target.</summary>
        internal static int StrayFightHitsForTest;

        /// <summary>Killing blows refused for a player, this run.</summary>
        internal static int CheatKillsSparedForTest;

        /// <summary>The one settler <see cref="CheatKillHook"/> is noting blows for right now, or null.</summary>
        internal static Citizen BlowsNotedForTest;

        /// <summary>Blows a monster dealt <see cref="BlowsNotedForTest"/>, this run.</summary>
        internal static int BlowsTakenForTest;

        /// <summary>Of <see cref="BlowsTakenForTest"/>, those that were ranged.</summary>
        internal static int BlowsFromFarForTest;

        /// <summary>Game turret searches where settlers were passed over this run.</summary>
        internal static int SparedForTest;

        /// <summary>Game turret searches where a player was passed over this run, colony only.</summary>
        internal static int SparedPlayersForTest;

        /// <summary>The settler's tool and how good it must be, for what it says when you look, in words.</summary>
        private static string ToolLine(Citizen citizen)
        {
            // An unreadable gear note, or a need the hover does not show for the settler's current
            // status, gives no line at all.
            if (!GearWords.ReadNote(SettlerGear.NoteOf(citizen), out GearNeed need, out GearKind current,
                    out string wanted, out int strength) || !GearWords.HoverShows(need, citizen.Status))
            {
                return "";
            }
            // Each argument is localized on its own before the format, so tokens inside the
            // arguments are translated as well as the template.
            string[] args = GearWords.HoverArgs(need, current, wanted, strength);
            object[] localised = new object[args.Length];
            for (int i = 0; i < args.Length; i++)
            {
                localised[i] = Localization.instance.Localize(args[i]);
            }
            string line = SafeText.Format(Localization.instance.Localize(GearWords.HoverToken(need)), localised);
            // Every need but DueGoing is shown in orange as a warning; DueGoing is shown in the
            // same grey as the nature line.
            return need != GearNeed.DueGoing ? "<color=orange>" + line + "</color>" : "<color=#c8c8c8>" + line + "</color>";
        }

        /// <summary>What the settler of this note is off to do, or "".</summary>
        private static string AwayLine(Citizen citizen)
        {
            // Only builders have this line, and it needs the network clock, a readable errand note
            // and a time that AwayNote.Shows still accepts.
            if (citizen.Record.Job != "builder"
                || ZNet.instance == null || !AwayNote.Decode(citizen.AwayNote, out string buildingId,
                    out double until, out bool atLevel)
                || !AwayNote.Shows(ZNet.instance.GetTimeSeconds(), until))
            {
                return "";
            }
            ColonyBuilding building = ColonyBuilding.FindById(buildingId);
            ConstructionModule module = building != null ? building.GetComponent<ConstructionModule>() : null;
            // The errand is not shown once the order is done or paused, or while another settler
            // holds the claim on it, so the hover never names work this settler will not do.
            if (module == null || module.Order == null || module.Order.State == BuildState.Done
                || module.Order.Paused
                || module.Order.IsClaimedByOther(citizen.Id, ZNet.instance.GetTimeSeconds()))
            {
                return "";
            }
            string place = Localization.instance.Localize(building.Type?.NameToken ?? "");
            string what = module.Order.Needs;
            // Three wordings: one for a level errand with the place only, one naming the missing
            // material and the place, and one with the place only when the order names no need.
            if (atLevel)
            {
                return Words.Format("$vc_builder_away_level", place);
            }
            return what.Length > 0
                ? Words.Format("$vc_builder_away", Localization.instance.Localize(what), place)
                : Words.Format("$vc_builder_away_other", place);
        }

        /// <summary>
        /// A character counts as a guard only if it carries a Citizen with a record whose job is
        /// exactly "guard"; a null character or record gives false.
        /// </summary>
        private static bool IsGuard(Character c)
        {
            Citizen citizen = c != null ? c.GetComponent<Citizen>() : null;
            return citizen != null && citizen.Record != null && citizen.Record.Job == "guard";
        }

        /// <summary>Whether <paramref name="skill"/> is a weapon skill the game picks a weapon by.</summary>
        private static bool IsWeaponSkill(Skills.SkillType skill)
        {
            // WoodCutting is left out of this list, so the fighting-strength hook never overrides
            // chopping and the two hooks on GetRandomSkillFactor never act on the same call.
            switch (skill)
            {
                case Skills.SkillType.Swords:
                case Skills.SkillType.Knives:
                case Skills.SkillType.Clubs:
                case Skills.SkillType.Polearms:
                case Skills.SkillType.Spears:
                case Skills.SkillType.Axes:
                case Skills.SkillType.Bows:
                case Skills.SkillType.Unarmed:
                case Skills.SkillType.Crossbows:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// The last time each creature hurt one of the colony's people - a player or a settler.
        /// Set on every such hit, so a later look finds the creature still dangerous.
        /// </summary>
        internal static class ColonyHurts
        {
            /// <summary>
            /// Keyed by the creature's network ZDO id rather than the Character object, and stamped
            /// with Time.time.
            /// </summary>
            private static readonly Dictionary<ZDOID, float> s_at = new Dictionary<ZDOID, float>();

            /// <summary>A bounded note of it: past 256 entries, the old ones are pruned.</summary>
            internal static void Note(Character attacker)
            {
                ZNetView view = attacker != null ? attacker.GetComponent<ZNetView>() : null;
                if (view == null || !view.IsValid())
                {
                    return;
                }
                // Pruning only starts past 256 entries, and it drops only entries older than 10
                // seconds: with Time.time 112, an entry stamped 100 (12 s old) goes and one
                // stamped 105 stays.
                if (s_at.Count > 256)
                {
                    // The stale keys are gathered first and removed afterwards, because a
                    // Dictionary cannot be changed while it is being enumerated.
                    List<ZDOID> gone = new List<ZDOID>();
                    foreach (KeyValuePair<ZDOID, float> old in s_at)
                    {
                        if (Time.time - old.Value > 10.0)
                        {
                            gone.Add(old.Key);
                        }
                    }
                    foreach (ZDOID id in gone)
                    {
                        s_at.Remove(id);
                    }
                }
                // The entry for this creature is written or overwritten with the current time, so
                // only its latest hurt is kept.
                s_at[view.GetZDO().m_uid] = Time.time;
            }

            /// <summary>
            /// How long it has been since <paramref name="c"/> last hurt one of the colony's people
            /// here, or infinite if never; past a recent hurt, its last bite counts too.
            /// </summary>
            internal static double SinceHurt(Character c)
            {
                ZNetView view = c != null ? c.GetComponent<ZNetView>() : null;
                if (view == null || !view.IsValid())
                {
                    return double.PositiveInfinity;
                }
                double hit = s_at.TryGetValue(view.GetZDO().m_uid, out float at)
                    ? Time.time - at : double.PositiveInfinity;
                // A hurt inside TameRules' recent window is returned as it is; otherwise the time
                // since the creature's last bite can shorten it, e.g. no entry gives infinity, and
                // MonsterTarget.SinceBit decides the result.
                return TameRules.HurtRecently(hit) ? hit : Math.Min(hit, MonsterTarget.SinceBit(c));
            }
        }

        /// <summary>Notes which creature hurt a player or a settler.</summary>
        [HarmonyPatch]
        private static class ColonyHurtHook
        {
            [HarmonyPatch(typeof(Character), "RPC_Damage")]
            [HarmonyPrefix]
            private static void Before(Character __instance, out float __state)
            {
                // Harmony hands this out-value to the postfix as __state, so the health before the
                // hit can be compared with the health after it.
                __state = __instance != null ? __instance.GetHealth() : 0f;
            }

            [HarmonyPatch(typeof(Character), "RPC_Damage")]
            [HarmonyPostfix]
            private static void After(Character __instance, HitData hit, float __state)
            {
                // Only hits that really lowered health count: 50 before and 49.995 after is inside
                // the 0.01 tolerance and is ignored, as are blocked or fully resisted blows.
                if (hit == null || __instance == null || __instance.GetHealth() >= __state - 0.01f)
                {
                    return;
                }
                // The victim must be a player or a settler, and the attacker must be neither, so
                // friendly blows and settler blows on monsters are never noted.
                if (!__instance.IsPlayer() && __instance.GetComponent<Citizen>() == null)
                {
                    return;
                }
                Character attacker = hit.GetAttacker();
                if (attacker == null || attacker.IsPlayer() || attacker.GetComponent<Citizen>() != null)
                {
                    return;
                }
                ColonyHurts.Note(attacker);
                MonsterTarget.NoteBite(__instance, attacker);
            }
        }

        /// <summary>The hover name.</summary>
        [HarmonyPatch]
        private static class HoverNameHook
        {
            [HarmonyPatch(typeof(Character), nameof(Character.GetHoverName))]
            [HarmonyPostfix]
            private static void HoverName(Character __instance, ref string __result)
            {
                Citizen citizen = __instance.GetComponent<Citizen>();
                if (citizen != null)
                {
                    // Replaces the game's name with the settler's DisplayName; characters without
                    // a Citizen keep the game's result.
                    __result = citizen.DisplayName;
                }
            }
        }

        /// <summary>Job and status when looking at a settler.</summary>
        [HarmonyPatch]
        private static class HoverTextHook
        {
            [HarmonyPatch(typeof(Character), nameof(Character.GetHoverText))]
            [HarmonyPostfix]
            private static void HoverText(Character __instance, ref string __result)
            {
                Citizen citizen = __instance.GetComponent<Citizen>();
                if (citizen == null)
                {
                    return;
                }
                // The status is localized first; a decodable activity that belongs in the hover is
                // then combined into it through ActivityWords.Hover.
                string status = Localization.instance.Localize(citizen.Status ?? "");
                if (ActivityWords.Decode(citizen.Doing, out string how, out string what, out string where)
                    && ActivityWords.InHover(how))
                {
                    status = ActivityWords.Hover(status, SafeText.Format(Localization.instance.Localize(how),
                        Localization.instance.Localize(what), Localization.instance.Localize(where)));
                }
                // A settler with a byname shows its trade before its status.
                if (citizen.Record.Byname.Length > 0)
                {
                    string trade = JobDefinitions.TitleOf(citizen.Record.Job);
                    if (trade.Length > 0)
                    {
                        // With both a trade and a status the line reads "trade · status"; with no
                        // status it is the trade alone.
                        status = status.Length > 0 ? trade + " · " + status : trade;
                    }
                }
                // The game's hover text is thrown away here and rebuilt from the name down; every
                // later step only appends lines.
                __result = string.IsNullOrEmpty(status) ? citizen.DisplayName : citizen.DisplayName + "\n" + status;

                // The settler as a person, under its name: what sort of person, and what it is
                // good at.
                CitizenRecord r = citizen.Record;
                string nature = Localization.instance.Localize(Traits.Token(citizen.TraitKind));
                if (nature.Length > 0)
                {
                    // Only the first character is upper-cased, with the invariant culture, so a
                    // localized "calm" becomes "Calm" whatever the player's locale.
                    nature = char.ToUpperInvariant(nature[0]) + nature.Substring(1);
                }
                // A calling of "none" is a stored value meaning no speciality, so it is skipped
                // like an empty one.
                if (r.Calling.Length > 0 && r.Calling != "none")
                {
                    nature += " · " + Localization.instance.Localize("$vc_good_at_" + r.Calling);
                }
                // Mood is shown only when the mood setting is on and the settler belongs to a
                // colony.
                if (ColonyConfig.Mood.Value && r.HasColony)
                {
                    // Its mood, in orange where the level calls for it.
                    MoodLevel level = citizen.MoodLevel;
                    string word = Localization.instance.Localize(MoodLevels.Token(level));
                    nature += " · " + (MoodLevels.ShowsWords(level) ? "<color=orange>" + word + "</color>" : word);
                }
                __result = __result + "\n<color=#c8c8c8>" + nature + "</color>";

                // The tool it needs, and how good, in words.
                string tool = ToolLine(citizen);
                if (tool.Length > 0)
                {
                    __result = __result + "\n" + tool;
                }

                // Hunger - only where settlers eat.
                if (citizen.Record.Hungry && Creative.SettlersEat(citizen.Record.ColonyId))
                {
                    __result = __result + "\n<color=orange>" + Localization.instance.Localize("$vc_hungry") + "</color>";
                }
                // The help up is offered by name, on the prompt that actually works.
                if (citizen.Downed)
                {
                    // The whole prompt, key placeholder included, goes through Localize so the use
                    // key is shown as the player has bound it.
                    __result = __result + Localization.instance.Localize(
                        "\n[<color=yellow><b>$KEY_Use</b></color>] $vc_help_up");
                }
                // And where it has gone off to, when that is where it is.
                string away = AwayLine(citizen);
                if (away.Length > 0)
                {
                    __result = __result + "\n<color=orange>" + away + "</color>";
                }
            }
        }

        /// <summary>A settler's strength at chopping, from its woodcutting skill.</summary>
        [HarmonyPatch]
        private static class WoodcuttingStrengthHook
        {
            [HarmonyPatch(typeof(Character), nameof(Character.GetRandomSkillFactor))]
            [HarmonyPostfix]
            private static void WoodcuttingStrength(Character __instance, Skills.SkillType skill, ref float __result)
            {
                // Only the woodcutting factor is replaced; every other skill goes on to the other
                // hook or keeps the game's value.
                if (skill != Skills.SkillType.WoodCutting)
                {
                    return;
                }
                Citizen citizen = __instance.GetComponent<Citizen>();
                if (citizen != null)
                {
                    // The factor comes from the settler's stored woodcutting level, a random roll
                    // from ModRandom tagged with the settler's name, and its work speed, not from
                    // the game's skill system.
                    __result = VikingColonies.Core.SettlerSkill.HitFactor(citizen.Record.Woodcutting,
                        ModRandom.Value("roll", citizen.CitizenName), citizen.WorkSpeed);
                }
            }
        }

        /// <summary>A guard's blows are drawn from its fighting skill.</summary>
        [HarmonyPatch]
        private static class FightingStrengthHook
        {
            [HarmonyPatch(typeof(Character), nameof(Character.GetRandomSkillFactor))]
            [HarmonyPostfix]
            private static void FightingStrength(Character __instance, Skills.SkillType skill, ref float __result)
            {
                // Only weapon skills are touched, and only for guards below; other settlers keep
                // the game's weapon factor.
                if (!IsWeaponSkill(skill))
                {
                    return;
                }
                Citizen citizen = __instance.GetComponent<Citizen>();
                if (citizen != null && citizen.Record.Job == "guard")
                {
                    // Same formula as chopping, but fed from the Fighting level of the record.
                    __result = VikingColonies.Core.SettlerSkill.HitFactor(citizen.Record.Fighting,
                        ModRandom.Value("roll", citizen.CitizenName), citizen.WorkSpeed);
                }
            }
        }

        /// <summary>
        /// Fighting practice: a settler's blow counts only on the creature it marked;
        /// a guard's blow on what is no longer its target does nothing, and is warned of when it
        /// reached one of the colony's own.
        /// </summary>
        [HarmonyPatch]
        private static class FightingPracticeHook
        {
            [HarmonyPatch(typeof(Character), nameof(Character.Damage))]
            [HarmonyPrefix]
            private static bool FightingPractice(Character __instance, HitData hit)
            {
                // Only blows whose attacker carries a Citizen are judged here; every other blow
                // goes through untouched.
                Citizen citizen = hit != null ? hit.GetAttacker()?.GetComponent<Citizen>() : null;
                if (citizen == null)
                {
                    return true;
                }
                // A settler that is not a guard: its blow counts only on the target its swing marked.
                if (citizen.Record.Job != "guard")
                {
                    CitizenAI standing = citizen.GetComponent<CitizenAI>();
                    Character marked = standing != null ? standing.BlowTarget : null;
                    // With no marked target the blow is dealt but not practised, so only aimed
                    // swings raise the skill.
                    if (marked == null)
                    {
                        return true;
                    }
                    if (marked != __instance)
                    {
                        CitizenPatches.StrayFightHitsForTest++;
                        // Returning false from this prefix skips Character.Damage, so a swing that
                        // landed on anything but the marked creature deals nothing.
                        return false;
                    }
                    citizen.Practise(WorkSkill.Fighting);
                    // A blow on the mark, with the fight still going.
                    if (standing.FightTarget != null)
                    {
                        // The landed blow is reported only while the AI still has a fight target.
                        standing.NoteBlowLanded();
                    }
                    return true;
                }
                GuardJob job = citizen.GetComponent<CitizenAI>()?.JobForTest as GuardJob;
                // The time since the target last attacked is only known when this character is the
                // guard job's current target; otherwise infinity is passed to GuardRules.
                float sinceAttacked = job != null && job.Target == __instance
                    ? job.SinceTargetAttacked : float.PositiveInfinity;
                // GuardRules judges the facts between the guard's body and this character; a blow
                // on anything that no longer qualifies is cancelled, and practice is earned only
                // on blows that are dealt.
                if (!GuardRules.StillTarget(GuardJob.FactsOf(citizen.Body, __instance), sinceAttacked))
                {
                    // Settlers, players and tamed creatures are counted and logged; a cancelled
                    // blow on a mere former target is dropped silently.
                    if (__instance.GetComponent<Citizen>() != null || __instance.IsPlayer()
                        || __instance.IsTamed())
                    {
                        CitizenPatches.FriendlyHitsForTest++;
                        Log.Warn(citizen.CitizenName + "'s blow reached " + __instance.m_name
                            + ", who is no monster (it did nothing)");
                    }
                    return false;
                }
                citizen.Practise(WorkSkill.Fighting);
                return true;
            }
        }

        /// <summary>A guard notes each blow its shield blocks.</summary>
        [HarmonyPatch]
        private static class ShieldBlockHook
        {
            [HarmonyPatch(typeof(Humanoid), "BlockAttack")]
            [HarmonyPostfix]
            private static void ShieldBlocked(Humanoid __instance, bool __result)
            {
                // Only blocks that succeeded are noted, and the null-conditional chain makes this
                // do nothing for humanoids that are not guards.
                if (__result)
                {
                    ((__instance.GetComponent<CitizenAI>()?.JobForTest as GuardJob))?.NoteBlock();
                }
            }
        }

        /// <summary>A guard's crossbow is always loaded when the game asks.</summary>
        [HarmonyPatch]
        private static class GuardCrossbowHook
        {
            [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.IsWeaponLoaded))]
            [HarmonyPostfix]
            private static void Loaded(Humanoid __instance, ref bool __result)
            {
                // Only a false answer for a guard is changed, so a guard never has to reload and
                // other humanoids keep the game's answer.
                if (!__result && IsGuard(__instance))
                {
                    __result = true;
                }
            }
        }

        /// <summary>
        /// The armour a guard is worth, applied to a blow as it arrives, before the game
        /// takes the damage.
        /// </summary>
        [HarmonyPatch]
        private static class GuardArmourHook
        {
            [HarmonyPatch(typeof(Character), "RPC_Damage")]
            [HarmonyPrefix]
            private static void Armour(Character __instance, HitData hit)
            {
                // Only humanoid guards get armour; the pattern match gives the Humanoid that
                // GuardJob.ArmourOf needs.
                if (hit == null || !(__instance is Humanoid humanoid) || !IsGuard(humanoid))
                {
                    return;
                }
                // The guard's armour is applied to the incoming hit in this RPC_Damage prefix, so
                // the game's own damage step takes the already reduced values; zero armour leaves
                // the hit as it was.
                float stopped = GuardJob.ArmourOf(humanoid);
                if (stopped > 0f)
                {
                    hit.ApplyArmor(stopped);
                }
            }
        }

        /// <summary>
        /// A creature slain by a settler's last blow is counted as that settler's kill; players
        /// and settlers that die are not counted.
        /// </summary>
        [HarmonyPatch]
        private static class GuardKillHook
        {
            /// <summary>
            /// A field reference to the private m_lastHit on Character, read at death to find who
            /// dealt the final blow.
            /// </summary>
            private static readonly AccessTools.FieldRef<Character, HitData> s_lastHit =
                AccessTools.FieldRefAccess<Character, HitData>("m_lastHit");

            /// <summary>
            /// A prefix on OnDeath runs before the game handles the death, while the dying
            /// character and its last hit can still be read.
            /// </summary>
            [HarmonyPatch(typeof(Character), "OnDeath")]
            [HarmonyPrefix]
            private static void Died(Character __instance)
            {
                // Players and settlers that die are skipped, so only creatures slain by a settler
                // are ever counted.
                if (__instance == null || __instance.IsPlayer() || __instance.GetComponent<Citizen>() != null)
                {
                    return;
                }
                Citizen killer = s_lastHit(__instance)?.GetAttacker()?.GetComponent<Citizen>();
                if (killer == null || killer.Record == null)
                {
                    return;
                }
                ZDO view = __instance.GetComponent<ZNetView>()?.GetZDO();
                // The kill is recorded by prefab name and by the victim's ZDO id as text, or an
                // empty id if it has no ZDO.
                killer.CountKill(Utils.GetPrefabName(__instance.gameObject),
                    view != null ? view.m_uid.ToString() : "");
            }
        }

        /// <summary>
        /// A citizen takes no damage from a player, nor from a turret's shot.
        /// </summary>
        [HarmonyPatch]
        private static class BlockPlayerDamageHook
        {
            [HarmonyPatch(typeof(Character), nameof(Character.Damage))]
            [HarmonyPrefix]
            private static bool BlockPlayerDamage(Character __instance, HitData hit)
            {
                // Characters without a Citizen, and calls without a hit, pass through to the game
                // unchanged.
                if (hit == null || __instance.GetComponent<Citizen>() == null)
                {
                    return true;
                }
                // Returning false skips Damage entirely, for a hit whose attacker is a Player or
                // whose hit type is Turret.
                return !(hit.GetAttacker() is Player)
                       && hit.m_hitType != HitData.HitType.Turret;
            }
        }

        /// <summary>
        /// A game turret passes over settlers, and over players inside a colony, when it picks
        /// a target. The search is run again with them hidden, and that calls back
        /// in, hence the guard.
        /// </summary>
        [HarmonyPatch]
        private static class TurretSparesSettlersHook
        {
            /// <summary>
            /// Makes the log line appear only once per session.
            /// </summary>
            private static bool s_logSpared = true;
            /// <summary>
            /// Set while the search is run again from inside this postfix, so that nested call
            /// returns at once instead of recursing.
            /// </summary>
            private static bool s_searching;

            [HarmonyPatch(typeof(BaseAI), nameof(BaseAI.FindClosestCreature))]
            [HarmonyPostfix]
            private static void SpareSettlers(ref Character __result, Transform me, Vector3 eyePoint,
                float hearRange, float viewRange, float viewAngle, bool alerted, bool mistVision,
                bool passiveAggresive, bool includePlayers, bool includeTamed, bool includeEnemies,
                List<Character> onlyTargets)
            {
                // Nothing is done when the game found no one, when this is the nested search, or
                // when there is no searcher transform.
                if (s_searching || __result == null || me == null)
                {
                    return;
                }
                bool asSettler = __result.GetComponent<Citizen>() != null;
                bool asPlayer = __result is Player;
                if (!asSettler && !asPlayer)
                {
                    return;
                }
                // Only searches made from inside a Turret's hierarchy are changed; ordinary
                // creature AI still finds settlers and players.
                Turret turret = me.GetComponentInParent<Turret>();
                if (turret == null)
                {
                    return;
                }
                // A player is spared only where the turret stands inside a colony.
                bool inColony = ColonyAreas.ColonyAt(turret.transform.position) != null;
                // A player near a turret outside any colony stays a valid target.
                if (asPlayer && !inColony)
                {
                    return;
                }

                String name = asSettler ? __result.GetComponent<Citizen>().CitizenName : "a player";
                // The same list GetAllCharacters returns is edited for the repeat search, and a
                // full copy is kept so it can be put back.
                List<Character> all = Character.GetAllCharacters();
                List<Character> spared = new List<Character>(all);
                s_searching = true;
                try
                {
                    // Settlers, and players when the turret is inside a colony, are removed before
                    // the search is run again with all the original arguments.
                    all.RemoveAll(c => c != null && (c.GetComponent<Citizen>() != null
                                                     || (inColony && c is Player)));
                    __result = BaseAI.FindClosestCreature(me, eyePoint, hearRange, viewRange, viewAngle,
                        alerted, mistVision, passiveAggresive, includePlayers, includeTamed, includeEnemies,
                        onlyTargets);
                }
                finally
                {
                    // The finally block puts every entry back from the copy and clears the
                    // re-entry flag even if the search throws, so the game's list and later
                    // searches are not left changed.
                    all.Clear();
                    all.AddRange(spared);
                    s_searching = false;
                }

                // If the repeat search still returns someone who should be spared, no one is
                // targeted rather than that one.
                if (__result != null && (__result.GetComponent<Citizen>() != null
                                         || (inColony && __result is Player)))
                {
                    // Only the spared were in sight, so the turret has no target.
                    __result = null;
                }
                // The line names the first settler passed over, or "a player", and what the turret
                // took instead.
                if (s_logSpared)
                {
                    s_logSpared = false;
                    Log.Info("A ballista passes over " + name
                             + (__result != null ? " for the " + __result.m_name : " (nothing else in sight)")
                             + " (once a session)");
                }
                // Each changed search is counted once, as a settler or a player search according
                // to the first result, even if several were hidden.
                if (asSettler)
                {
                    SparedForTest++;
                }
                else
                {
                    SparedPlayersForTest++;
                }
            }
        }

        /// <summary>
        /// A player's blow never kills a settler, and a monster's blows on the settler
        /// under watch are noted instead of dealt.
        /// </summary>
        [HarmonyPatch]
        private static class CheatKillHook
        {
            [HarmonyPatch(typeof(Character), nameof(Character.Damage))]
            [HarmonyPrefix]
            private static bool Spare(Character __instance, HitData hit)
            {
                // Only hits on a settler are judged; any other character, or a null hit, goes on
                // to Damage.
                Citizen citizen = hit != null && __instance != null
                    ? __instance.GetComponent<Citizen>() : null;
                if (citizen == null)
                {
                    return true;
                }
                // A monster's blow on the settler under watch is noted, not dealt.
                if (ReferenceEquals(citizen, BlowsNotedForTest) && NoteBlowForTest(citizen, hit))
                {
                    return false;
                }
                // A killing blow the rules in SettlerSafety refuse is not dealt.
                if (SettlerSafety.CheatKill(hit.m_damage.m_damage, !hit.m_attacker.IsNone()))
                {
                    CitizenPatches.CheatKillsSparedForTest++;
                    return false;
                }
                return true;
            }

            private static bool NoteBlowForTest(Citizen citizen, HitData hit)
            {
                Character attacker = hit.GetAttacker();
                // Blows from no attacker, a player or another settler return false, so they are
                // dealt and judged as usual.
                if (attacker == null || attacker.IsPlayer()
                    || attacker.GetComponent<Citizen>() != null)
                {
                    return false;
                }
                CitizenPatches.BlowsTakenForTest++;
                // How far the attacker stood, and whether the blow was ranged.
                float reach = Utils.DistanceXZ(attacker.transform.position,
                    citizen.transform.position);
                // The ranged flag comes from the hit itself, not from the distance.
                bool beyond = hit.m_ranged;
                if (beyond)
                {
                    CitizenPatches.BlowsFromFarForTest++;
                }
                Log.Info($"vc_trolldoor: {citizen.CitizenName} caught by a "
                         + $"{Utils.GetPrefabName(attacker.gameObject)}'s blow "
                         + $"({hit.GetTotalDamage():0}) from "
                         + $"{reach:0.0} m at ({citizen.transform.position.x:0.0}, "
                         + $"{citizen.transform.position.z:0.0})"
                         + (beyond ? ", past its reach: thrown or shot" : ""));
                // The settler is handed the attacker's position along with the note, and true
                // tells the caller to skip the real damage.
                citizen.NoteMonsterHitForTest(attacker.transform.position);
                return true;
            }
        }

    }
}
