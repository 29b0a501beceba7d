// Stand-in for the game's Skills: a character's skill levels by skill type.
using System.Collections.Generic;
using UnityEngine;

public class Skills : MonoBehaviour
{
    public enum SkillType
    {
        None = 0,
        Swords = 1,
        Knives = 2,
        Clubs = 3,
        Polearms = 4,
        Spears = 5,
        Blocking = 6,
        Axes = 7,
        Bows = 8,
        Unarmed = 11,
        Pickaxes = 12,
        WoodCutting = 13,
        Crossbows = 14,
        Jump = 100,
        Sneak = 101,
        Run = 102,
        Swim = 103,
        All = 999
    }

    private readonly Dictionary<SkillType, float> m_levels = new Dictionary<SkillType, float>();

    public float GetSkillLevel(SkillType skill) => m_levels.TryGetValue(skill, out float level) ? level : 0f;

    public float GetSkillFactor(SkillType skill) => Mathf.Clamp01(GetSkillLevel(skill) / 100f);

    public void RaiseSkill(SkillType skill, float factor = 1f)
    {
        // The factor goes straight onto the level; the game's Skills adds it to a progress count
        // that raises levels gradually.
        m_levels[skill] = Mathf.Min(100f, GetSkillLevel(skill) + factor);
    }

    public void CheatRaiseSkill(string name, float value, bool showMessage = true)
    {
        foreach (SkillType skill in System.Enum.GetValues(typeof(SkillType)))
            if (skill.ToString().Equals(name, System.StringComparison.OrdinalIgnoreCase))
                m_levels[skill] = Mathf.Clamp(GetSkillLevel(skill) + value, 0f, 100f);
    }
}
