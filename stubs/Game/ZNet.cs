// STAND-IN for the game's network layer, which cannot be had here. A server listens on 127.0.0.1 and
// a client connects to it over TCP; each connection is a ZRpc that carries named calls with their
// arguments in a ZPackage, handled on the main thread during ZNet's frame, in the order sent. The
// connection steps are the game's: a new connection, then each side's peer info. ZRoutedRpc carries
// named calls between session ids through the server. Only the members the plug-in, its patches and
// the host use.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Text;
using UnityEngine;

public sealed class World
{
    public string m_name;
    public long m_uid;

    public World(string name, long uid) { m_name = name; m_uid = uid; }
}

public sealed class ZPackage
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
        m_writer = new BinaryWriter(m_stream, Encoding.UTF8);
        m_reader = new BinaryReader(m_stream, Encoding.UTF8);
    }

    public void Write(int v) => m_writer.Write(v);
    public void Write(long v) => m_writer.Write(v);
    public void Write(float v) => m_writer.Write(v);
    public void Write(bool v) => m_writer.Write(v);
    public void Write(string v) => m_writer.Write(v ?? "");

    public void Write(byte[] v)
    {
        m_writer.Write(v.Length);
        m_writer.Write(v);
    }

    public void Write(ZPackage pkg) => Write(pkg.GetArray());

    public int ReadInt() => m_reader.ReadInt32();
    public long ReadLong() => m_reader.ReadInt64();
    public float ReadSingle() => m_reader.ReadSingle();
    public bool ReadBool() => m_reader.ReadBoolean();
    public string ReadString() => m_reader.ReadString();
    public byte[] ReadByteArray() => ReadByteArray(ReadInt());

    /// <summary>Exactly count raw bytes.</summary>
    public byte[] ReadByteArray(int count)
    {
        if (count < 0 || count > Size() - GetPos()) throw new EndOfStreamException();
        return m_reader.ReadBytes(count);
    }

    public ZPackage ReadPackage() => new ZPackage(ReadByteArray());

    public byte[] GetArray()
    {
        m_writer.Flush();
        return m_stream.ToArray();
    }

    public int Size() => (int)m_stream.Length;
    public int GetPos() => (int)m_stream.Position;

    /// <summary>
    /// Only the types listed here and in ReadObject can be sent; the game's package also writes
    /// vectors, rotations and object ids.
    /// </summary>
    internal void WriteObject(object o)
    {
        switch (o)
        {
            case int i: Write(i); break;
            case long l: Write(l); break;
            case float f: Write(f); break;
            case bool b: Write(b); break;
            case string s: Write(s); break;
            case byte[] a: Write(a); break;
            case ZPackage p: Write(p); break;
            default: throw new ArgumentException("Cannot send a " + (o == null ? "null" : o.GetType().Name));
        }
    }

    internal object ReadObject(Type t)
    {
        if (t == typeof(int)) return ReadInt();
        if (t == typeof(long)) return ReadLong();
        if (t == typeof(float)) return ReadSingle();
        if (t == typeof(bool)) return ReadBool();
        if (t == typeof(string)) return ReadString();
        if (t == typeof(byte[])) return ReadByteArray();
        if (t == typeof(ZPackage)) return ReadPackage();
        throw new ArgumentException("Cannot read a " + t.Name);
    }
}

/// <summary>One connection: named calls out, named calls in, framed on a TCP stream.</summary>
public sealed class ZRpc
{
    private readonly TcpClient m_client;
    private readonly NetworkStream m_stream;
    private readonly Dictionary<string, Action<ZRpc, ZPackage>> m_functions = new Dictionary<string, Action<ZRpc, ZPackage>>();
    private byte[] m_buffer = new byte[0];
    private bool m_closed;

    internal ZRpc(TcpClient client)
    {
        m_client = client;
        m_client.NoDelay = true;
        m_stream = client.GetStream();
    }

    public bool IsConnected() => !m_closed;

    public void Register(string method, Action<ZRpc> f) => m_functions[method] = (rpc, pkg) => f(rpc);

    public void Register<T>(string method, Action<ZRpc, T> f) =>
        m_functions[method] = (rpc, pkg) => f(rpc, (T)pkg.ReadObject(typeof(T)));

    public void Invoke(string method, params object[] parameters)
    {
        if (m_closed) return;
        var pkg = new ZPackage();
        pkg.Write(method);
        foreach (object p in parameters) pkg.WriteObject(p);
        byte[] body = pkg.GetArray();
        try
        {
            m_stream.Write(BitConverter.GetBytes(body.Length), 0, 4);
            m_stream.Write(body, 0, body.Length);
        }
        catch (Exception) { m_closed = true; }
    }

