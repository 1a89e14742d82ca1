// Stand-in for what the plug-in calls of Valheim, under the game's own names: networking over TCP,
// routed RPCs, the game start and the player. It is no game; a real install uses the game's assembly.
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ZPackage
{
    private readonly MemoryStream _stream = new();
    private readonly BinaryWriter _writer;
    private readonly BinaryReader _reader;

    public ZPackage()
    {
        _writer = new(_stream);
        _reader = new(_stream);
    }

    public ZPackage(byte[] data) : this()
    {
        _writer.Write(data);
        _stream.Position = 0;
    }

    public void Write(bool data) => _writer.Write(data);

    public void Write(int data) => _writer.Write(data);

    public void Write(long data) => _writer.Write(data);

    public void Write(string data) => _writer.Write(data);

    public void Write(ZPackage pkg)
    {
        byte[] data = pkg.GetArray();
        _writer.Write(data.Length);
        _writer.Write(data);
    }

    public bool ReadBool() => _reader.ReadBoolean();

    public int ReadInt() => _reader.ReadInt32();

    public long ReadLong() => _reader.ReadInt64();

    public string ReadString() => _reader.ReadString();

    public ZPackage ReadPackage() => new(_reader.ReadBytes(_reader.ReadInt32()));

    public byte[] GetArray() => _stream.ToArray();
}

public interface ISocket
{
    string GetHostName();
}

// A client first sends its player ID, which the server's side returns from GetHostName, as a
// platform socket returns the player's platform ID.
public class ZSocket : ISocket
{
    private readonly TcpClient _client;
    private readonly BinaryReader _reader;
    private readonly BinaryWriter _writer;
    private readonly string _hostName;

    public ZSocket(TcpClient client, string? playerId = null)
    {
        _client = client;
        _reader = new(client.GetStream());
        _writer = new(client.GetStream());
        if (playerId != null) _writer.Write(playerId);
        _hostName = playerId == null ? _reader.ReadString() : client.Client.RemoteEndPoint!.ToString()!;
    }

    public bool IsConnected() => _client.Connected && !(_client.Client.Poll(0, SelectMode.SelectRead) && _client.Available == 0);

    public void Send(ZPackage pkg)
    {
        byte[] data = pkg.GetArray();
        _writer.Write(data.Length);
        _writer.Write(data);
    }

    public ZPackage? Recv() => _client.Available > 0 ? new(_reader.ReadBytes(_reader.ReadInt32())) : null;

    public string GetHostName() => _hostName;

    public void Close() => _client.Close();
}

public class ZRpc
{
    private readonly ZSocket _socket;
    private readonly Dictionary<string, Action<ZRpc, ZPackage>> _functions = new();

    public ZRpc(ZSocket socket)
    {
        _socket = socket;
    }

    public ISocket GetSocket() => _socket;

    public void Register<T>(string name, Action<ZRpc, T> f) => _functions[name] = (rpc, pkg) => f(rpc, (T)(object)pkg.ReadPackage());

    public void Invoke(string method, params object[] parameters)
    {
        ZPackage pkg = new();
        pkg.Write(method);
        foreach (ZPackage parameter in parameters) pkg.Write(parameter);
        _socket.Send(pkg);
    }

    // Runs the handler of each call that has arrived; false once the connection is gone.
    public bool Update()
    {
        while (_socket.IsConnected() && _socket.Recv() is { } pkg)
        {
            if (_functions.TryGetValue(pkg.ReadString(), out var function)) function(this, pkg);
        }
        return _socket.IsConnected();
    }
}

public class ZNetPeer
{
    public readonly ZRpc m_rpc;
    public long m_uid;

    public ZNetPeer(ZSocket socket)
    {
        m_rpc = new(socket);
    }
}

public class ZNet : MonoBehaviour
{
    public static ZNet instance = null!;
    public static bool m_isServer;

