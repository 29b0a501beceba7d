// Stand-in for the game's EnvMan: the day cycle worked out from the game time (a day of m_dayLengthSec seconds, night before a quarter and after three quarters of it) and the weather, clear unless one is forced.
using UnityEngine;

public class EnvMan : MonoBehaviour
{
    public static EnvMan instance;

    public long m_dayLengthSec = 1800L;
    public bool m_debugTimeOfDay;
    public float m_debugTime = 0.5f;
    public string m_debugEnv = "";

    private string m_forceEnv = "";
    private bool m_skipTime;
    private double m_skipTarget;

    protected virtual void Awake()
    {
        instance = this;
    }

    protected virtual void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    // A skip to morning moves the game clock forward a little each frame until morning.
    protected virtual void Update()
    {
        if (!m_skipTime || ZNet.instance == null) return;
        double now = ZNet.instance.GetTimeSeconds();
        double step = m_dayLengthSec * 0.01;
        if (now + step >= m_skipTarget)
        {
            ZNet.instance.SetNetTime(m_skipTarget);
            m_skipTime = false;
        }
        else
        {
            ZNet.instance.SetNetTime(now + step);
        }
    }

    private double Now()
    {
        return ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : Time.time;
    }

    public int GetDay()
    {
        return GetDay(Now());
    }

    public int GetDay(double time)
    {
        return (int)(time / m_dayLengthSec);
    }

    // How far into its day the time is, from 0 to 1 (a debug time of day when that is set).
    public float GetDayFraction()
    {
        if (m_debugTimeOfDay) return m_debugTime;
        return GetDayFraction(Now());
    }

    public float GetDayFraction(double time)
    {
        double day = time / m_dayLengthSec;
        return (float)(day - System.Math.Floor(day));
    }

    public double GetMorningStartSec(int day)
    {
        return day * (double)m_dayLengthSec + m_dayLengthSec * 0.25;
    }

    public static bool IsNight()
    {
        if (instance == null) return false;
        float fraction = instance.GetDayFraction();
        return fraction < 0.25f || fraction > 0.75f;
    }

    public static bool IsDay()
    {
        return !IsNight();
    }

    public static bool IsAfternoon()
    {
        if (instance == null) return false;
        float fraction = instance.GetDayFraction();
        return fraction > 0.5f && fraction <= 0.75f;
    }

    public void SetForceEnvironment(string env)
    {
        m_forceEnv = env ?? "";
    }

    public string GetCurrentEnvironment()
    {
        if (!string.IsNullOrEmpty(m_debugEnv)) return m_debugEnv;
        return string.IsNullOrEmpty(m_forceEnv) ? "Clear" : m_forceEnv;
    }

    // Rain and storms make things wet.
    public static bool IsWet()
    {
        if (instance == null) return false;
        string env = instance.GetCurrentEnvironment();
        return env.Contains("Rain") || env.Contains("Thunder") || env.Contains("Storm");
    }

    public static bool IsCold()
    {
        return instance != null && (IsNight() || instance.GetCurrentEnvironment().Contains("Snow"));
    }

    public static bool IsFreezing()
    {
        return instance != null && instance.GetCurrentEnvironment().Contains("Snow");
    }

    public bool IsTimeSkipping()
    {
        return m_skipTime;
    }

    // Moves the game time on to the next day's morning.
    public void SkipToMorning()
    {
        m_skipTarget = GetMorningStartSec(GetDay(Now()) + 1);
        m_skipTime = true;
    }
}
