// Stand-in for the game's network objects: ZDO (one shared key-value store), ZDOID, ZNetView, ZNetScene, ZSyncAnimation and the stable string hash.
using System.Collections.Generic;
using UnityEngine;

public readonly record struct ZDOID(long UserID, uint ID) {
    public static readonly ZDOID None = default;
}

// Every copy of an object holds the same ZDO, so a value one copy sets is what every copy reads.
public class ZDO {
    static uint s_lastId;
    public readonly ZDOID m_uid = new ZDOID(1, ++s_lastId);
    // Stand-in for the synced transform: where the owner is.
    internal Vector3 m_position;
    internal Quaternion m_rotation = Quaternion.identity;
    readonly Dictionary<int, object> m_values = new Dictionary<int, object>();

    T Get<T>(int key, T defaultValue) => m_values.TryGetValue(key, out object v) && v is T t ? t : defaultValue;

    public void Set(int hash, int value) => m_values[hash] = value;
    public void Set(int hash, bool value) => m_values[hash] = value ? 1 : 0;
    public void Set(int hash, byte[] value) => m_values[hash] = value;
    public void Set(string name, int value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, ZDOID id) => m_values[name.GetStableHashCode()] = id;

    public int GetInt(int hash, int defaultValue = 0) => Get(hash, defaultValue);
    public int GetInt(string name, int defaultValue = 0) => GetInt(name.GetStableHashCode(), defaultValue);
    public bool GetBool(int hash, bool defaultValue = false) => GetInt(hash, defaultValue ? 1 : 0) != 0;
    public byte[] GetByteArray(int hash, byte[] defaultValue = null) => Get(hash, defaultValue);
    public ZDOID GetZDOID(string name) => Get(name.GetStableHashCode(), ZDOID.None);
}

public class ZNetView : MonoBehaviour {
    internal static readonly List<ZNetView> s_views = new List<ZNetView>();
    ZDO m_zdo;
    bool m_owner;

    void Awake() { m_zdo = new ZDO(); m_owner = true; s_views.Add(this); }
    void OnDestroy() => s_views.Remove(this);
    // Another client's copy: the same ZDO, not owned.
    internal void Share(ZDO zdo) { m_zdo = zdo; m_owner = false; }

    public ZDO GetZDO() => m_zdo;
    public bool IsValid() => m_zdo != null;
    public bool IsOwner() => m_zdo != null && m_owner;
}

public class ZNetScene : MonoBehaviour {
    static ZNetScene s_instance;
    public static ZNetScene instance => s_instance ? s_instance : s_instance = new GameObject("_NetScene").AddComponent<ZNetScene>();

    // The object whose network view holds this id, the owning copy first.
    public GameObject FindInstance(ZDOID id) {
        ZNetView found = null;
        foreach (ZNetView v in ZNetView.s_views)
            if (v && v.GetZDO() != null && v.GetZDO().m_uid == id && (!found || v.IsOwner() && !found.IsOwner())) found = v;
        return found ? found.gameObject : null;
    }
}

public class ZSyncAnimation : MonoBehaviour {
    Animator m_animator;
    void Awake() => m_animator = GetComponentInChildren<Animator>();
    public void SetBool(string name, bool value) { if (m_animator) m_animator.SetBool(Animator.StringToHash(name), value); }
}

public static class StringExtensionMethods {
    // The same value on every run and machine (string.GetHashCode is not): FNV-1a over the characters.
    public static int GetStableHashCode(this string str) {
        uint h = 2166136261;
        foreach (char c in str) h = (h ^ c) * 16777619;
        return (int)h;
    }
}
