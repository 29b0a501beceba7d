// Stand-in for the game's EnemyHud: the name and health shown over characters near the player (one HudData each); nothing is drawn.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;

public class EnemyHud : MonoBehaviour
{
    /// <summary>
    /// Each hud holds only a name text in this stub, while the game's EnemyHud hud also shows the
    /// character's health bar and level.
    /// </summary>
    private class HudData
    {
        public Character m_character;
        public BaseAI m_ai;
        public GameObject m_gui;
        public TextMeshProUGUI m_name;
        public float m_hoverTimer = 99999f;
    }

    public static EnemyHud instance;

    public GameObject m_hudRoot;
    public float m_maxShowDistance = 10f;
    public float m_maxShowDistanceBoss = 100f;

    private Dictionary<Character, HudData> m_huds = new Dictionary<Character, HudData>();

    protected virtual void Awake()
    {
        instance = this;
        if (m_hudRoot == null) m_hudRoot = new GameObject("EnemyHudRoot");
    }

    protected virtual void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    protected virtual void LateUpdate()
    {
        Player player = Player.m_localPlayer;
        UpdateHuds(player, Time.deltaTime);
    }

    // Keeps a hud for each living character within show distance of the player, and drops the rest.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateHuds(Player player, float dt)
    {
        Vector3 from = player != null ? player.transform.position : Vector3.zero;
        foreach (Character character in Character.GetAllCharacters())
        {
            if (character == null || character == player || character.IsDead() || m_huds.ContainsKey(character)) continue;
            float range = character.IsBoss() ? m_maxShowDistanceBoss : m_maxShowDistance;
            if (player == null || Vector3.Distance(from, character.transform.position) > range) continue;
            var gui = new GameObject("EnemyHud");
            gui.transform.SetParent(m_hudRoot.transform);
            var data = new HudData
            {
                m_character = character,
                m_ai = character.GetBaseAI(),
                m_gui = gui,
                m_name = gui.AddComponent<TextMeshProUGUI>()
            };
            data.m_name.text = character.GetHoverName();
            m_huds[character] = data;
        }
        var gone = new List<Character>();
        foreach (KeyValuePair<Character, HudData> hud in m_huds)
        {
            Character character = hud.Key;
            bool keep = character != null && !character.IsDead() && player != null
                && Vector3.Distance(from, character.transform.position) <= (character.IsBoss() ? m_maxShowDistanceBoss : m_maxShowDistance);
            if (keep)
            {
                hud.Value.m_name.text = character.GetHoverName();
                continue;
            }
            if (hud.Value.m_gui != null) Destroy(hud.Value.m_gui);
            gone.Add(character);
        }
        foreach (Character character in gone) m_huds.Remove(character);
    }

    public bool ShowingBossHud()
    {
        foreach (Character character in m_huds.Keys)
        {
            if (character != null && character.IsBoss()) return true;
        }
        return false;
    }
}
