// Stand-in for the game's network (ZNet, ZNetPeer, ZRpc, ISocket, ZRoutedRpc, ZPackage), which no registry serves.
// One process plays every side: what one side sends waits in ZRoutedRpc until the host delivers it, so the same
// objects can act as the server and then as a client.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ZPackage
{
    readonly MemoryStream m_stream;
    readonly BinaryWriter m_writer;
    readonly BinaryReader m_reader;

    public ZPackage() : this(new byte[0]) { }

    public ZPackage(byte[] data)
    {
        m_stream = new MemoryStream();
        m_stream.Write(data, 0, data.Length);
        m_stream.Position = 0;
        m_writer = new BinaryWriter(m_stream);
        m_reader = new BinaryReader(m_stream);
    }

    public void Write(string data) => m_writer.Write(data);
    public void Write(int data) => m_writer.Write(data);
    public void Write(bool data) => m_writer.Write(data);
    public void Write(long data) => m_writer.Write(data);
    public string ReadString() => m_reader.ReadString();
    public int ReadInt() => m_reader.ReadInt32();
    public long ReadLong() => m_reader.ReadInt64();
    public bool ReadBool() => m_reader.ReadBoolean();
    public byte[] GetArray() => m_stream.ToArray();
}

/// <summary>A connection to another side; its host name is what the admin list holds.</summary>
public interface ISocket
{
    string GetHostName();
}

/// <summary>The stand-in's socket: only its host name.</summary>
public class HostSocket : ISocket
{
    readonly string m_hostName;
    public HostSocket(string hostName) => m_hostName = hostName;
    public string GetHostName() => m_hostName;
}

/// <summary>The calls over one connection; the peer it belongs to is found with ZNet.GetPeer.</summary>
public class ZRpc
{
}

public class ZNetPeer
{
    public ZNetPeer(ISocket socket)
    {
        m_socket = socket;
        m_rpc = new ZRpc();
    }

    public readonly ISocket m_socket;
    public readonly ZRpc m_rpc;
    /// <summary>Known once the peer's info has arrived.</summary>
    public long m_uid;
}

public class ZNet : MonoBehaviour
{
    public static ZNet instance;

    public bool m_isServer;
    public readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();
    public readonly List<string> m_adminList = new List<string>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        instance = this;
        ZRoutedRpc.instance = new ZRoutedRpc();
    }

    void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public bool IsServer() => m_isServer;

    /// <summary>A client's only peer is the server.</summary>
    public ZNetPeer GetServerPeer() => m_isServer ? null : m_peers.FirstOrDefault();

    public ZNetPeer GetPeer(ZRpc rpc) => m_peers.FirstOrDefault(p => p.m_rpc == rpc);

    /// <summary>A connected peer's info (its uid first) has arrived: it has joined.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_PeerInfo(ZRpc rpc, ZPackage pkg) => GetPeer(rpc).m_uid = pkg.ReadLong();

    /// <summary>Sends a peer away.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Disconnect(ZNetPeer peer) => m_peers.Remove(peer);

    /// <summary>Leaves the game.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Shutdown() => m_peers.Clear();
}

public class ZRoutedRpc
{
    public static ZRoutedRpc instance;
    public const long Everybody = 0L;

    /// <summary>This side's peer id, the sender of what it sends.</summary>
    public long m_id;

    readonly Dictionary<string, Action<long, ZPackage>> m_functions = new Dictionary<string, Action<long, ZPackage>>();
    readonly List<(long sender, long target, string method, byte[] data)> m_sent = new List<(long, long, string, byte[])>();

    public void Register<T>(string name, Action<long, T> f) where T : ZPackage => m_functions[name] = (s, p) => f(s, (T)p);

    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters) =>
        m_sent.Add((m_id, targetPeerID, methodName, ((ZPackage)parameters[0]).GetArray()));

    /// <summary>
    /// The host hands this side, as this process now plays it, what another side sent to it or to everybody;
    /// the rest waits for its side, in the order it was sent, before what is sent meanwhile.
    /// </summary>
    public void Deliver()
    {
        for (int i = 0, count = m_sent.Count; count > 0; count--)
        {
            var message = m_sent[i];
            if (message.sender == m_id || message.target != Everybody && message.target != m_id) i++;
            else
            {
                m_sent.RemoveAt(i);
                if (m_functions.TryGetValue(message.method, out var f)) f(message.sender, new ZPackage(message.data));
            }
        }
    }
}