    /// <summary>Reads what has arrived and runs a handler for each whole call.</summary>
    internal void Update()
    {
        if (m_closed) return;
        try
        {
            while (m_client.Available > 0)
            {
                var chunk = new byte[m_client.Available];
                int n = m_stream.Read(chunk, 0, chunk.Length);
                if (n <= 0) { m_closed = true; break; }
                var joined = new byte[m_buffer.Length + n];
                Buffer.BlockCopy(m_buffer, 0, joined, 0, m_buffer.Length);
                Buffer.BlockCopy(chunk, 0, joined, m_buffer.Length, n);
                m_buffer = joined;
            }
            // A closed connection shows as readable with nothing to read.
            if (m_client.Client.Poll(0, SelectMode.SelectRead) && m_client.Available == 0) m_closed = true;
        }
        catch (Exception) { m_closed = true; }

        while (m_buffer.Length >= 4)
        {
            int length = BitConverter.ToInt32(m_buffer, 0);
            if (m_buffer.Length < 4 + length) break;
            var body = new byte[length];
            Buffer.BlockCopy(m_buffer, 4, body, 0, length);
            var rest = new byte[m_buffer.Length - 4 - length];
            Buffer.BlockCopy(m_buffer, 4 + length, rest, 0, rest.Length);
            m_buffer = rest;
            var pkg = new ZPackage(body);
            string method = pkg.ReadString();
            if (!m_functions.TryGetValue(method, out var f)) continue;
            try { f(this, pkg); }
            catch (Exception e) { Console.WriteLine("[Game] RPC " + method + " failed: " + e); }
            if (m_closed) break;
        }
    }

    internal void Close()
    {
        m_closed = true;
        try { m_client.Client.Shutdown(SocketShutdown.Send); } catch (Exception) { }
        m_client.Close();
    }
}

public sealed class ZNetPeer
{
    public ZRpc m_rpc;
    public long m_uid;
    public string m_playerName = "";
    public ZDOID m_characterID = ZDOID.None;
    public bool m_server;

    internal ZNetPeer(ZRpc rpc, bool server) { m_rpc = rpc; m_server = server; }
}

public sealed class ZNet : MonoBehaviour
{
    public enum ConnectionStatus { None, Connecting, Connected, ErrorVersion, ErrorConnectFailed, ErrorDisconnected }

    public static ZNet instance;
    public static World World { get; private set; }

    private static bool s_isServer;
    private static World s_world;
    private static string s_host = "127.0.0.1";
    private static int s_port = 2456;

    public ConnectionStatus m_connectionStatus = ConnectionStatus.None;
    private ZRoutedRpc m_routedRpc;
    private ZDOMan m_zdoMan;
    private TcpListener m_listener;
    private readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();       // peer info exchanged
    private readonly List<ZNetPeer> m_connecting = new List<ZNetPeer>();  // not yet

    /// <summary>This process hosts the world on the given port.</summary>
    public static void SetServer(World world, int port)
    {
        s_isServer = true;
        s_world = world;
        s_port = port;
    }

    /// <summary>This process joins the server at host:port.</summary>
    public static void SetServerHost(string host, int port)
    {
        s_isServer = false;
        s_world = null;
        s_host = host;
        s_port = port;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        instance = this;
        m_zdoMan = new ZDOMan();
        m_routedRpc = new ZRoutedRpc(s_isServer);
        if (s_isServer) World = s_world;
    }

    private void Start()
    {
        if (s_isServer)
        {
            m_listener = new TcpListener(IPAddress.Loopback, s_port);
            m_listener.Start();
            Console.WriteLine("[Game] Server for world '" + World.m_name + "' listening on 127.0.0.1:" + s_port);
            return;
        }
        m_connectionStatus = ConnectionStatus.Connecting;
        var client = new TcpClient();
        try { client.Connect(s_host, s_port); }
        catch (Exception e)
        {
            m_connectionStatus = ConnectionStatus.ErrorConnectFailed;
            Console.WriteLine("[Game] Could not connect to " + s_host + ":" + s_port + ": " + e.Message);
            return;
        }
        var peer = new ZNetPeer(new ZRpc(client), true);
        m_connecting.Add(peer);
        OnNewConnection(peer);
        SendPeerInfo(peer);
    }

    public bool IsServer() => s_isServer;
    public List<ZNetPeer> GetPeers() => new List<ZNetPeer>(m_peers);
    public ZNetPeer GetServerPeer() => s_isServer ? null : m_peers.Find(p => p.m_server);

    public ZNetPeer GetPeer(ZRpc rpc) => m_peers.Find(p => p.m_rpc == rpc) ?? m_connecting.Find(p => p.m_rpc == rpc);

