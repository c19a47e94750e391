// Stand-in for the game's ZNet (Valheim, not served by any registry): the network session of this
// process, either the server of a world (its own players play in-process, other games join as
// peers) or a client of one server. It gives the session its uid and ZDOMan, loads and saves the
// server's world file, and every frame accepts joining sockets, runs each peer's ZRpc and sends
// each ready peer its ZDO updates. Handshake on a new connection: the client sends PeerInfo (its
// session uid); the server answers PeerInfo (its uid, world uid and name), and both sides are
// ready. A client names its character with CharacterID (ZDOID, player id). When a peer
// disconnects the server drops its characters and takes over its pieces.
// Host-only (the game's menus and start-up do these): ConfigureServer(world, dedicated,
// openServer, publicServer) or ConfigureClient(socket) before the ZNet component wakes, Listen(port)
// to accept TCP peers (returns the bound port; 0 picks one), SetCharacterID(id) when the local
// character spawns (Game.SpawnPlayer does it).
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using UnityEngine;

public class ZNet : MonoBehaviour
{
    internal const string ZDODataRpc = "ZDOData";
    const string PeerInfoRpc = "PeerInfo", CharacterIDRpc = "CharacterID";

    static bool m_publicServer;
    static bool m_openServer;
    static bool s_isServer = true;
    static bool s_dedicated;
    static World s_world;
    static ISocket s_serverSocket;

    public static ZNet instance { get; private set; }

    bool m_isServer;
    bool m_isDedicated;
    World m_world;
    ZDOMan m_zdoMan;
    readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();
    TcpListener m_listener;
    ZDOID m_characterID = ZDOID.None;
    bool m_characterSent;
    bool m_saving;
    bool m_hardSaveBlock;

    /// <summary>Host-only: the next ZNet serves world (the game's start-server menu).</summary>
    public static void ConfigureServer(World world, bool dedicated = false, bool openServer = false, bool publicServer = false)
    {
        s_isServer = true;
        s_world = world;
        s_dedicated = dedicated;
        m_openServer = openServer;
        m_publicServer = publicServer;
        s_serverSocket = null;
    }

    /// <summary>Host-only: the next ZNet joins the server at the other end of socket (the game's join menu).</summary>
    public static void ConfigureClient(ISocket server)
    {
        s_isServer = false;
        s_world = null;
        s_dedicated = false;
        m_openServer = m_publicServer = false;
        s_serverSocket = server;
    }

    void Awake()
    {
        instance = this;
        m_isServer = s_isServer;
        m_isDedicated = m_isServer && s_dedicated;
        m_zdoMan = new ZDOMan(System.Random.Shared.NextInt64(1L, long.MaxValue));
        if (m_isServer)
        {
            m_world = s_world;
            if (m_world != null) m_zdoMan.LoadWorld(m_world.GetDBPath());
            return;
        }
        if (s_serverSocket == null) return;
        var server = AddPeer(s_serverSocket, true);
        s_serverSocket = null;
        var info = new ZPackage();
        info.Write(ZDOMan.GetSessionID());
        server.m_rpc.Invoke(PeerInfoRpc, info);
    }

    /// <summary>Host-only: accepts TCP peers on the loopback address; returns the port.</summary>
    public int Listen(int port)
    {
        m_listener = new TcpListener(IPAddress.Loopback, port);
        m_listener.Start();
        return ((IPEndPoint)m_listener.LocalEndpoint).Port;
    }

    ZNetPeer AddPeer(ISocket socket, bool server)
    {
        var peer = new ZNetPeer(socket, server);
        peer.m_rpc.Register<ZPackage>(PeerInfoRpc, (rpc, pkg) => OnPeerInfo(peer, pkg));
        peer.m_rpc.Register<ZPackage>(ZDODataRpc, (rpc, pkg) => { if (peer.IsReady()) m_zdoMan.ReceiveUpdates(peer, pkg); });
        if (m_isServer) peer.m_rpc.Register<ZPackage>(CharacterIDRpc, (rpc, pkg) => { peer.m_characterID = pkg.ReadZDOID(); peer.m_playerID = pkg.ReadLong(); });
        m_peers.Add(peer);
        return peer;
    }

