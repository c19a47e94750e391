// Stand-in for the game's ZNetPeer (Valheim, not served by any registry): one connected peer as
// seen from this process, the server as seen from a client or a client as seen from the server.
// m_uid is the peer's session id, known once the ZNet handshake is done (IsReady); m_characterID
// and m_playerID name the character a client plays (sent by ZNet.SetCharacterID). It also keeps
// which ZDO revisions the peer holds, for ZDOMan's replication.
using System.Collections.Generic;

public class ZNetPeer
{
    public ZRpc m_rpc;
    public long m_uid;
    public ZDOID m_characterID = ZDOID.None;
    public long m_playerID;

    internal readonly ISocket m_socket;
    internal readonly bool m_server;
    internal readonly Dictionary<ZDOID, (ushort owner, uint data)> m_zdos = new Dictionary<ZDOID, (ushort owner, uint data)>();
    internal readonly HashSet<ZDOID> m_deadSent = new HashSet<ZDOID>();

    internal ZNetPeer(ISocket socket, bool server)
    {
        m_socket = socket;
        m_server = server;
        m_rpc = new ZRpc(socket);
    }

    public bool IsReady() => m_uid != 0L && m_rpc.IsConnected();
}
