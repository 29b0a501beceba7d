// Stand-in for the game's Tutorial: the tutorial texts by name, handed to the raven when shown.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Tutorial : MonoBehaviour
{
    [Serializable]
    public class TutorialText
    {
        public string m_name = "";
        public string m_globalKeyTrigger = "";
        public string m_tutorialTrigger = "";
        public string m_topic = "";
        public string m_label = "";
        public bool m_isMunin;
        public string m_text = "";
    }

    public static Tutorial instance;

    public List<TutorialText> m_texts = new List<TutorialText>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public void ShowText(string name, bool force)
    {
        foreach (TutorialText text in m_texts)
        {
            if (text.m_name != name) continue;
            Raven.AddTempText(text.m_name, text.m_topic, text.m_text, text.m_label, text.m_isMunin);
            return;
        }
    }
}
