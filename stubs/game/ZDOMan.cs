// Stand-in for the game's ZDOMan (Valheim, not served by any registry): every ZDO this process knows,
// by id. New ZDOs get ids from this session's uid (GetSessionID) and a counter and start owned by
// this session. It answers the lookups the mod uses (by id, by prefab in slices, by zone area),
// saves and loads the persistent ZDOs of a world file (server), and replicates ZDOs to peers:
// every ZNet frame each ready peer gets the ZDOs whose owner or data revision differs from what it
// is known to hold, plus the ids destroyed since; received ZDOs are taken when their revisions are
// newer. The server relays what one peer sends to the others the same way.
using System.Collections.Generic;
using System.IO;
using UnityEngine;

public class ZDOMan
{
    const int WorldFormat = 1;
    const int SliceSize = 400;

    static long s_sessionID;

    public static ZDOMan instance { get; private set; }

    readonly Dictionary<ZDOID, ZDO> m_objectsByID = new Dictionary<ZDOID, ZDO>();
    readonly List<ZDO> m_objects = new List<ZDO>();
    readonly HashSet<ZDOID> m_deadZDOs = new HashSet<ZDOID>();
    uint m_nextUid = 1;

    internal ZDOMan(long sessionID)
    {
        s_sessionID = sessionID;
        instance = this;
    }

    public static long GetSessionID() => s_sessionID;

    internal IReadOnlyList<ZDO> Objects => m_objects;

    internal void ShutDown()
    {
        if (instance == this) instance = null;
    }

    internal ZDO CreateNewZDO(Vector3 position, int prefab)
    {
        var zdo = new ZDO(new ZDOID(s_sessionID, m_nextUid++)) { m_prefab = prefab, m_position = position };
        zdo.SetOwner(s_sessionID);
        Add(zdo);
        return zdo;
    }

    void Add(ZDO zdo)
    {
        m_objectsByID.Add(zdo.m_uid, zdo);
        m_objects.Add(zdo);
    }

    public ZDO GetZDO(ZDOID id) => !id.IsNone() && m_objectsByID.TryGetValue(id, out var zdo) ? zdo : null;

    /// <summary>
    /// Adds the ZDOs of that prefab from the next slice of all ZDOs, starting at index and moving it
    /// on; true once the scan has passed the last ZDO.
    /// </summary>
    public bool GetAllZDOsWithPrefabIterative(string prefab, List<ZDO> zdos, ref int index)
    {
        int hash = prefab.GetStableHashCode();
        int end = System.Math.Min(m_objects.Count, System.Math.Max(index, 0) + SliceSize);
        for (int i = System.Math.Max(index, 0); i < end; i++)
            if (m_objects[i].m_prefab == hash) zdos.Add(m_objects[i]);
        index = end;
        return index >= m_objects.Count;
    }

    /// <summary>
    /// The ZDOs in the zones up to area zones away from sector (a square). The stand-in has no
    /// far-reaching objects, so distantSectorObjects receives nothing.
    /// </summary>
    public void FindSectorObjects(Vector2i sector, int area, List<ZDO> sectorObjects, List<ZDO> distantSectorObjects)
    {
        foreach (var zdo in m_objects)
        {
            var zone = ZoneSystem.GetZone(zdo.m_position);
            if (System.Math.Abs(zone.x - sector.x) <= area && System.Math.Abs(zone.y - sector.y) <= area) sectorObjects.Add(zdo);
        }
    }

    internal void DestroyZDO(ZDO zdo)
    {
        if (!zdo.m_valid) return;
        zdo.m_valid = false;
        m_objectsByID.Remove(zdo.m_uid);
        m_objects.Remove(zdo);
        m_deadZDOs.Add(zdo.m_uid);
    }

    /// <summary>Server: a peer left; its characters go, its persistent objects pass to this session.</summary>
    internal void PeerLeft(long uid)
    {
        foreach (var zdo in m_objects.ToArray())
        {
            if (zdo.m_owner != uid) continue;
            if (zdo.m_persistent) zdo.SetOwner(s_sessionID);
            else DestroyZDO(zdo);
        }
    }

