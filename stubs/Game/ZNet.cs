// Stand-in for the game's networked objects: ZNetView, ZDO (a synced key-value record with an owner), ZDOMan and ZDOVars (no game here).
using System.Collections.Generic;
using UnityEngine;

public class ZNetView : MonoBehaviour
{
    private ZDO m_zdo;

    private void Awake()
    {
        m_zdo = new ZDO();
        m_zdo.SetOwner(ZDOMan.GetSessionID());
    }

    public bool IsValid()
    {
        return m_zdo != null;
    }

    public ZDO GetZDO()
    {
        return m_zdo;
    }

    public bool IsOwner()
    {
        return m_zdo.GetOwner() == ZDOMan.GetSessionID();
    }

    public void ClaimOwnership()
    {
        m_zdo.SetOwner(ZDOMan.GetSessionID());
    }
}

public class ZDO
{
    private long m_owner;
    private readonly Dictionary<int, object> m_values = new Dictionary<int, object>();

    public static int Hash(string name)
    {
        // A stable string hash (FNV-1a), as keys are hashed on the wire.
        unchecked
        {
            int h = (int)2166136261;
            foreach (char c in name)
            {
                h = (h ^ c) * 16777619;
            }
            return h;
        }
    }

    public long GetOwner()
    {
        return m_owner;
    }

    public void SetOwner(long uid)
    {
        m_owner = uid;
    }

    public string GetString(string name, string defaultValue)
    {
        return m_values.TryGetValue(Hash(name), out object v) && v is string s ? s : defaultValue;
    }

    public int GetInt(int hash, int defaultValue)
    {
        return m_values.TryGetValue(hash, out object v) && v is int i ? i : defaultValue;
    }

    public bool GetBool(string name, bool defaultValue)
    {
        return m_values.TryGetValue(Hash(name), out object v) && v is int i ? i != 0 : defaultValue;
    }

    public void Set(string name, string value)
    {
        m_values[Hash(name)] = value;
    }

    public void Set(int hash, int value)
    {
        m_values[hash] = value;
    }

    // Bools travel as ints.
    public void Set(string name, bool value)
    {
        Set(Hash(name), value ? 1 : 0);
    }
}

public static class ZDOMan
{
    public static long GetSessionID()
    {
        return 1;
    }
}

public static class ZDOVars
{
    // Set to 1 while somebody has the chest open.
    public static readonly int s_inUse = ZDO.Hash("InUse");
}
