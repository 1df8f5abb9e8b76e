// Stand-in for the game's network session, peers and RPC. ZRpc.Connect makes an in-process,
// connected pair of RPC ends, so one side can play the server and the other the client; calls are
// serialized through ZPackage and delivered at once to the other end's registered handler.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ZNet : MonoBehaviour
{
    private static ZNet m_instance;
    public static ZNet instance => m_instance;
    public bool m_isServer = true;
    public bool m_isDedicated;
    private readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();

    private void Awake() => m_instance = this;
    private void OnDestroy() { if (m_instance == this) m_instance = null; }

    public bool IsServer() => m_isServer;
    public bool IsDedicated() => m_isDedicated;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnNewConnection(ZNetPeer peer) => m_peers.Add(peer);

    // Leaves the session: every connection closes and there is no network any more.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Shutdown()
    {
        foreach (ZNetPeer peer in m_peers) peer.m_rpc.Close();
        m_peers.Clear();
        if (m_instance == this) m_instance = null;
    }
}

public class ZNetPeer
{
    public ZRpc m_rpc;
    public bool m_server;

    public ZNetPeer(ZRpc rpc, bool server)
    {
        m_rpc = rpc;
        m_server = server;
    }
}

public class ZRpc
{
    private readonly Dictionary<string, Action<ZRpc, ZPackage>> m_functions = new Dictionary<string, Action<ZRpc, ZPackage>>();
    private ZRpc m_other;
    private bool m_connected;

    public static void Connect(out ZRpc first, out ZRpc second)
    {
        first = new ZRpc { m_connected = true };
        second = new ZRpc { m_connected = true, m_other = first };
        first.m_other = second;
    }

    public bool IsConnected() => m_connected;

    public void Close()
    {
        m_connected = false;
        if (m_other != null) m_other.m_connected = false;
    }

    public void Register<T>(string name, Action<ZRpc, T> function) =>
        m_functions[name] = (rpc, package) => function(rpc, (T)Read(package, typeof(T)));

    public void Invoke(string method, params object[] parameters)
    {
        if (!m_connected) return;
        var package = new ZPackage();
        foreach (object parameter in parameters)
        {
            switch (parameter)
            {
                case int value: package.Write(value); break;
                case string value: package.Write(value); break;
                case bool value: package.Write(value); break;
                case float value: package.Write(value); break;
                case ZPackage value: package.Write(value.GetArray()); break;
                // Only int, string, bool, float and package parameters are carried here, and any
                // other type throws. The game's RPC also carries further types, such as long and
                // Vector3.
                default: throw new ArgumentException("Unsupported RPC parameter: " + parameter);
            }
        }
        if (m_other.m_functions.TryGetValue(method, out Action<ZRpc, ZPackage> function))
            function(m_other, new ZPackage(package.GetArray()));
    }

    private static object Read(ZPackage package, Type type)
    {
        if (type == typeof(int)) return package.ReadInt();
        if (type == typeof(string)) return package.ReadString();
        if (type == typeof(bool)) return package.ReadBool();
        if (type == typeof(float)) return package.ReadSingle();
        if (type == typeof(ZPackage)) return new ZPackage(package.ReadByteArray());
        throw new ArgumentException("Unsupported RPC parameter type: " + type);
    }
}

public class ZPackage
{
    private readonly MemoryStream m_stream;
    private readonly BinaryWriter m_writer;
    private readonly BinaryReader m_reader;

    public ZPackage() : this(new byte[0]) { }

    public ZPackage(byte[] data)
    {
        m_stream = new MemoryStream();
        m_stream.Write(data, 0, data.Length);
        m_stream.Position = 0;
        m_writer = new BinaryWriter(m_stream);
        m_reader = new BinaryReader(m_stream);
    }

    public void Write(int value) => m_writer.Write(value);
    public void Write(string value) => m_writer.Write(value);
    public void Write(bool value) => m_writer.Write(value);
    public void Write(float value) => m_writer.Write(value);

    public void Write(byte[] value)
    {
        m_writer.Write(value.Length);
        m_writer.Write(value);
    }

    public int ReadInt() => m_reader.ReadInt32();
    public string ReadString() => m_reader.ReadString();
    public bool ReadBool() => m_reader.ReadBoolean();
    public float ReadSingle() => m_reader.ReadSingle();
    public byte[] ReadByteArray() => m_reader.ReadBytes(m_reader.ReadInt32());
    public int Size() => (int)m_stream.Length;
    public byte[] GetArray() => m_stream.ToArray();
}
