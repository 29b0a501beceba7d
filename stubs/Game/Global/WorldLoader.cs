// The host's part (not a stand-in for a game class): loads a world the way the game's start does - the network on one
// machine that is the server (ZNet, ZDOMan, ZRoutedRpc), ZNetScene, ObjectDB, ZoneSystem, EnvMan and the other
// managers, the world generator for the world's name, the start location, and the local player at the spawn point.
using UnityEngine;

public static class WorldLoader
{
    /// <summary>The object holding the managers of the loaded world.</summary>
    public static GameObject Root { get; private set; }

    /// <summary>The player prefab (inactive, registered with ZNetScene as "Player"); the local player is a copy.</summary>
    public static GameObject PlayerPrefab { get; private set; }

    /// <summary>
    /// Loads the world of that name (names starting "VCTest" are the mod's test worlds) and spawns the local player
    /// called playerName at its start. Prefabs for ZNetScene and items for ObjectDB are added by the caller (or by
    /// Jotunn's managers) to <see cref="ZNetScene.m_prefabs"/> and <see cref="ObjectDB.m_items"/>.
    /// </summary>
    public static Player Load(string worldName, string playerName = "Player")
    {
        if (Root != null) Unload();
        Root = new GameObject("_GameMain");
        ZNet net = Root.AddComponent<ZNet>();
        World world = World.GetCreateWorld(worldName, FileHelpers.FileSource.Local);
        net.World = world;
        WorldGenerator.Initialize(world);

        Root.AddComponent<ObjectDB>();
        Root.AddComponent<ZNetScene>();
        Root.AddComponent<Pathfinding>();
        Root.AddComponent<RandEventSystem>();
        Root.AddComponent<Game>();
        EnvMan env = Root.AddComponent<EnvMan>();
        // A new world's days are counted from 1: its clock starts on the morning of day 1.
        net.SetNetTime(env.GetMorningStartSec(1));
        Root.AddComponent<MessageHud>();
        Root.AddComponent<Minimap>();
        Root.AddComponent<TextInput>();
        Root.AddComponent<TextViewer>();
        Root.AddComponent<Tutorial>();
        Root.AddComponent<Console>();
        Root.AddComponent<Chat>();
        Root.AddComponent<Hud>();
        var inventory = Root.AddComponent<InventoryGui>();
        // The inventory window's player grid: its slot prefab carries the game's tooltip, whose box prefab every tooltip shares.
        var grid = new GameObject("PlayerGrid", typeof(RectTransform));
        grid.transform.SetParent(Root.transform, false);
        inventory.m_playerGrid = grid.AddComponent<InventoryGrid>();
        var slot = new GameObject("InventoryElement", typeof(RectTransform));
        slot.SetActive(false);
        slot.transform.SetParent(grid.transform, false);
        var box = new GameObject("InventoryTooltip", typeof(RectTransform));
        box.SetActive(false);
        box.transform.SetParent(slot.transform, false);
        slot.AddComponent<UITooltip>().m_tooltipPrefab = box;
        inventory.m_playerGrid.m_elementPrefab = slot;
        Root.AddComponent<EnemyHud>();
        var camera = new GameObject("GameCamera");
        camera.tag = "MainCamera";
        camera.transform.SetParent(Root.transform);
        camera.AddComponent<Camera>();
        camera.AddComponent<GameCamera>();

        ZoneSystem zones = Root.AddComponent<ZoneSystem>();
        // The physics' ground is the world's terrain, as the game's terrain colliders are.
        Physics.GroundHeight = (x, z) => ZoneSystem.instance != null ? ZoneSystem.instance.GetGroundHeight(new Vector3(x, 0f, z)) : 0f;
        string start = Game.instance != null && !string.IsNullOrEmpty(Game.instance.m_StartLocation) ? Game.instance.m_StartLocation : "StartTemple";
        // The start location's prefab: a blank placeholder (no art).
        var startPrefab = new GameObject(start);
        startPrefab.SetActive(false);
        zones.m_locations.Add(new ZoneSystem.ZoneLocation { m_prefabName = start, m_prefab = new SoftReferenceableAssets.SoftReference<GameObject>(startPrefab), m_iconAlways = true });
        zones.GenerateLocationsIfNeeded();

        PlayerPrefab = MakePlayerPrefab();
        ZNetScene.instance.m_prefabs.Add(PlayerPrefab);

        if (!zones.GetLocationIcon(start, out Vector3 spawn)) spawn = Vector3.zero;
        spawn.y = zones.GetGroundHeight(spawn);
        return SpawnPlayer(spawn, playerName);
    }

    /// <summary>The player prefab: active itself (as a prefab asset is, so its copies wake) but kept under an inactive holder, so it wakes (and gets its ZDO) only in its copies.</summary>
    private static GameObject MakePlayerPrefab()
    {
        var holder = new GameObject("PlayerPrefabHolder");
        holder.SetActive(false);
        Object.DontDestroyOnLoad(holder);
        var prefab = new GameObject("Player");
        prefab.transform.SetParent(holder.transform, false);
        prefab.layer = LayerMask.NameToLayer("character");
        prefab.AddComponent<ZNetView>().m_persistent = true;
        // The body: a capsule standing on the feet, and a rigidbody.
        prefab.AddComponent<CapsuleCollider>().center = new Vector3(0f, 1f, 0f);
        prefab.AddComponent<Rigidbody>();
        Player body = prefab.AddComponent<Player>();
        prefab.AddComponent<VisEquipment>().m_isPlayer = true;
        // The grave a dead player leaves: a networked chest with the game's TombStone on it.
        // Like the player prefab, it is active itself under the inactive holder, so only its copies wake.
        var tombstone = new GameObject("Player_tombstone");
        tombstone.transform.SetParent(holder.transform, false);
        tombstone.AddComponent<ZNetView>().m_persistent = true;
        tombstone.AddComponent<Container>().m_name = "$piece_tombstone";
        tombstone.AddComponent<TombStone>();
        ZNetScene.instance?.m_prefabs.Add(tombstone);
        body.m_tombstone = tombstone;
        prefab.AddComponent<ZSyncAnimation>();
        prefab.AddComponent<Skills>();
        return prefab;
    }

    /// <summary>Puts the local player (a copy of the player prefab) at that point and marks it spawned.</summary>
    public static Player SpawnPlayer(Vector3 at, string playerName)
    {
        if (PlayerPrefab == null) PlayerPrefab = MakePlayerPrefab();
        GameObject go = Object.Instantiate(PlayerPrefab, at, Quaternion.identity);
        go.SetActive(true);
        Player player = go.GetComponent<Player>();
        player.SetLocalPlayer(playerName);
        player.OnSpawned();

        var hugin = new GameObject("Hugin");
        hugin.transform.position = at + Vector3.forward * 4f;
        hugin.AddComponent<Raven>();
        return player;
    }

    /// <summary>Destroys the loaded world's objects (the local player and the managers).</summary>
    public static void Unload()
    {
        if (Player.m_localPlayer != null) Object.Destroy(Player.m_localPlayer.gameObject);
        if (Root != null) Object.Destroy(Root);
        if (PlayerPrefab != null) Object.Destroy(PlayerPrefab);
        Root = null;
        PlayerPrefab = null;
        WorldGenerator.Deitialize();
    }
}