    internal ZNetPeer GetPeerByUid(long uid) => m_peers.Find(p => p.m_uid == uid);

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnNewConnection(ZNetPeer peer)
    {
        peer.m_rpc.Register<ZPackage>("PeerInfo", RPC_PeerInfo);
        peer.m_rpc.Register<int>("Error", RPC_Error);
        m_routedRpc.AddPeer(peer);
    }

    private void SendPeerInfo(ZNetPeer peer)
    {
        // Peer info here carries no game version or password, unlike the game, which checks both
        // when a client connects; ErrorVersion can therefore only come from an Error call.
        var pkg = new ZPackage();
        pkg.Write(ZDOMan.GetSessionID());
        if (s_isServer)
        {
            pkg.Write(World.m_name);
            pkg.Write(World.m_uid);
        }
        else
        {
            PlayerProfile profile = Game.instance != null ? Game.instance.GetPlayerProfile() : null;
            pkg.Write(profile != null ? profile.GetName() : "");
            pkg.Write(profile != null ? profile.GetPlayerID() : 0L);
        }
        peer.m_rpc.Invoke("PeerInfo", pkg);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_PeerInfo(ZRpc rpc, ZPackage pkg)
    {
        ZNetPeer peer = GetPeer(rpc);
        if (peer == null) return;
        peer.m_uid = pkg.ReadLong();
        if (s_isServer)
        {
            peer.m_playerName = pkg.ReadString();
            long playerId = pkg.ReadLong();
            // The character the client plays, as the game keeps it: an object holding its player id.
            ZDO character = m_zdoMan.CreateNewZDO(peer.m_uid);
            character.Set(ZDOVars.s_playerID, playerId);
            peer.m_characterID = character.m_uid;
            SendPeerInfo(peer);
        }
        else
        {
            World = new World(pkg.ReadString(), pkg.ReadLong());
            peer.m_playerName = "Server";
            m_connectionStatus = ConnectionStatus.Connected;
        }
        m_connecting.Remove(peer);
        m_peers.Add(peer);
        Console.WriteLine("[Game] " + (s_isServer ? "Peer " + peer.m_playerName + " (" + peer.m_uid + ") joined." : "Connected to world '" + World.m_name + "'."));
        if (s_isServer && ZoneSystem.instance != null) ZoneSystem.instance.SendGlobalKeys(peer.m_uid);
    }

    private void RPC_Error(ZRpc rpc, int status)
    {
        m_connectionStatus = (ConnectionStatus)status;
        Console.WriteLine("[Game] Connection failed: " + m_connectionStatus +
            (m_connectionStatus == ConnectionStatus.ErrorVersion ? " (the server runs another version of the game or its mods)" : ""));
        ZNetPeer peer = GetPeer(rpc);
        if (peer != null) Disconnect(peer);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Disconnect(ZNetPeer peer)
    {
        bool known = m_peers.Remove(peer) | m_connecting.Remove(peer);
        if (!known) return;
        peer.m_rpc.Close();
        if (peer.m_server)
        {
            if (m_connectionStatus == ConnectionStatus.Connected || m_connectionStatus == ConnectionStatus.Connecting)
                m_connectionStatus = ConnectionStatus.ErrorDisconnected;
            Console.WriteLine("[Game] Disconnected from the server.");
        }
        else Console.WriteLine("[Game] Peer " + (peer.m_playerName == "" ? "(connecting)" : peer.m_playerName) + " (" + peer.m_uid + ") left.");
    }

    private void Update()
    {
        if (m_listener != null)
        {
            while (m_listener.Pending())
            {
                var peer = new ZNetPeer(new ZRpc(m_listener.AcceptTcpClient()), false);
                m_connecting.Add(peer);
                OnNewConnection(peer);
            }
        }
        var all = new List<ZNetPeer>(m_connecting);
        all.AddRange(m_peers);
        foreach (ZNetPeer peer in all)
        {
            peer.m_rpc.Update();
            if (!peer.m_rpc.IsConnected()) Disconnect(peer);
        }
    }

    /// <summary>Leaves the world: every connection closes and no world runs any more.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Shutdown()
    {
        foreach (ZNetPeer peer in new List<ZNetPeer>(m_peers)) Disconnect(peer);
        foreach (ZNetPeer peer in new List<ZNetPeer>(m_connecting)) Disconnect(peer);
        m_listener?.Stop();
        m_listener = null;
        World = null;
        instance = null;
        ZRoutedRpc.instance = null;
        ZDOMan.instance = null;
        Destroy(gameObject);
    }

    internal void SendRouted(ZNetPeer peer, ZPackage routed) => peer.m_rpc.Invoke("RoutedRPC", routed);
}

/// <summary>Named calls between session ids. A client's calls go through the server.</summary>
public sealed class ZRoutedRpc
{
    public static ZRoutedRpc instance;
    private readonly bool m_server;
    private readonly Dictionary<string, Action<long, ZPackage>> m_functions = new Dictionary<string, Action<long, ZPackage>>();

    internal ZRoutedRpc(bool server)
    {
        m_server = server;
        instance = this;
    }

    public void Register<T>(string name, Action<long, T> f) =>
        m_functions[name] = (sender, pkg) => f(sender, (T)pkg.ReadObject(typeof(T)));

    /// <summary>To the server; on the server, to itself.</summary>
    public void InvokeRoutedRPC(string methodName, params object[] parameters)
    {
        ZNetPeer server = ZNet.instance?.GetServerPeer();
        InvokeRoutedRPC(m_server ? ZDOMan.GetSessionID() : server != null ? server.m_uid : 0L, methodName, parameters);
    }

    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters)
    {
        var args = new ZPackage();
        foreach (object p in parameters) args.WriteObject(p);
        Route(ZDOMan.GetSessionID(), targetPeerID, methodName, args.GetArray());
    }

    internal void AddPeer(ZNetPeer peer) => peer.m_rpc.Register<ZPackage>("RoutedRPC", (rpc, pkg) =>
    {
        long sender = pkg.ReadLong(), target = pkg.ReadLong();
        string method = pkg.ReadString();
        byte[] args = pkg.ReadByteArray();
        // The server takes the sender from the connection itself, not from what it claims.
        if (m_server) sender = peer.m_uid;
        Route(sender, target, method, args);
    });

    private void Route(long sender, long target, string method, byte[] args)
    {
        ZNet net = ZNet.instance;
        if (net == null) return;
        if (target == ZDOMan.GetSessionID())
        {
            if (m_functions.TryGetValue(method, out var f))
            {
                try { f(sender, new ZPackage(args)); }
                catch (Exception e) { Console.WriteLine("[Game] Routed RPC " + method + " failed: " + e); }
            }
            return;
        }
        // No broadcast here: the game delivers a target of 0 to every peer, while here it is
        // dropped, as no peer has uid 0.
        ZNetPeer next = m_server ? net.GetPeerByUid(target) : net.GetServerPeer();
        if (next == null) return;
        var routed = new ZPackage();
        routed.Write(sender);
        routed.Write(target);
        routed.Write(method);
        routed.Write(args);
        net.SendRouted(next, routed);
    }
}

public struct ZDOID : IEquatable<ZDOID>
{
    public long UserID;
    public uint ID;
    public static readonly ZDOID None = new ZDOID(0, 0);

