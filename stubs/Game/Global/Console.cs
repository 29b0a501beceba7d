// Stand-in for the game's Console: the game console; its lines are printed to standard output (Terminal.AddString) and typed lines run its commands.
public class Console : Terminal
{
    public static Console instance;

    private bool m_visible;
    private static bool m_cheat;

    protected virtual void Awake()
    {
        instance = this;
        new ConsoleCommand("devcommands", "enables cheats", args =>
        {
            m_cheat = !m_cheat;
            args.Context.AddString("Dev commands: " + m_cheat);
        });
    }

    public bool IsCheatsEnabled()
    {
        return m_cheat;
    }

    protected virtual void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public static bool IsVisible()
    {
        return instance != null && instance.m_visible;
    }

    public void SetVisible(bool visible)
    {
        m_visible = visible;
    }

    public void Print(string text)
    {
        AddString(text);
    }
}
