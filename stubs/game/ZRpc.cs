// Stand-in for the game's ZRpc (Valheim, not served by any registry): named remote calls over one
// ISocket. Invoke sends a package holding the name's stable hash and the parameters; Update (run by
// ZNet every frame) reads every package waiting on the socket and calls the handler registered under
// that hash with the sending ZRpc and the decoded parameter. Parameters are ZPackages (each
// written as a length and its bytes). Calls to unknown names are dropped.
using System;
using System.Collections.Generic;
using UnityEngine;

public class ZRpc
{
    readonly ISocket m_socket;
    readonly Dictionary<int, Action<ZRpc, ZPackage>> m_functions = new Dictionary<int, Action<ZRpc, ZPackage>>();

    public ZRpc(ISocket socket) => m_socket = socket;

    public bool IsConnected() => m_socket.IsConnected();

    public void Register<T>(string name, Action<ZRpc, T> f)
        => m_functions[name.GetStableHashCode()] = (rpc, pkg) => f(rpc, (T)Read(pkg, typeof(T)));

    public void Unregister(string name) => m_functions.Remove(name.GetStableHashCode());

    public void Invoke(string method, params object[] parameters)
    {
        if (!IsConnected()) return;
        var pkg = new ZPackage();
        pkg.Write(method.GetStableHashCode());
        foreach (var parameter in parameters) Write(pkg, parameter);
        m_socket.Send(pkg);
    }

    internal void Update()
    {
        for (var pkg = m_socket.Recv(); pkg != null; pkg = m_socket.Recv())
        {
            if (!m_functions.TryGetValue(pkg.ReadInt(), out var function)) continue;
            try { function(this, pkg); }
            catch (Exception e) { Debug.LogException(e); }
        }
    }

    static void Write(ZPackage pkg, object value)
    {
        if (!(value is ZPackage package)) throw new NotSupportedException("Rpc parameters are packages, not " + value?.GetType());
        pkg.Write(package);
    }

    static object Read(ZPackage pkg, Type type)
    {
        if (type != typeof(ZPackage)) throw new NotSupportedException("Rpc parameters are packages, not " + type);
        return pkg.ReadPackage();
    }
}
