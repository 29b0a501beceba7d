// Stand-in for the game's FejdStartup: the main menu: the character profiles, the worlds to pick from and starting the picked world.
using System.Collections.Generic;
using System.Collections;
using System.Runtime.CompilerServices;
using UnityEngine;

public class FejdStartup : MonoBehaviour
{
    public static FejdStartup instance;

    private List<PlayerProfile> m_profiles = new List<PlayerProfile>();
    private List<World> m_worlds = new List<World>();
    private int m_profileIndex;
    private World m_world;
    private ServerJoinData m_joinServer;

    protected virtual void Awake()
    {
        instance = this;
        if (m_profiles.Count == 0)
        {
            var profile = new PlayerProfile("Player");
            profile.SetName("Player");
            m_profiles.Add(profile);
        }
    }

    protected virtual void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start()
    {
        SetupGui();
        StartCoroutine(TryPlayIntroCinematic());
    }

    // The menu's texts: none are drawn here.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void SetupGui()
    {
    }

    // No intro is played.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private IEnumerator TryPlayIntroCinematic()
    {
        yield break;
    }

    private void OnStartGame()
    {
    }

    private void SetSelectedProfile(string filename)
    {
        int index = m_profiles.FindIndex(p => p.GetFilename() == filename);
        m_profileIndex = index >= 0 ? index : 0;
    }

    private void OnCharacterStart()
    {
        UpdateWorldList(true);
    }

    // Drops worlds that are gone from the list; the worlds made are added to it when made.
    private void UpdateWorldList(bool centerSelection)
    {
        m_worlds.RemoveAll(w => w == null);
    }

    private void SetSelectedWorld(int index, bool centerSelection)
    {
        m_world = index >= 0 && index < m_worlds.Count ? m_worlds[index] : null;
    }

    // Loads the picked world with the picked character.
    private void OnWorldStart()
    {
        if (m_world == null) return;
        PlayerProfile profile = m_profileIndex < m_profiles.Count ? m_profiles[m_profileIndex] : null;
        WorldLoader.Load(m_world.m_name, profile != null ? profile.GetName() : "Player");
    }

    private void SetServerToJoin(ServerJoinData serverData)
    {
        m_joinServer = serverData;
    }

    // There is no other machine to join: the game is always its own server here.
    private void JoinServer()
    {
        if (m_joinServer != null) System.Console.WriteLine("No server to join: the game runs on this machine only.");
    }
}
