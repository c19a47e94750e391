// Stand-in for the game's socket interface (Valheim, not served by any registry): one connection to
// another peer that carries whole ZPackages in order. ZRpc sends and polls through it; ZTcpSocket is
// the loopback/LAN implementation. Host-facing: a host may pass any ISocket to ZNet.ConfigureClient.
public interface ISocket
{
    bool IsConnected();
    void Send(ZPackage pkg);
    /// <summary>The next whole package received, or null when none is waiting.</summary>
    ZPackage Recv();
    void Close();
}
