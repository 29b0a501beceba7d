// Stand-in for the game's ZDO: a networked object's saved state, a key/value store by string key or its hash.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>
/// Values of each kind sit in their own dictionary under the stable hash of their key; every value
/// set and every prefab, position or rotation change bumps DataRevision, and every change of owner
/// bumps OwnerRevision and recomputes Owner from ZDOMan's session ID.
/// </summary>
public class ZDO
{
    public enum ObjectType
    {
        Default,
        Prioritized,
        Solid,
        Terrain
    }

    public ZDOID m_uid;

    private Vector3 m_position;
    private Quaternion m_rotation = Quaternion.identity;
    private int m_prefab;
    private bool m_persistent = true;
    private bool m_distant;
    private ObjectType m_type;

    private readonly Dictionary<int, float> m_floats = new Dictionary<int, float>();
    private readonly Dictionary<int, int> m_ints = new Dictionary<int, int>();
    private readonly Dictionary<int, long> m_longs = new Dictionary<int, long>();
    private readonly Dictionary<int, string> m_strings = new Dictionary<int, string>();
    private readonly Dictionary<int, Vector3> m_vec3s = new Dictionary<int, Vector3>();
    private readonly Dictionary<int, Quaternion> m_quats = new Dictionary<int, Quaternion>();
    private readonly Dictionary<int, byte[]> m_byteArrays = new Dictionary<int, byte[]>();

    internal bool m_valid = true;

    public ZDO() { }

    public ZDO(ZDOID id, Vector3 position)
    {
        m_uid = id;
        m_position = position;
    }

    private long m_owner;

    /// <summary>Whether this machine owns the object (what <see cref="IsOwner"/> reads); set whenever the owner is.</summary>
    public bool Owner { get; internal set; }

    /// <summary>Counts every change of the stored values.</summary>
    public uint DataRevision { get; set; }

    /// <summary>Counts every change of owner.</summary>
    public ushort OwnerRevision { get; set; }

    public bool Persistent
    {
        get => m_persistent;
        set => m_persistent = value;
    }

    public bool IsValid() => m_valid;

    public int GetPrefab() => m_prefab;

    public void SetPrefab(int prefab)
    {
        m_prefab = prefab;
        Changed();
    }

    public Vector3 GetPosition() => m_position;

    public void SetPosition(Vector3 position)
    {
        if (m_position == position) return;
        m_position = position;
        Changed();
    }

    public Quaternion GetRotation() => m_rotation;

    public void SetRotation(Quaternion rotation)
    {
        m_rotation = rotation;
        Changed();
    }

    public void SetType(ObjectType type) => m_type = type;

    public void SetDistant(bool distant) => m_distant = distant;

    public bool HasOwner() => m_owner != 0L;

    /// <summary>The peer that owns the object (0: none).</summary>
    public long GetOwner() => m_owner;

    public bool IsOwner() => Owner;

