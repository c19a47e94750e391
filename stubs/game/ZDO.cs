// Stand-in for the game's ZDO (Valheim, not served by any registry): the saved and replicated state
// of one network object. It holds its id, prefab hash, position, rotation, owner (a peer's session
// id) and typed values under int keys (string keys are hashed with GetStableHashCode; bools are
// stored as ints). Every change of owner raises OwnerRevision and every change of data raises the
// data revision; ZDOMan compares them to decide what to send to a peer and what to accept from one.
// A ZDO is valid until ZDOMan destroys it.
using System;
using System.Collections.Generic;
using UnityEngine;

public class ZDO
{
    public enum ObjectType
    {
        Default,
        Solid
    }

    public ZDOID m_uid;

    internal int m_prefab;
    internal Vector3 m_position;
    internal Quaternion m_rotation = Quaternion.identity;
    internal long m_owner;
    internal bool m_persistent;
    internal ObjectType m_type;
    internal bool m_valid = true;
    internal uint m_dataRevision;

    readonly Dictionary<int, float> m_floats = new Dictionary<int, float>();
    readonly Dictionary<int, int> m_ints = new Dictionary<int, int>();
    readonly Dictionary<int, long> m_longs = new Dictionary<int, long>();
    readonly Dictionary<int, string> m_strings = new Dictionary<int, string>();
    readonly Dictionary<int, byte[]> m_byteArrays = new Dictionary<int, byte[]>();

    internal ZDO(ZDOID id) => m_uid = id;

    public ushort OwnerRevision { get; internal set; }
    public bool Persistent => m_persistent;

    public bool IsValid() => m_valid;
    public int GetPrefab() => m_prefab;
    public Vector3 GetPosition() => m_position;

    public long GetOwner() => m_owner;
    public bool IsOwner() => m_owner != 0L && m_owner == ZDOMan.GetSessionID();

    public void SetOwner(long uid)
    {
        if (m_owner == uid) return;
        m_owner = uid;
        OwnerRevision++;
    }

    internal void SetPosition(Vector3 position)
    {
        if (position == m_position) return;
        m_position = position;
        m_dataRevision++;
    }

    internal void SetRotation(Quaternion rotation)
    {
        if (rotation.x == m_rotation.x && rotation.y == m_rotation.y && rotation.z == m_rotation.z && rotation.w == m_rotation.w) return;
        m_rotation = rotation;
        m_dataRevision++;
    }

    public float GetFloat(int hash, float defaultValue = 0f) => m_floats.TryGetValue(hash, out var v) ? v : defaultValue;
    public int GetInt(int hash, int defaultValue = 0) => m_ints.TryGetValue(hash, out var v) ? v : defaultValue;
    public int GetInt(string name, int defaultValue = 0) => GetInt(name.GetStableHashCode(), defaultValue);
    public long GetLong(int hash, long defaultValue = 0L) => m_longs.TryGetValue(hash, out var v) ? v : defaultValue;
    public long GetLong(string name, long defaultValue = 0L) => GetLong(name.GetStableHashCode(), defaultValue);
    public bool GetBool(int hash, bool defaultValue = false) => m_ints.TryGetValue(hash, out var v) ? v != 0 : defaultValue;
    public bool GetBool(string name, bool defaultValue = false) => GetBool(name.GetStableHashCode(), defaultValue);
    public string GetString(string name, string defaultValue = "") => m_strings.TryGetValue(name.GetStableHashCode(), out var v) ? v : defaultValue;

    public byte[] GetByteArray(string name, byte[] defaultValue = null)
        => m_byteArrays.TryGetValue(name.GetStableHashCode(), out var v) ? v : defaultValue;

    public void Set(int hash, float value) => Put(m_floats, hash, value);
    public void Set(int hash, int value) => Put(m_ints, hash, value);
    public void Set(int hash, long value) => Put(m_longs, hash, value);
    public void Set(int hash, bool value) => Put(m_ints, hash, value ? 1 : 0);
    public void Set(string name, int value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, long value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, bool value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, string value) => Put(m_strings, name.GetStableHashCode(), value ?? "");