    public ZDOID(long userID, uint id) { UserID = userID; ID = id; }
    public bool Equals(ZDOID other) => UserID == other.UserID && ID == other.ID;
    public override bool Equals(object obj) => obj is ZDOID other && Equals(other);
    public override int GetHashCode() => UserID.GetHashCode() ^ (int)ID;
    public static bool operator ==(ZDOID a, ZDOID b) => a.Equals(b);
    public static bool operator !=(ZDOID a, ZDOID b) => !a.Equals(b);
}

/// <summary>One networked object's values.</summary>
public sealed class ZDO
{
    public ZDOID m_uid;
    /// <summary>
    /// Only long values, and never sent over the network: each process keeps its own objects,
    /// unlike the game, whose objects are synchronised between peers and hold many kinds of values.
    /// </summary>
    private readonly Dictionary<int, long> m_longs = new Dictionary<int, long>();

    public void Set(int hash, long value) => m_longs[hash] = value;
    public long GetLong(int hash, long defaultValue = 0) => m_longs.TryGetValue(hash, out long v) ? v : defaultValue;
}

public static class ZDOVars
{
    public static readonly int s_playerID = "playerID".GetHashCode();
}

public sealed class ZDOMan
{
    public static ZDOMan instance;
    private static long s_sessionID;
    private readonly Dictionary<ZDOID, ZDO> m_objects = new Dictionary<ZDOID, ZDO>();
    private uint m_nextId = 1;

    internal ZDOMan()
    {
        instance = this;
        var random = new System.Random();
        s_sessionID = ((long)random.Next(1, int.MaxValue) << 31) | (long)random.Next();
    }

    public static long GetSessionID() => s_sessionID;

    public ZDO GetZDO(ZDOID id) => m_objects.TryGetValue(id, out ZDO zdo) ? zdo : null;

    internal ZDO CreateNewZDO(long owner)
    {
        var zdo = new ZDO { m_uid = new ZDOID(owner, m_nextId++) };
        m_objects[zdo.m_uid] = zdo;
        return zdo;
    }
}