    public void SetOwner(long uid)
    {
        if (m_owner == uid) return;
        SetOwnerInternal(uid);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    internal void SetOwnerInternal(long uid)
    {
        m_owner = uid;
        Owner = uid == ZDOMan.GetSessionID();
        OwnerRevision++;
    }

    private void Changed() => DataRevision++;

    private static int Hash(string name) => name.GetStableHashCode();

    // Floats
    public void Set(string name, float value) => Set(Hash(name), value);
    public void Set(int hash, float value)
    {
        m_floats[hash] = value;
        Changed();
    }
    public float GetFloat(string name, float defaultValue = 0f) => GetFloat(Hash(name), defaultValue);
    public float GetFloat(int hash, float defaultValue = 0f) => m_floats.TryGetValue(hash, out var v) ? v : defaultValue;

    // Ints
    public void Set(string name, int value) => Set(Hash(name), value);
    public void Set(int hash, int value, bool okForNotOwner = false)
    {
        m_ints[hash] = value;
        Changed();
    }
    public int GetInt(string name, int defaultValue = 0) => GetInt(Hash(name), defaultValue);
    public int GetInt(int hash, int defaultValue = 0) => m_ints.TryGetValue(hash, out var v) ? v : defaultValue;

    // Bools (kept as ints)
    public void Set(string name, bool value) => Set(Hash(name), value ? 1 : 0);
    public void Set(int hash, bool value) => Set(hash, value ? 1 : 0);
    public bool GetBool(string name, bool defaultValue = false) => GetBool(Hash(name), defaultValue);
    public bool GetBool(int hash, bool defaultValue = false) => m_ints.TryGetValue(hash, out var v) ? v != 0 : defaultValue;

    // Longs
    public void Set(string name, long value) => Set(Hash(name), value);
    public void Set(int hash, long value)
    {
        m_longs[hash] = value;
        Changed();
    }
    public long GetLong(string name, long defaultValue = 0L) => GetLong(Hash(name), defaultValue);
    public long GetLong(int hash, long defaultValue = 0L) => m_longs.TryGetValue(hash, out var v) ? v : defaultValue;

    // Strings
    public void Set(string name, string value) => Set(Hash(name), value);
    public void Set(int hash, string value)
    {
        m_strings[hash] = value;
        Changed();
    }
    public string GetString(string name, string defaultValue = "") => GetString(Hash(name), defaultValue);
    public string GetString(int hash, string defaultValue = "") => m_strings.TryGetValue(hash, out var v) ? v : defaultValue;

    // Vectors
    public void Set(string name, Vector3 value) => Set(Hash(name), value);
    public void Set(int hash, Vector3 value)
    {
        m_vec3s[hash] = value;
        Changed();
    }
    public Vector3 GetVec3(string name, Vector3 defaultValue) => GetVec3(Hash(name), defaultValue);
    public Vector3 GetVec3(int hash, Vector3 defaultValue) => m_vec3s.TryGetValue(hash, out var v) ? v : defaultValue;

    // Rotations
    public void Set(string name, Quaternion value) => Set(Hash(name), value);
    public void Set(int hash, Quaternion value)
    {
        m_quats[hash] = value;
        Changed();
    }
    public Quaternion GetQuaternion(string name, Quaternion defaultValue) => GetQuaternion(Hash(name), defaultValue);
    public Quaternion GetQuaternion(int hash, Quaternion defaultValue) => m_quats.TryGetValue(hash, out var v) ? v : defaultValue;

    // Byte arrays
    public void Set(string name, byte[] value) => Set(Hash(name), value);
    public void Set(int hash, byte[] value)
    {
        m_byteArrays[hash] = value;
        Changed();
    }
    public byte[] GetByteArray(string name, byte[] defaultValue = null) => GetByteArray(Hash(name), defaultValue);
    public byte[] GetByteArray(int hash, byte[] defaultValue = null) => m_byteArrays.TryGetValue(hash, out var v) ? v : defaultValue;

    // Object ids (kept as two longs under the key and the key with "_u"/"_i")
    public void Set(string name, ZDOID id)
    {
        Set(Hash(name + "_u"), id.UserID);
        Set(Hash(name + "_i"), (long)id.ID);
    }
    public ZDOID GetZDOID(string name)
    {
        long user = GetLong(Hash(name + "_u"));
        long id = GetLong(Hash(name + "_i"));
        return new ZDOID(user, (uint)id);
    }

    /// <summary>Writes the whole state to a package (position, rotation, prefab, owner and all values).</summary>
    public void Serialize(ZPackage pkg)
    {
        // Serialize writes plain counted sections in a fixed order, and Deserialize reads them
        // back in that order; the game's ZDO uses a different layout marked by flag bits, so a
        // package from one does not load in the other.
        pkg.Write(m_position);
        pkg.Write(m_rotation);
        pkg.Write(m_prefab);
        pkg.Write(m_owner);
        pkg.Write(m_floats.Count);
        foreach (var kv in m_floats) { pkg.Write(kv.Key); pkg.Write(kv.Value); }
        pkg.Write(m_ints.Count);
        foreach (var kv in m_ints) { pkg.Write(kv.Key); pkg.Write(kv.Value); }
        pkg.Write(m_longs.Count);
        foreach (var kv in m_longs) { pkg.Write(kv.Key); pkg.Write(kv.Value); }
        pkg.Write(m_strings.Count);
        foreach (var kv in m_strings) { pkg.Write(kv.Key); pkg.Write(kv.Value); }
        pkg.Write(m_vec3s.Count);
        foreach (var kv in m_vec3s) { pkg.Write(kv.Key); pkg.Write(kv.Value); }
        pkg.Write(m_quats.Count);
        foreach (var kv in m_quats) { pkg.Write(kv.Key); pkg.Write(kv.Value); }
        pkg.Write(m_byteArrays.Count);
        foreach (var kv in m_byteArrays) { pkg.Write(kv.Key); pkg.Write(kv.Value); }
    }

    /// <summary>Reads what <see cref="Serialize"/> wrote.</summary>
    public void Deserialize(ZPackage pkg)
    {
        m_position = pkg.ReadVector3();
        m_rotation = pkg.ReadQuaternion();
        m_prefab = pkg.ReadInt();
        m_owner = pkg.ReadLong();
        Owner = m_owner == ZDOMan.GetSessionID();
        for (int n = pkg.ReadInt(); n > 0; n--) m_floats[pkg.ReadInt()] = pkg.ReadSingle();
        for (int n = pkg.ReadInt(); n > 0; n--) m_ints[pkg.ReadInt()] = pkg.ReadInt();
        for (int n = pkg.ReadInt(); n > 0; n--) m_longs[pkg.ReadInt()] = pkg.ReadLong();
        for (int n = pkg.ReadInt(); n > 0; n--) m_strings[pkg.ReadInt()] = pkg.ReadString();
        for (int n = pkg.ReadInt(); n > 0; n--) m_vec3s[pkg.ReadInt()] = pkg.ReadVector3();
        for (int n = pkg.ReadInt(); n > 0; n--) m_quats[pkg.ReadInt()] = pkg.ReadQuaternion();
        for (int n = pkg.ReadInt(); n > 0; n--) m_byteArrays[pkg.ReadInt()] = pkg.ReadByteArray();
        Changed();
    }

    public override string ToString() => m_uid.ToString();
}
