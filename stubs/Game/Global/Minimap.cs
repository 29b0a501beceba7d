// Stand-in for the game's Minimap: the map's pins (no map is drawn).
using System.Collections.Generic;
using UnityEngine;

public class Minimap : MonoBehaviour
{
    public enum PinType
    {
        Icon0,
        Icon1,
        Icon2,
        Icon3,
        Death,
        Bed,
        Icon4,
        Shout,
        None,
        Boss,
        Player,
        RandomEvent,
        Ping,
        EventArea,
        Hildir1,
        Hildir2,
        Hildir3
    }

    public class PinData
    {
        public string m_name = "";
        public PinType m_type;
        public Vector3 m_pos;
        public bool m_save;
        public bool m_checked;
        public long m_ownerID;
    }

    public static Minimap instance;

    public GameObject m_smallRoot;
    public GameObject m_largeRoot;

    private readonly List<PinData> m_pins = new List<PinData>();
    private bool m_open;

    private void Awake()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    /// <summary>
    /// Always false here, since nothing sets m_open; the game's is true while the large map is
    /// shown.
    /// </summary>
    public static bool IsOpen() => instance != null && instance.m_open;

    /// <summary>
    /// The author is ignored here.
    /// </summary>
    public PinData AddPin(Vector3 pos, PinType type, string name, bool save, bool isChecked, long ownerID = 0L, Splatform.PlatformUserID author = default)
    {
        var pin = new PinData { m_name = name, m_type = type, m_pos = pos, m_save = save, m_checked = isChecked, m_ownerID = ownerID };
        m_pins.Add(pin);
        return pin;
    }

    public void RemovePin(PinData pin) => m_pins.Remove(pin);
}
