// Stand-in for the game's Sign: a piece with a text that a player writes (kept in its ZDO).
using UnityEngine;

public class Sign : MonoBehaviour, Hoverable, Interactable, TextReceiver
{
    public TMPro.TMP_Text m_textWidget;
    public string m_name = "Sign";
    public string m_defaultText = "Sign";
    public int m_characterLimit = 50;

    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        UpdateText();
    }

    public string GetText()
    {
        return m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetString(ZDOVars.s_text, m_defaultText) : m_defaultText;
    }

    public void SetText(string text)
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        m_nview.ClaimOwnership();
        m_nview.GetZDO().Set(ZDOVars.s_text, text);
        UpdateText();
    }

    private void UpdateText()
    {
        if (m_textWidget != null) m_textWidget.text = GetText();
    }

    public string GetHoverText() => "\"" + GetText() + "\"";

    public string GetHoverName() => m_name;

    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold) return false;
        // No private-area access check here; the game's Sign returns false without asking for text
        // where a ward denies access.
        TextInput.instance?.RequestText(this, "$piece_sign_input", m_characterLimit);
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}
