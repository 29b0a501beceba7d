// Stand-in for the game's ZSyncAnimation: animator values a character shares over the network (kept locally).
using System.Collections.Generic;
using UnityEngine;

public class ZSyncAnimation : MonoBehaviour
{
    public List<string> m_syncBools = new List<string>();
    public List<string> m_syncFloats = new List<string>();
    public List<string> m_syncInts = new List<string>();

    private readonly Dictionary<string, bool> m_bools = new Dictionary<string, bool>();
    private readonly Dictionary<string, float> m_floats = new Dictionary<string, float>();
    private readonly List<string> m_triggers = new List<string>();

    public void SetBool(string name, bool value) => m_bools[name] = value;

    public bool GetBool(string name) => m_bools.TryGetValue(name, out bool v) && v;

    public void SetFloat(string name, float value) => m_floats[name] = value;

    public void SetTrigger(string name) => m_triggers.Add(name);

    /// <summary>
    /// This does nothing here. The game's ZSyncAnimation sets its animator's speed.
    /// </summary>
    public void SetSpeed(float speed) { }
}
