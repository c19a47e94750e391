// Stand-in for the game's ZNetView (Valheim, not served by any registry): links a world object to its
// ZDO. When a prefab holding a ZNetView is instantiated into a running world (ZDOMan and ZNetScene
// present, object active) it gets a new ZDO owned by this session, with the prefab's name hash,
// position, rotation, m_persistent and m_type; when ZNetScene spawns an object for an existing ZDO
// (loaded world, another peer's object) the view takes that ZDO instead. Prefabs kept under an
// inactive root never wake and get no ZDO. Destroying the object leaves a persistent ZDO in the world
// (ZNetScene.Destroy removes it); a non-persistent ZDO (a character) goes with its object.
using System;
using UnityEngine;

public class ZNetView : MonoBehaviour
{
    const string CloneSuffix = "(Clone)";

    internal static ZDO s_initZDO;

    public bool m_persistent;
    public ZDO.ObjectType m_type;

    [NonSerialized]
    ZDO m_zdo;

    void Awake()
    {
        var zdo = s_initZDO;
        s_initZDO = null;
        if (zdo == null)
        {
            if (ZDOMan.instance == null || !ZNetScene.instance) return;
            zdo = ZDOMan.instance.CreateNewZDO(transform.position, GetPrefabName(gameObject.name).GetStableHashCode());
            zdo.m_persistent = m_persistent;
            zdo.m_type = m_type;
            zdo.m_rotation = transform.rotation;
        }
        Attach(zdo);
    }

    internal void Attach(ZDO zdo)
    {
        m_zdo = zdo;
        if (ZNetScene.instance) ZNetScene.instance.AddInstance(zdo, this);
    }

    void OnDestroy()
    {
        if (m_zdo == null) return;
        if (ZNetScene.instance) ZNetScene.instance.RemoveInstance(m_zdo, this);
        if (!m_zdo.m_persistent && m_zdo.IsValid() && m_zdo.IsOwner()) ZDOMan.instance?.DestroyZDO(m_zdo);
    }

    internal static string GetPrefabName(string name)
    {
        while (name.EndsWith(CloneSuffix, StringComparison.Ordinal)) name = name.Substring(0, name.Length - CloneSuffix.Length).TrimEnd();
        return name;
    }

    public ZDO GetZDO() => m_zdo;
    public bool IsValid() => m_zdo != null && m_zdo.IsValid();
    public bool IsOwner() => IsValid() && m_zdo.IsOwner();
}
