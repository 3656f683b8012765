/*
 * Stand-in for the game's networking, which can't run here. ZNet is a single-player game (its own
 * server) until the host makes it listen as a dedicated server on a port of 127.0.0.1 or connects
 * it as a client to a host and port. Each connection is a ZRpc that sends and receives ZPackages
 * framed over TCP: a four-byte length, then the package. A short handshake ("PeerInfo", each side
 * sending its ID and the client its position) makes each side a ready ZNetPeer of the other; a
 * client sends its player's position again ("RefPos") whenever it changes. ZRoutedRpc carries
 * named messages between peers, with the routed header that the game writes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Text;
using UnityEngine;

public struct ZDOID
{
    public ZDOID(long userID, uint id)
    {
        UserID = userID;
        ID = id;
    }

    public long UserID { get; }
    public uint ID { get; }

    public bool IsNone()
    {
        return UserID == 0L && ID == 0U;
    }
}

/// <summary>
/// A byte buffer with a read and write position; each value is written little-endian, a string
/// with its UTF-8 length first, a byte array or package with its length first.
/// </summary>
public class ZPackage
{
    private readonly MemoryStream m_stream;
    private readonly BinaryWriter m_writer;
    private readonly BinaryReader m_reader;

    public ZPackage() : this(new byte[0])
    {
    }

    public ZPackage(byte[] data)
    {
        m_stream = new MemoryStream();
        m_stream.Write(data, 0, data.Length);
        m_stream.Position = 0;
        m_writer = new BinaryWriter(m_stream, Encoding.UTF8);
        m_reader = new BinaryReader(m_stream, Encoding.UTF8);
    }

    public void Write(int data) => m_writer.Write(data);
    public void Write(uint data) => m_writer.Write(data);
    public void Write(long data) => m_writer.Write(data);
    public void Write(bool data) => m_writer.Write(data);
    public void Write(string data) => m_writer.Write(data);

    public void Write(Vector3 data)
    {
        m_writer.Write(data.x);
        m_writer.Write(data.y);
        m_writer.Write(data.z);
    }

    public void Write(byte[] data)
    {
        m_writer.Write(data.Length);
        m_writer.Write(data);
    }

    public void Write(ZPackage package) => Write(package.GetArray());

    public int ReadInt() => m_reader.ReadInt32();
    public uint ReadUInt() => m_reader.ReadUInt32();
    public long ReadLong() => m_reader.ReadInt64();
    public bool ReadBool() => m_reader.ReadBoolean();
    public string ReadString() => m_reader.ReadString();
    public Vector3 ReadVector3() => new Vector3(m_reader.ReadSingle(), m_reader.ReadSingle(), m_reader.ReadSingle());

    public byte[] ReadByteArray()
    {
        int length = m_reader.ReadInt32();
        byte[] data = m_reader.ReadBytes(length);
        if (data.Length != length)
        {
            throw new EndOfStreamException("ZPackage ends inside a byte array.");
        }

        return data;
    }

    public ZPackage ReadPackage() => new ZPackage(ReadByteArray());

    public byte[] GetArray() => m_stream.ToArray();
    public int GetPos() => (int)m_stream.Position;
    public void SetPos(int pos) => m_stream.Position = pos;
    public int Size() => (int)m_stream.Length;
}

/// <summary>
/// One TCP connection. Each message is a package holding the method's hash and its parameter
/// package; Update reads what has arrived and calls the registered method of each whole message.
/// </summary>
public class ZRpc : IDisposable
{
    private readonly TcpClient m_socket;
    private readonly List<byte> m_received = new List<byte>();
    private readonly Dictionary<int, Action<ZRpc, ZPackage>> m_functions = new Dictionary<int, Action<ZRpc, ZPackage>>();
    private bool m_closed;

    public ZRpc(TcpClient socket)
    {
        m_socket = socket;
        m_socket.NoDelay = true;
    }

    public void Register(string name, Action<ZRpc, ZPackage> function)
    {
        m_functions[name.GetStableHashCode()] = function;
    }

    public void Invoke(string method, ZPackage parameters)
    {
        ZPackage message = new ZPackage();
        message.Write(method.GetStableHashCode());
        message.Write(parameters);
        byte[] body = message.GetArray();
        try
        {
            NetworkStream stream = m_socket.GetStream();
            stream.Write(BitConverter.GetBytes(body.Length), 0, 4);
            stream.Write(body, 0, body.Length);
        }
        catch (Exception exception) when (exception is IOException || exception is SocketException || exception is ObjectDisposedException || exception is InvalidOperationException)
        {
            m_closed = true;
        }
    }

    public bool IsConnected()
    {
        return !m_closed;
    }

    public void Update()
    {
        try
        {
            // Readable with nothing to read means the other side has closed.
            Socket socket = m_socket.Client;
            int available = socket.Available;
            if (available == 0 && socket.Poll(0, SelectMode.SelectRead) && socket.Available == 0)
            {
                m_closed = true;
                return;
            }

            byte[] buffer = new byte[available];
            int read = available > 0 ? socket.Receive(buffer) : 0;
            m_received.AddRange(buffer.Take(read));
        }
        catch (Exception exception) when (exception is SocketException || exception is ObjectDisposedException)
        {
            m_closed = true;
            return;
        }

        while (!m_closed && m_received.Count >= 4)
        {
            int length = BitConverter.ToInt32(m_received.GetRange(0, 4).ToArray(), 0);
            if (m_received.Count < 4 + length)
            {
                return;
            }

            ZPackage message = new ZPackage(m_received.GetRange(4, length).ToArray());
            m_received.RemoveRange(0, 4 + length);
            if (m_functions.TryGetValue(message.ReadInt(), out Action<ZRpc, ZPackage> function))
            {
                function(this, message.ReadPackage());
            }
        }
    }

    public void Dispose()
    {
        m_closed = true;
        m_socket.Dispose();
    }
}

public class ZNetPeer
{
    public ZRpc m_rpc;
    public long m_uid;
    public bool m_server;
    public Vector3 m_refPos;

    public ZNetPeer(ZRpc rpc, bool server)
    {
        m_rpc = rpc;
        m_server = server;
    }

    /// <summary>
    /// Ready once the other side has said who it is.
    /// </summary>
    public bool IsReady()
    {
        return m_uid != 0L;
    }

    public Vector3 GetRefPos()
    {
        return m_refPos;
    }
}

public class ZNet : MonoBehaviour
{
    public static ZNet instance;

    /// <summary>
    /// Raised on both sides when a peer has finished the handshake, and when a ready peer's
    /// connection has closed; ServerSync follows them.
    /// </summary>
    internal static event Action<ZNetPeer> PeerReady;
    internal static event Action<ZNetPeer> PeerClosed;

    private readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();
    private readonly long m_uid = new System.Random().Next(1, int.MaxValue) * 4096L + 1;
    private bool m_isServer = true;
    private TcpListener m_listener;
    private Vector3 m_sentRefPos;

    private void Awake()
    {
        instance = this;
        new ZRoutedRpc(true, m_uid);
    }

    /// <summary>
    /// Listens for clients as a dedicated server on 127.0.0.1.
    /// </summary>
    public void StartServer(int port)
    {
        m_listener = new TcpListener(IPAddress.Loopback, port);
        m_listener.Start();
        Console.WriteLine($"[Net] Server listening on 127.0.0.1:{port}");
    }

    /// <summary>
    /// Makes this game a client of the server at host and port, and says who it is.
    /// </summary>
    public void Connect(string host, int port)
    {
        m_isServer = false;
        new ZRoutedRpc(false, m_uid);
        ZNetPeer serverPeer = AddPeer(new TcpClient(host, port), true);
        m_sentRefPos = GetLocalRefPos();
        serverPeer.m_rpc.Invoke("PeerInfo", CreatePeerInfo());
        Console.WriteLine($"[Net] Connecting to {host}:{port}");
    }

    public bool IsServer()
    {
        return m_isServer;
    }

    public DateTime GetTime()
    {
        return DateTime.UtcNow;
    }

    public List<ZNetPeer> GetPeers()
    {
        return m_peers.Where(peer => peer.IsReady()).ToList();
    }

    private void Update()
    {
        while (m_listener != null && m_listener.Pending())
        {
            AddPeer(m_listener.AcceptTcpClient(), false);
        }

        if (!m_isServer && !GetLocalRefPos().Equals(m_sentRefPos))
        {
            m_sentRefPos = GetLocalRefPos();
            ZPackage position = new ZPackage();
            position.Write(m_sentRefPos);
            m_peers.ForEach(peer => peer.m_rpc.Invoke("RefPos", position));
        }

        foreach (ZNetPeer peer in m_peers.ToList())
        {
            peer.m_rpc.Update();
            if (!peer.m_rpc.IsConnected())
            {
                m_peers.Remove(peer);
                ZRoutedRpc.instance.RemovePeer(peer);
                peer.m_rpc.Dispose();
                Console.WriteLine($"[Net] Peer {peer.m_uid} disconnected");
                if (peer.IsReady())
                {
                    PeerClosed?.Invoke(peer);
                }
            }
        }
    }

    private ZNetPeer AddPeer(TcpClient socket, bool server)
    {
        ZNetPeer peer = new ZNetPeer(new ZRpc(socket), server);
        peer.m_rpc.Register("PeerInfo", (rpc, package) => RPC_PeerInfo(peer, package));
        peer.m_rpc.Register("RefPos", (rpc, package) => peer.m_refPos = package.ReadVector3());
        m_peers.Add(peer);
        return peer;
    }

    private void RPC_PeerInfo(ZNetPeer peer, ZPackage package)
    {
        peer.m_uid = package.ReadLong();
        peer.m_refPos = package.ReadVector3();
        if (m_isServer)
        {
            peer.m_rpc.Invoke("PeerInfo", CreatePeerInfo());
        }

        ZRoutedRpc.instance.AddPeer(peer);
        Console.WriteLine($"[Net] Peer {peer.m_uid} ready{(peer.m_server ? " (server)" : "")}");
        PeerReady?.Invoke(peer);
    }

    private ZPackage CreatePeerInfo()
    {
        ZPackage package = new ZPackage();
        package.Write(m_uid);
        package.Write(GetLocalRefPos());
        return package;
    }

    private static Vector3 GetLocalRefPos()
    {
        return Player.m_localPlayer != null ? Player.m_localPlayer.transform.position : default;
    }
}

public class ZRoutedRpc
{
    public static ZRoutedRpc instance;

    private readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();
    private readonly Dictionary<int, Action<long, ZPackage>> m_functions = new Dictionary<int, Action<long, ZPackage>>();
    private bool m_server;
    private long m_id;
    private long m_rpcMsgID = 1;

    public ZRoutedRpc(bool server, long id)
    {
        m_server = server;
        m_id = id;
        instance = this;
    }

    public void AddPeer(ZNetPeer peer)
    {
        m_peers.Add(peer);
        peer.m_rpc.Register("RoutedRPC", RPC_RoutedRPC);
    }

    public void RemovePeer(ZNetPeer peer)
    {
        m_peers.Remove(peer);
    }

    /// <summary>
    /// The stand-in's messages carry one kind of parameter, a package.
    /// </summary>
    public void Register<T>(string name, Action<long, T> function)
    {
        m_functions[name.GetStableHashCode()] = (sender, package) => function(sender, (T)(object)package);
    }

    /// <summary>
    /// Header: message ID, sender, target peer, target ZDOID (long and uint), method hash; then
    /// the parameters, each package as a byte array inside one package. A client sends through the
    /// server, which passes on what is not its own.
    /// </summary>
    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters)
    {
        ZPackage message = new ZPackage();
        message.Write(m_rpcMsgID++);
        message.Write(m_id);
        message.Write(targetPeerID);
        message.Write(0L);
        message.Write(0U);
        message.Write(methodName.GetStableHashCode());
        ZPackage arguments = new ZPackage();
        foreach (ZPackage parameter in parameters)
        {
            arguments.Write(parameter);
        }

        message.Write(arguments);
        if (targetPeerID == m_id)
        {
            HandleRoutedRPC(m_id, methodName.GetStableHashCode(), arguments);
            return;
        }

        ZNetPeer peer = m_server ? GetPeer(targetPeerID) : m_peers.FirstOrDefault(candidate => candidate.m_server);
        peer?.m_rpc.Invoke("RoutedRPC", message);
    }

    private long GetServerPeerID()
    {
        return m_server ? m_id : m_peers.FirstOrDefault(peer => peer.m_server)?.m_uid ?? 0L;
    }

    private ZNetPeer GetPeer(long uid)
    {
        return m_peers.FirstOrDefault(peer => peer.m_uid == uid);
    }

    /// <summary>
    /// Every routed message that arrives on a peer's connection passes through here. Not inlined,
    /// so a patch always runs.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_RoutedRPC(ZRpc rpc, ZPackage pkg)
    {
        pkg.ReadLong();
        long sender = pkg.ReadLong();
        long target = pkg.ReadLong();
        pkg.ReadLong();
        pkg.ReadUInt();
        int method = pkg.ReadInt();
        ZPackage arguments = pkg.ReadPackage();
        if (target == m_id)
        {
            HandleRoutedRPC(sender, method, arguments);
        }
        else if (m_server)
        {
            GetPeer(target)?.m_rpc.Invoke("RoutedRPC", new ZPackage(pkg.GetArray()));
        }
    }

    private void HandleRoutedRPC(long sender, int method, ZPackage arguments)
    {
        if (m_functions.TryGetValue(method, out Action<long, ZPackage> function))
        {
            function(sender, arguments.ReadPackage());
        }
    }
}