    void OnPeerInfo(ZNetPeer peer, ZPackage pkg)
    {
        if (peer.m_uid != 0L) return;
        long uid = pkg.ReadLong();
        if (!m_isServer)
        {
            long worldUid = pkg.ReadLong();
            m_world = new World(pkg.ReadString(), worldUid);
            peer.m_uid = uid;
            return;
        }
        if (uid == 0L || uid == ZDOMan.GetSessionID() || GetPeer(uid) != null || m_world == null)
        {
            peer.m_socket.Close();
            return;
        }
        peer.m_uid = uid;
        var reply = new ZPackage();
        reply.Write(ZDOMan.GetSessionID());
        reply.Write(m_world.m_uid);
        reply.Write(m_world.m_name);
        peer.m_rpc.Invoke(PeerInfoRpc, reply);
    }

    void Update()
    {
        while (m_listener != null && m_listener.Pending()) AddPeer(new ZTcpSocket(m_listener.AcceptTcpClient()), false);
        foreach (var peer in m_peers.ToArray())
        {
            peer.m_rpc.Update();
            if (peer.m_rpc.IsConnected()) continue;
            m_peers.Remove(peer);
            if (m_isServer && peer.m_uid != 0L) m_zdoMan.PeerLeft(peer.m_uid);
        }
        var server = GetServerPeer();
        if (server != null && server.IsReady() && !m_characterSent && !m_characterID.IsNone())
        {
            var pkg = new ZPackage();
            pkg.Write(m_characterID);
            pkg.Write(Game.instance && Game.instance.GetPlayerProfile() != null ? Game.instance.GetPlayerProfile().GetPlayerID() : 0L);
            server.m_rpc.Invoke(CharacterIDRpc, pkg);
            m_characterSent = true;
        }
        foreach (var peer in m_peers)
            if (peer.IsReady()) m_zdoMan.SendUpdates(peer);
    }

    void OnDestroy()
    {
        Shutdown();
        m_zdoMan.ShutDown();
        if (instance == this) instance = null;
    }

    /// <summary>Closes the listener and every peer connection.</summary>
    internal void Shutdown()
    {
        m_listener?.Stop();
        m_listener = null;
        foreach (var peer in m_peers) peer.m_socket.Close();
        m_peers.Clear();
    }

    public bool IsServer() => m_isServer;
    public bool IsDedicated() => m_isDedicated;
    public static bool IsOpenServer() => m_openServer;
    public World GetWorld() => m_world;
    public long GetWorldUID() => m_world?.m_uid ?? 0L;
    public List<ZNetPeer> GetPeers() => m_peers;
    public ZNetPeer GetPeer(long uid) => uid == 0L ? null : m_peers.Find(p => p.m_uid == uid);
    public ZNetPeer GetServerPeer() => m_isServer ? null : m_peers.Find(p => p.m_server);

    /// <summary>Host-only: the local character (a client tells the server once connected).</summary>
    public void SetCharacterID(ZDOID id)
    {
        m_characterID = id;
        m_characterSent = false;
    }

    /// <summary>True while a world save runs.</summary>
    public bool IsSaving() => m_saving;

    /// <summary>True after a world save failed, until one succeeds: saving now could lose data.</summary>
    public bool HardSaveBlock() => m_hardSaveBlock;

    /// <summary>The server writes its world file (persistent ZDOs); clients have nothing to save.</summary>
    public void Save(bool sync, bool saveOtherPlayerProfiles)
    {
        if (!m_isServer || m_world == null || m_saving) return;
        m_saving = true;
        try
        {
            m_zdoMan.SaveWorld(m_world.GetDBPath());
            m_hardSaveBlock = false;
        }
        catch (IOException e)
        {
            m_hardSaveBlock = true;
            if (m_world.m_fileSource == FileHelpers.FileSource.Cloud) SaveSystem.SetSessionFlag(SaveSystemSessionFlags.CloudRelatedError, true);
            Debug.LogError("World save failed: " + e.Message);
        }
        finally { m_saving = false; }
    }
}
