// Stand-in for the game's SEMan: the status effects a character has, by name hash.
using System.Collections.Generic;

public class SEMan
{
    public static readonly int s_statusEffectBurning = "Burning".GetStableHashCode();
    public static readonly int s_statusEffectRested = "Rested".GetStableHashCode();
    public static readonly int s_statusEffectWet = "Wet".GetStableHashCode();

    private readonly Character m_character;
    private readonly List<StatusEffect> m_statusEffects = new List<StatusEffect>();

    public SEMan(Character character)
    {
        m_character = character;
    }

    /// <summary>Adds the effect (from ObjectDB, else a plain one of that name), or restarts it when there already.</summary>
    public StatusEffect AddStatusEffect(int nameHash, bool resetTime = false, int itemLevel = 0, float skillLevel = 0f, int worldLevel = -1)
    {
        StatusEffect have = GetStatusEffect(nameHash);
        if (have != null)
        {
            if (resetTime) have.ResetTime();
            return have;
        }
        StatusEffect prototype = ObjectDB.instance != null ? ObjectDB.instance.GetStatusEffect(nameHash) : null;
        // Makes a plain StatusEffect that copies only the name, display name, time to live and
        // icon, and ignores the level arguments. The game's SEMan instead clones the ObjectDB
        // effect, keeping its subclass, and sets it up on the character.
        var effect = new StatusEffect
        {
            name = prototype != null ? prototype.name : nameHash.ToString(),
            m_name = prototype != null ? prototype.m_name : "",
            m_ttl = prototype != null ? prototype.m_ttl : 0f,
            m_icon = prototype != null ? prototype.m_icon : null
        };
        m_statusEffects.Add(effect);
        m_hashes[effect] = nameHash;
        return effect;
    }

    private readonly Dictionary<StatusEffect, int> m_hashes = new Dictionary<StatusEffect, int>();

    public bool RemoveStatusEffect(int nameHash, bool quiet = false)
    {
        StatusEffect effect = GetStatusEffect(nameHash);
        if (effect == null) return false;
        m_statusEffects.Remove(effect);
        m_hashes.Remove(effect);
        return true;
    }

    public bool HaveStatusEffect(int nameHash) => GetStatusEffect(nameHash) != null;

    public StatusEffect GetStatusEffect(int nameHash)
    {
        foreach (StatusEffect effect in m_statusEffects)
            if (m_hashes.TryGetValue(effect, out int hash) && hash == nameHash) return effect;
        return null;
    }

    public List<StatusEffect> GetStatusEffects() => m_statusEffects;

    /// <summary>Ages the effects and drops those that are done.</summary>
    public void Update(float dt)
    {
        foreach (StatusEffect effect in m_statusEffects.ToArray())
        {
            effect.UpdateStatusEffect(dt);
            if (effect.IsDone())
            {
                m_statusEffects.Remove(effect);
                m_hashes.Remove(effect);
            }
        }
    }
}