    public void Set(string name, byte[] bytes)
    {
        int hash = name.GetStableHashCode();
        if (m_byteArrays.TryGetValue(hash, out var old) && old.AsSpan().SequenceEqual(bytes)) return;
        m_byteArrays[hash] = (byte[])bytes.Clone();
        m_dataRevision++;
    }

    void Put<T>(Dictionary<int, T> values, int hash, T value)
    {
        if (values.TryGetValue(hash, out var old) && EqualityComparer<T>.Default.Equals(old, value)) return;
        values[hash] = value;
        m_dataRevision++;
    }

    /// <summary>Everything but the id and the revisions: prefab, flags, owner, transform, values.</summary>
    internal void Serialize(ZPackage pkg)
    {
        pkg.Write(m_prefab);
        pkg.Write(m_persistent);
        pkg.Write((int)m_type);
        pkg.Write(m_owner);
        pkg.Write(m_position);
        pkg.Write(m_rotation);
        pkg.Write(m_floats.Count);
        foreach (var pair in m_floats) { pkg.Write(pair.Key); pkg.Write(pair.Value); }
        pkg.Write(m_ints.Count);
        foreach (var pair in m_ints) { pkg.Write(pair.Key); pkg.Write(pair.Value); }
        pkg.Write(m_longs.Count);
        foreach (var pair in m_longs) { pkg.Write(pair.Key); pkg.Write(pair.Value); }
        pkg.Write(m_strings.Count);
        foreach (var pair in m_strings) { pkg.Write(pair.Key); pkg.Write(pair.Value); }
        pkg.Write(m_byteArrays.Count);
        foreach (var pair in m_byteArrays) { pkg.Write(pair.Key); pkg.Write(pair.Value); }
    }

    /// <summary>Reads what Serialize wrote; the owner is applied only when takeOwner is set.</summary>
    internal void Deserialize(ZPackage pkg, bool takeData, bool takeOwner)
    {
        int prefab = pkg.ReadInt();
        bool persistent = pkg.ReadBool();
        var type = (ObjectType)pkg.ReadInt();
        long owner = pkg.ReadLong();
        var position = pkg.ReadVector3();
        var rotation = pkg.ReadQuaternion();
        var floats = new Dictionary<int, float>();
        for (int i = pkg.ReadInt(); i > 0; i--) floats[pkg.ReadInt()] = pkg.ReadSingle();
        var ints = new Dictionary<int, int>();
        for (int i = pkg.ReadInt(); i > 0; i--) ints[pkg.ReadInt()] = pkg.ReadInt();
        var longs = new Dictionary<int, long>();
        for (int i = pkg.ReadInt(); i > 0; i--) longs[pkg.ReadInt()] = pkg.ReadLong();
        var strings = new Dictionary<int, string>();
        for (int i = pkg.ReadInt(); i > 0; i--) strings[pkg.ReadInt()] = pkg.ReadString();
        var bytes = new Dictionary<int, byte[]>();
        for (int i = pkg.ReadInt(); i > 0; i--) bytes[pkg.ReadInt()] = pkg.ReadByteArray();
        if (takeOwner) m_owner = owner;
        if (!takeData) return;
        m_prefab = prefab;
        m_persistent = persistent;
        m_type = type;
        m_position = position;
        m_rotation = rotation;
        Replace(m_floats, floats);
        Replace(m_ints, ints);
        Replace(m_longs, longs);
        Replace(m_strings, strings);
        Replace(m_byteArrays, bytes);
    }

    static void Replace<T>(Dictionary<int, T> target, Dictionary<int, T> source)
    {
        target.Clear();
        foreach (var pair in source) target[pair.Key] = pair.Value;
    }
}