    public readonly List<ZNetPeer> m_peers = new();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        instance = this;
        ZRoutedRpc.instance = new(m_isServer);
    }

    public ZNetPeer? GetPeer(long uid) => m_peers.Find(p => p.m_uid == uid);

    public ZNetPeer? GetPeer(ZRpc rpc) => m_peers.Find(p => p.m_rpc == rpc);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnNewConnection(ZNetPeer peer)
    {
        m_peers.Add(peer);
        peer.m_rpc.Register<ZPackage>("PeerInfo", RPC_PeerInfo);
    }

    // Peer info carries the sender's ID; the server answers with its own.
    public void SendPeerInfo(ZRpc rpc)
    {
        ZPackage pkg = new();
        pkg.Write(ZRoutedRpc.instance.m_id);
        rpc.Invoke("PeerInfo", pkg);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_PeerInfo(ZRpc rpc, ZPackage pkg)
    {
        GetPeer(rpc)!.m_uid = pkg.ReadLong();
        ZRoutedRpc.instance.AddPeer(GetPeer(rpc)!);
        if (m_isServer) SendPeerInfo(rpc);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Disconnect(ZNetPeer peer)
    {
        m_peers.Remove(peer);
        ZRoutedRpc.instance.RemovePeer(peer);
        ((ZSocket)peer.m_rpc.GetSocket()).Close();
    }

    public void Shutdown() => m_peers.ToList().ForEach(Disconnect);

    // One frame: runs what each peer sent and disconnects a peer that is gone.
    public void Update()
    {
        foreach (var peer in m_peers.ToList())
        {
            if (m_peers.Contains(peer) && !peer.m_rpc.Update()) Disconnect(peer);
        }
    }
}

// Calls to a peer ID or to everybody: the server passes them on, a client sends its own to the server.
public class ZRoutedRpc
{
    public const long Everybody = 0L;
    public static ZRoutedRpc instance = null!;

    public readonly long m_id = Random.Shared.NextInt64(1, long.MaxValue);
    private readonly bool _server;
    private readonly List<ZNetPeer> _peers = new();
    private readonly Dictionary<string, Action<long, ZPackage>> _functions = new();

    public ZRoutedRpc(bool server)
    {
        _server = server;
    }

    public void AddPeer(ZNetPeer peer)
    {
        _peers.Add(peer);
        peer.m_rpc.Register<ZPackage>("RoutedRPC", (_, pkg) => Route(pkg));
    }

    public void RemovePeer(ZNetPeer peer) => _peers.Remove(peer);

    public long GetServerPeerID() => _server ? m_id : _peers.FirstOrDefault()?.m_uid ?? 0;

    public void Register<T>(string name, Action<long, T> f) => _functions[name] = (sender, pkg) => f(sender, (T)(object)pkg.ReadPackage());

    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters)
    {
        ZPackage pkg = new();
        pkg.Write(m_id);
        pkg.Write(targetPeerID);
        pkg.Write(methodName);
        foreach (ZPackage parameter in parameters) pkg.Write(parameter);
        Route(new(pkg.GetArray()));
    }

    private void Route(ZPackage data)
    {
        long sender = data.ReadLong(), target = data.ReadLong();
        foreach (var peer in _peers.Where(p => p.m_uid != sender && (_server ? target == Everybody || target == p.m_uid : sender == m_id && target != m_id)))
        {
            peer.m_rpc.Invoke("RoutedRPC", new ZPackage(data.GetArray()));
        }
        if ((target == m_id || target == Everybody) && _functions.TryGetValue(data.ReadString(), out var function)) function(sender, data);
    }
}

public class Game : MonoBehaviour
{
    public static Game instance = null!;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Start() => instance = this;
}

public class MessageHud : MonoBehaviour
{
    public enum MessageType
    {
        TopLeft = 1
    }
}

public class Inventory
{
    public readonly List<string> m_items = new();

    /// <summary>
    /// Only records a line of text and ignores variant and crafter; the game's AddItem creates an
    /// item in the inventory.
    /// </summary>
    public void AddItem(string name, int stack, int quality, int variant, long crafterID, string crafterName) => m_items.Add($"{name} x{stack} (quality {quality})");

    public override string ToString() => string.Join(", ", m_items);
}

public class Player : MonoBehaviour
{
    public static Player m_localPlayer = null!;

    public readonly Inventory m_inventory = new();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnSpawned() => m_localPlayer = this;

    /// <summary>
    /// Prints to the console and ignores amount; the game shows the message on its HUD.
    /// </summary>
    public void Message(MessageHud.MessageType type, string msg, int amount = 0) => Console.WriteLine($"[{type}] {msg}");
}