    static void WriteEntry(ZPackage pkg, ZDO zdo)
    {
        pkg.Write(zdo.m_uid);
        pkg.Write(zdo.OwnerRevision);
        pkg.Write(zdo.m_dataRevision);
        var data = new ZPackage();
        zdo.Serialize(data);
        pkg.Write(data);
    }

    internal void SaveWorld(string path)
    {
        var pkg = new ZPackage();
        pkg.Write(WorldFormat);
        var persistent = m_objects.FindAll(z => z.m_persistent);
        pkg.Write(persistent.Count);
        foreach (var zdo in persistent) WriteEntry(pkg, zdo);
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllBytes(path + ".new", pkg.GetArray());
        File.Move(path + ".new", path, true);
    }

    /// <summary>Loads a world file written by SaveWorld; every loaded ZDO is owned by this session.</summary>
    internal void LoadWorld(string path)
    {
        if (!File.Exists(path)) return;
        var pkg = new ZPackage(File.ReadAllBytes(path));
        if (pkg.ReadInt() != WorldFormat) throw new InvalidDataException("Unknown world file format.");
        for (int count = pkg.ReadInt(); count > 0; count--)
        {
            var zdo = new ZDO(pkg.ReadZDOID()) { OwnerRevision = pkg.ReadUShort(), m_dataRevision = pkg.ReadUInt() };
            zdo.Deserialize(pkg.ReadPackage(), true, true);
            zdo.SetOwner(s_sessionID);
            if (!m_objectsByID.ContainsKey(zdo.m_uid)) Add(zdo);
        }
    }

    /// <summary>Sends the peer what it does not hold yet; nothing when it is up to date.</summary>
    internal void SendUpdates(ZNetPeer peer)
    {
        var dead = new List<ZDOID>();
        foreach (var id in m_deadZDOs)
            if (peer.m_deadSent.Add(id)) dead.Add(id);
        var changed = new List<ZDO>();
        foreach (var zdo in m_objects)
            if (!peer.m_zdos.TryGetValue(zdo.m_uid, out var known) || known.owner != zdo.OwnerRevision || known.data != zdo.m_dataRevision)
            {
                changed.Add(zdo);
                peer.m_zdos[zdo.m_uid] = (zdo.OwnerRevision, zdo.m_dataRevision);
            }
        if (dead.Count == 0 && changed.Count == 0) return;
        var pkg = new ZPackage();
        pkg.Write(dead.Count);
        foreach (var id in dead) pkg.Write(id);
        pkg.Write(changed.Count);
        foreach (var zdo in changed) WriteEntry(pkg, zdo);
        peer.m_rpc.Invoke(ZNet.ZDODataRpc, pkg);
    }

    internal void ReceiveUpdates(ZNetPeer from, ZPackage pkg)
    {
        for (int count = pkg.ReadInt(); count > 0; count--)
        {
            var id = pkg.ReadZDOID();
            from.m_deadSent.Add(id);
            from.m_zdos.Remove(id);
            var zdo = GetZDO(id);
            if (zdo != null) DestroyZDO(zdo);
            else m_deadZDOs.Add(id);
        }
        for (int count = pkg.ReadInt(); count > 0; count--)
        {
            var id = pkg.ReadZDOID();
            ushort ownerRevision = pkg.ReadUShort();
            uint dataRevision = pkg.ReadUInt();
            var data = pkg.ReadPackage();
            if (m_deadZDOs.Contains(id)) continue;
            from.m_zdos[id] = (ownerRevision, dataRevision);
            var zdo = GetZDO(id);
            if (zdo == null)
            {
                zdo = new ZDO(id);
                zdo.Deserialize(data, true, true);
                zdo.OwnerRevision = ownerRevision;
                zdo.m_dataRevision = dataRevision;
                Add(zdo);
                continue;
            }
            bool takeOwner = ownerRevision > zdo.OwnerRevision, takeData = dataRevision > zdo.m_dataRevision;
            if (!takeOwner && !takeData) continue;
            zdo.Deserialize(data, takeData, takeOwner);
            if (takeOwner) zdo.OwnerRevision = ownerRevision;
            if (takeData) zdo.m_dataRevision = dataRevision;
        }
    }
}
