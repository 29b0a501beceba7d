// Stand-in for the game's Chat: the chat window, whose lines are printed to standard output, and the texts shown over characters' heads (kept in m_npcTexts, timed out by game time).
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;

public class Chat : Terminal
{
    // A text shown over a talker.
    public class NpcText
    {
        public string m_topic = "";
        public string m_text = "";
        public GameObject m_go;
        public Vector3 m_offset = Vector3.zero;
        public float m_cullDistance = 20f;
        public GameObject m_gui;
        public bool m_timeout = true;
        public float m_ttl;
        public TextMeshProUGUI m_textField;
        public TextMeshProUGUI m_topicField;

        // Puts the text (localized) in the text field.
        public void UpdateText()
        {
            if (m_textField != null) m_textField.text = Localization.instance.Localize(m_text);
        }

        public void SetVisible(bool visible)
        {
            if (m_gui != null) m_gui.SetActive(visible);
        }

        public bool IsVisible()
        {
            return m_gui != null && m_gui.activeSelf;
        }
    }

    public static Chat instance;

    public GameObject m_chatWindow;
    public GameObject m_npcTextBase;
    public float m_hideDelay = 10f;

    private List<NpcText> m_npcTexts = new List<NpcText>();
    private float m_hideTimer = 9999f;
    private bool m_focus;

    protected virtual void Awake()
    {
        instance = this;
        if (m_chatWindow == null) m_chatWindow = new GameObject("Chat");
    }

    protected virtual void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    protected virtual void Update()
    {
        m_hideTimer += Time.deltaTime;
        UpdateNpcTexts(Time.deltaTime);
    }

    public bool HasFocus()
    {
        return m_focus;
    }

    public bool IsChatDialogWindowVisible()
    {
        return m_hideTimer < m_hideDelay;
    }

    // A line in the chat window: printed, and the window shown for a while.
    public void AddMessage(string text)
    {
        AddString(text);
        m_hideTimer = 0f;
    }

    // Shows (or replaces) the text over the talker for ttl seconds (0: until cleared), printed as "[topic] text".
    public void SetNpcText(GameObject talker, Vector3 offset, float cullDistance, float ttl, string topic, string text, bool large)
    {
        if (talker == null) return;
        ClearNpcText(talker);
        var gui = new GameObject("NpcText");
        var npcText = new NpcText
        {
            m_go = talker,
            m_offset = offset,
            m_cullDistance = cullDistance,
            m_ttl = ttl,
            m_timeout = ttl > 0f,
            m_topic = topic ?? "",
            m_text = text ?? "",
            m_gui = gui
        };
        npcText.m_textField = gui.AddComponent<TextMeshProUGUI>();
        npcText.UpdateText();
        m_npcTexts.Add(npcText);
        string said = Localization.instance.Localize(npcText.m_text);
        System.Console.WriteLine(string.IsNullOrEmpty(npcText.m_topic) ? talker.name + ": " + said : "[" + Localization.instance.Localize(npcText.m_topic) + "] " + said);
    }

    public void ClearNpcText(GameObject talker)
    {
        for (int i = m_npcTexts.Count - 1; i >= 0; i--)
        {
            if (m_npcTexts[i].m_go == talker) ClearNpcText(m_npcTexts[i]);
        }
    }

    private void ClearNpcText(NpcText text)
    {
        if (text.m_gui != null) Destroy(text.m_gui);
        m_npcTexts.Remove(text);
    }

    public int CurrentNpcTexts()
    {
        return m_npcTexts.Count;
    }

    public bool IsDialogVisible(GameObject talker)
    {
        foreach (NpcText text in m_npcTexts)
        {
            if (text.m_go == talker) return true;
        }
        return false;
    }

    // Counts the texts' time down and drops those timed out or whose talker is gone.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateNpcTexts(float dt)
    {
        for (int i = m_npcTexts.Count - 1; i >= 0; i--)
        {
            NpcText text = m_npcTexts[i];
            if (text.m_go == null)
            {
                ClearNpcText(text);
                continue;
            }
            if (!text.m_timeout) continue;
            text.m_ttl -= dt;
            if (text.m_ttl <= 0f) ClearNpcText(text);
        }
    }
}
