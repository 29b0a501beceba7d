// Stand-in for the game's Game: the running game session: world difficulty rates, the player's profile, respawn, the time scale and logout.
using System.Runtime.CompilerServices;
using UnityEngine;

public class Game : MonoBehaviour
{
    public static Game instance;

    public static int m_worldLevel;
    public static float m_durabilityRate = 1f;
    public static float m_enemyDamageRate = 1f;
    public static float m_playerDamageRate = 1f;

    public string m_StartLocation = "StartTemple";
    public string m_devWorldName = "";

    private PlayerProfile m_playerProfile = new PlayerProfile();
    private bool m_requestRespawn;
    private float m_respawnWait;
    private float m_timeScale = 1f;
    private bool m_shuttingDown;

    protected virtual void Awake()
    {
        instance = this;
    }

    protected virtual void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    // The game has begun; mods register their network calls after it.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Start()
    {
        m_shuttingDown = false;
    }

    // The game's time scale holds unless the game is paused.
    protected virtual void Update()
    {
        if (Time.timeScale > 0f && !Mathf.Approximately(Time.timeScale, m_timeScale)) Time.timeScale = m_timeScale;
        UpdateRespawn(Time.deltaTime);
    }

    public PlayerProfile GetPlayerProfile()
    {
        return m_playerProfile;
    }

    public void SavePlayerProfile(bool setLogoutPoint)
    {
        m_playerProfile?.Save();
    }

    public void RequestRespawn(float delay, bool afterDeath = false)
    {
        m_requestRespawn = true;
        m_respawnWait = delay;
    }

    // Counts down a requested respawn; the spawn point is the start location.
    public void UpdateRespawn(float dt)
    {
        if (!m_requestRespawn) return;
        m_respawnWait -= dt;
        if (m_respawnWait > 0f) return;
        if (!FindSpawnPoint(out Vector3 point, out bool usedLogoutPoint, dt)) return;
        m_requestRespawn = false;
        if (Player.m_localPlayer != null) Player.m_localPlayer.transform.position = point;
        else WorldLoader.SpawnPlayer(point, m_playerProfile != null && !string.IsNullOrEmpty(m_playerProfile.GetName()) ? m_playerProfile.GetName() : "Player");
    }

    public bool FindSpawnPoint(out Vector3 point, out bool usedLogoutPoint, float dt)
    {
        usedLogoutPoint = false;
        point = Vector3.zero;
        if (ZoneSystem.instance != null && ZoneSystem.instance.GetLocationIcon(m_StartLocation, out Vector3 start))
        {
            point = start + Vector3.up * 2f;
        }
        if (ZoneSystem.instance != null) point.y = ZoneSystem.instance.GetGroundHeight(point);
        return true;
    }

    // How much more damage players take from enemies in this world.
    public float GetDifficultyDamageScalePlayer(Vector3 pos)
    {
        return m_enemyDamageRate;
    }

    public float GetDifficultyDamageScaleEnemy(Vector3 pos)
    {
        return m_playerDamageRate;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Logout(bool save = true, bool changeToStartScene = true)
    {
        if (m_shuttingDown) return;
        m_shuttingDown = true;
        if (save) SavePlayerProfile(true);
    }

    public bool IsShuttingDown()
    {
        return m_shuttingDown;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnApplicationQuit()
    {
        Logout(true, false);
    }
}
