// The host's part of the game's start: the game's creatures the mod's settlers meet, fight and tame, as plain
// characters with a faction, health, speed and the attacks they are given (an attack item: its damage and reach).
using UnityEngine;

namespace Host
{
    public static class VanillaCreatures
    {
        /// <summary>Adds the creatures not made yet, and gives every creature its attack.</summary>
        public static void AddTo(ZNetScene scene)
        {
            // The first creatures: their bite or blow.
            Arm(scene.GetPrefab("Greydwarf"), AttackItem("Greydwarf_attack", 1.6f, slash: 10f));
            Arm(scene.GetPrefab("Greyling"), AttackItem("Greyling_attack", 1.5f, slash: 5f));
            Arm(scene.GetPrefab("Boar"), AttackItem("Boar_base_attack", 1.4f, slash: 8f));

            Arm(VanillaPrefabs.Creature("Neck", "$enemy_neck", Character.Faction.ForestMonsters, 5f), AttackItem("Neck_BiteAttack", 1.3f, pierce: 6f));
            var troll = VanillaPrefabs.Creature("Troll", "$enemy_troll", Character.Faction.ForestMonsters, 600f);
            troll.GetComponent<Humanoid>().m_runSpeed = 7f;
            troll.GetComponent<CapsuleCollider>().radius = 1f;
            troll.GetComponent<CapsuleCollider>().height = 5f;
            Arm(troll, AttackItem("Troll_punch", 3f, blunt: 70f));
            // A troll is too big for a hut's door: it finds its way as a big one does.
            troll.GetComponent<MonsterAI>().m_pathAgentType = Pathfinding.AgentType.TrollSize;
            Arm(VanillaPrefabs.Creature("Skeleton", "$enemy_skeleton", Character.Faction.Undead, 40f), AttackItem("skeleton_sword", 1.8f, slash: 20f));
            Arm(VanillaPrefabs.Creature("Skeleton_NoArcher", "$enemy_skeleton", Character.Faction.Undead, 40f), AttackItem("skeleton_sword2", 1.8f, slash: 20f));
            var wolf = VanillaPrefabs.Creature("Wolf", "$enemy_wolf", Character.Faction.MountainMonsters, 80f);
            wolf.AddComponent<Tameable>();
            Arm(wolf, AttackItem("Wolf_Attack", 1.6f, slash: 20f));
            var lox = VanillaPrefabs.Creature("Lox", "$enemy_lox", Character.Faction.PlainsMonsters, 1000f);
            lox.AddComponent<Tameable>();
            Arm(lox, AttackItem("lox_bite", 2.5f, blunt: 60f));
            var squito = VanillaPrefabs.Creature("Deathsquito", "$enemy_deathsquito", Character.Faction.PlainsMonsters, 10f);
            squito.GetComponent<Humanoid>().m_flying = true;
            Arm(squito, AttackItem("Deathsquito_sting", 1.2f, pierce: 90f));
            // The hen: an animal that is tamed, not a monster.
            var hen = VanillaPrefabs.Creature("Hen", "$enemy_hen", Character.Faction.AnimalsVeg, 10f);
            Object.DestroyImmediate(hen.GetComponent<MonsterAI>());
            hen.AddComponent<AnimalAI>();
            hen.AddComponent<Tameable>();

            // The player's fists (and so a settler's, whose body is the player's): a blow barehanded.
            // The body's animator (on its "Visual" child) has a trigger for the fists' swing in its controller.
            var fists = AttackItem("PlayerUnarmed", 1.5f, blunt: 6f);
            fists.GetComponent<ItemDrop>().m_itemData.m_shared.m_attack.m_attackAnimation = "unarmed_attack";
            var controller = new RuntimeAnimatorController { name = "Player", parameters = new[]
            {
                new AnimatorControllerParameter { name = "unarmed_attack", type = AnimatorControllerParameterType.Trigger },
            } };
            foreach (var body in scene.m_prefabs.FindAll(p => p != null && p.name == "Player"))
            {
                body.GetComponent<Humanoid>().m_unarmedWeapon = fists.GetComponent<ItemDrop>();
                var visual = new GameObject("Visual");
                visual.transform.SetParent(body.transform, false);
                visual.AddComponent<Animator>().runtimeAnimatorController = controller;
            }

            // A crow: a bird that flies about, no more.
            VanillaPrefabs.Networked("Crow", new Vector3(0.3f, 0.3f, 0.3f));
        }

        /// <summary>An attack item (not in the object database): its damage and the reach its user strikes from.</summary>
        private static GameObject AttackItem(string name, float range, float blunt = 0f, float slash = 0f, float pierce = 0f)
        {
            var go = VanillaPrefabs.Networked(name, Vector3.zero);
            var drop = go.AddComponent<ItemDrop>();
            var shared = drop.m_itemData.m_shared;
            shared.m_name = name;
            shared.m_itemType = ItemDrop.ItemData.ItemType.OneHandedWeapon;
            shared.m_skillType = Skills.SkillType.Unarmed;
            shared.m_damages.m_blunt = blunt;
            shared.m_damages.m_slash = slash;
            shared.m_damages.m_pierce = pierce;
            shared.m_attack.m_attackType = Attack.AttackType.Horizontal;
            shared.m_attack.m_attackRange = range;
            shared.m_aiAttackRange = range;
            shared.m_aiAttackInterval = 2f;
            drop.m_itemData.m_dropPrefab = go;
            return go;
        }

        private static void Arm(GameObject creature, params GameObject[] attacks)
        {
            creature.GetComponent<Humanoid>().m_defaultItems = attacks;
        }
    }
}
