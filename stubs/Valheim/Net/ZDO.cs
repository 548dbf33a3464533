// Stand-in for the game itself: ZDO, a network object's data (position, owner and the values stored by key), kept in memory.
using System.Collections.Generic;
using UnityEngine;

public class ZDO
{
    public ZDOID m_uid;

    private readonly Dictionary<int, int> m_ints = new Dictionary<int, int>();
    private readonly Dictionary<int, long> m_longs = new Dictionary<int, long>();
    private readonly Dictionary<int, float> m_floats = new Dictionary<int, float>();
    private readonly Dictionary<int, string> m_strings = new Dictionary<int, string>();
    private readonly Dictionary<int, Vector3> m_vecs = new Dictionary<int, Vector3>();
    private readonly Dictionary<int, Quaternion> m_quats = new Dictionary<int, Quaternion>();
    private readonly Dictionary<int, byte[]> m_bytes = new Dictionary<int, byte[]>();
    private readonly Dictionary<int, ZDOID> m_ids = new Dictionary<int, ZDOID>();

    private Vector3 m_position;
    private Quaternion m_rotation = Quaternion.identity;
    private int m_prefab;
    private long m_owner;
    internal bool m_valid = true;

    public bool Persistent { get; set; } = true;
    public uint DataRevision { get; private set; }

    public ZDO(ZDOID id, Vector3 position)
    {
        m_uid = id;
        m_position = position;
    }

    public bool IsValid() => m_valid;

    private void Changed() => DataRevision++;

    public void Set(int hash, int value, bool okForNotOwner = false) { m_ints[hash] = value; Changed(); }
    public void Set(int hash, long value, bool okForNotOwner = false) { m_longs[hash] = value; Changed(); }
    public void Set(int hash, float value, bool okForNotOwner = false) { m_floats[hash] = value; Changed(); }
    public void Set(int hash, bool value, bool okForNotOwner = false) { m_ints[hash] = value ? 1 : 0; Changed(); }
    public void Set(int hash, string value, bool okForNotOwner = false) { m_strings[hash] = value; Changed(); }
    public void Set(int hash, Vector3 value, bool okForNotOwner = false) { m_vecs[hash] = value; Changed(); }
    public void Set(int hash, Quaternion value, bool okForNotOwner = false) { m_quats[hash] = value; Changed(); }
    public void Set(int hash, byte[] value, bool okForNotOwner = false) { m_bytes[hash] = value; Changed(); }
    public void Set(int hash, ZDOID value, bool okForNotOwner = false) { m_ids[hash] = value; Changed(); }

    public void Set(string name, int value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, long value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, float value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, bool value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, string value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, Vector3 value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, Quaternion value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, byte[] value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, ZDOID value) => Set(name.GetStableHashCode(), value);

    public int GetInt(int hash, int defaultValue = 0) => m_ints.TryGetValue(hash, out int v) ? v : defaultValue;
    public long GetLong(int hash, long defaultValue = 0L) => m_longs.TryGetValue(hash, out long v) ? v : defaultValue;
    public float GetFloat(int hash, float defaultValue = 0f) => m_floats.TryGetValue(hash, out float v) ? v : defaultValue;
    public bool GetBool(int hash, bool defaultValue = false) => m_ints.TryGetValue(hash, out int v) ? v != 0 : defaultValue;
    public string GetString(int hash, string defaultValue = "") => m_strings.TryGetValue(hash, out string v) ? v : defaultValue;
    public Vector3 GetVec3(int hash, Vector3 defaultValue) => m_vecs.TryGetValue(hash, out Vector3 v) ? v : defaultValue;
    public Quaternion GetQuaternion(int hash, Quaternion defaultValue) => m_quats.TryGetValue(hash, out Quaternion v) ? v : defaultValue;
    public byte[] GetByteArray(int hash, byte[] defaultValue = null) => m_bytes.TryGetValue(hash, out byte[] v) ? v : defaultValue;
    public ZDOID GetZDOID(int hash) => m_ids.TryGetValue(hash, out ZDOID v) ? v : ZDOID.None;

    public int GetInt(string name, int defaultValue = 0) => GetInt(name.GetStableHashCode(), defaultValue);

    public float GetFloat(string name, float defaultValue = 0f) => GetFloat(name.GetStableHashCode(), defaultValue);

    public string GetString(string name, string defaultValue = "") => GetString(name.GetStableHashCode(), defaultValue);

    public ZDOID GetZDOID(string name) => GetZDOID(name.GetStableHashCode());

    public Vector3 GetPosition() => m_position;
    public void SetPosition(Vector3 position) { m_position = position; Changed(); }
    public Quaternion GetRotation() => m_rotation;
    public void SetRotation(Quaternion rotation) { m_rotation = rotation; Changed(); }

    public int GetPrefab() => m_prefab;
    public void SetPrefab(int prefab) { m_prefab = prefab; Changed(); }

    public long GetOwner() => m_owner;
    public bool HasOwner() => m_owner != 0L;
    public bool IsOwner() => m_owner == ZDOMan.GetSessionID();
    /// <summary>
    /// Here only the owner changes: DataRevision stays as it was and no other revision counts the
    /// change, unlike the game's ZDO, which raises a separate owner revision when the owner is set
    /// to a new value.
    /// </summary>
    public void SetOwner(long uid)
    {
        m_owner = uid;
    }

    public override string ToString() => "ZDO " + m_uid;
}
