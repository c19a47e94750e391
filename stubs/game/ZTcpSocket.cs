// Part of the game stand-in (Valheim's own transports are Steam/PlayFab sockets, not served here):
// an ISocket over TCP. Each package goes out as an int32 length (little-endian) and its bytes; a
// background thread reads whole packages into a queue that Recv empties on the game's thread.
// Host-only: ZTcpSocket.Connect(host, port) opens the client side; ZNet.Listen accepts server sides.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net.Sockets;
using System.Threading;

public sealed class ZTcpSocket : ISocket
{
    const int MaxPackage = 64 * 1024 * 1024;

    readonly TcpClient m_client;
    readonly NetworkStream m_stream;
    readonly ConcurrentQueue<byte[]> m_inbox = new ConcurrentQueue<byte[]>();
    readonly object m_sendLock = new object();
    volatile bool m_connected = true;

    public static ZTcpSocket Connect(string host, int port)
    {
        var client = new TcpClient();
        client.Connect(host, port);
        return new ZTcpSocket(client);
    }

    internal ZTcpSocket(TcpClient client)
    {
        m_client = client;
        m_client.NoDelay = true;
        m_stream = client.GetStream();
        new Thread(ReadLoop) { IsBackground = true, Name = "ZTcpSocket" }.Start();
    }

    void ReadLoop()
    {
        try
        {
            var header = new byte[4];
            while (m_connected)
            {
                m_stream.ReadExactly(header, 0, 4);
                int length = BitConverter.ToInt32(header, 0);
                if (length < 0 || length > MaxPackage) throw new InvalidDataException("Invalid package length.");
                var data = new byte[length];
                m_stream.ReadExactly(data, 0, length);
                m_inbox.Enqueue(data);
            }
        }
        catch (Exception) { }
        m_connected = false;
    }

    public bool IsConnected() => m_connected;

    public void Send(ZPackage pkg)
    {
        if (!m_connected) return;
        var data = pkg.GetArray();
        try
        {
            lock (m_sendLock)
            {
                m_stream.Write(BitConverter.GetBytes(data.Length), 0, 4);
                m_stream.Write(data, 0, data.Length);
            }
        }
        catch (Exception) { Close(); }
    }

    public ZPackage Recv() => m_inbox.TryDequeue(out var data) ? new ZPackage(data) : null;

    public void Close()
    {
        m_connected = false;
        m_client.Close();
    }
}
