// Stand-in for the game's Raven (Hugin/Munin): the tutorial bird that lands near the player with a queued text and
// says it when used (the text is printed to standard output).
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>
/// Queued texts sit in a static list; Update lands the bird by the player with the first unseen
/// text for it, and Interact prints that text and, unless it is static, drops it from the queue.
/// </summary>
public class Raven : MonoBehaviour, Hoverable, Interactable
{
    public class RavenText
    {
        public bool m_alwaysSpawn = true;
        public bool m_munin;
        public int m_priority;
        public string m_key = "";
        public string m_topic = "";
        public string m_label = "";
        public string m_text = "";
        public bool m_static;
    }

    public static bool m_tutorialsEnabled = true;

    private static readonly List<RavenText> m_tempTexts = new List<RavenText>();

    public bool m_isMunin;
    public float m_enemyCheckDistance = 10f;
    public float m_spawnDistance = 15f;
    public float m_despawnDistance = 20f;

    private RavenText m_currentText;
    private GameObject m_groundObject;
    private bool m_hasTalked;
    private bool m_spawned;

    public static void AddTempText(string key, string topic, string text, string label, bool munin)
    {
        if (string.IsNullOrEmpty(key)) return;
        foreach (RavenText have in m_tempTexts)
            if (have.m_key == key) return;
        m_tempTexts.Add(new RavenText { m_key = key, m_topic = topic, m_text = text, m_label = label, m_munin = munin });
    }

    private void Awake()
    {
        m_groundObject = gameObject;
    }

    /// <summary>Lands by the player with the first queued text for this bird, and flies off once it is read.</summary>
    private void Update()
    {
        Player player = Player.m_localPlayer;
        if (player == null || !m_tutorialsEnabled) return;
        if (m_spawned)
        {
            if (m_hasTalked && Vector3.Distance(player.transform.position, transform.position) > m_despawnDistance) Despawn();
            return;
        }
        // Texts are taken in queue order with no priority or enemy check; the game's raven sorts
        // by priority and stays away while enemies are near.
        foreach (RavenText text in m_tempTexts)
        {
            if (text.m_munin != m_isMunin) continue;
            if (player.HaveSeenTutorial(text.m_key)) continue;
            Spawn(text, false);
            return;
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Spawn(RavenText text, bool forceTeleport)
    {
        Player player = Player.m_localPlayer;
        m_currentText = text;
        m_hasTalked = false;
        m_spawned = true;
        if (player != null)
        {
            Vector3 at = player.transform.position + player.transform.forward * 4f;
            if (ZoneSystem.instance != null) at.y = ZoneSystem.instance.GetGroundHeight(at);
            transform.position = at;
        }
    }

    private void Despawn()
    {
        if (m_currentText != null) m_tempTexts.Remove(m_currentText);
        m_currentText = null;
        m_spawned = false;
    }

    private bool IsSpawned() => m_spawned;

    private bool IsAway() => !m_spawned;

    private bool IsFlying() => false;

    public string GetHoverText() => m_currentText != null ? m_currentText.m_topic : "";

    public string GetHoverName() => m_isMunin ? "Munin" : "Hugin";

    /// <summary>Says the current text and marks it seen.</summary>
    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold || m_currentText == null) return false;
        string text = m_currentText.m_text;
        if (Localization.instance != null) text = Localization.instance.Localize(text);
        System.Console.WriteLine((m_isMunin ? "Munin: " : "Hugin: ") + text);
        m_hasTalked = true;
        Player.m_localPlayer?.SetSeenTutorial(m_currentText.m_key);
        if (!m_currentText.m_static) Despawn();
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}
