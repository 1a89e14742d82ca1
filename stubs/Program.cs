// The start, a stand-in for the game: `server <port>` or `client <host>:<port> <player-id>`, in the
// game folder (the working directory), with the plug-ins of BepInEx/plugins loaded.
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using BepInEx;
using BepInEx.Bootstrap;

bool running = true;
using var interrupt = PosixSignalRegistration.Create(PosixSignal.SIGINT, Stop);
using var terminate = PosixSignalRegistration.Create(PosixSignal.SIGTERM, Stop);
var input = Task.Run(Console.ReadLine);
ZNet.m_isServer = args[0] == "server";
Chainloader.Start();
ZNet znet = new();
znet.Awake();
TcpListener? listener = null;
if (ZNet.m_isServer)
{
    listener = new(IPAddress.Loopback, int.Parse(args[1]));
    listener.Start();
    new Game().Start();
    Console.WriteLine($"Server listening on {listener.LocalEndpoint}");
}
else
{
    string[] address = args[1].Split(':');
    ZNetPeer server = new(new ZSocket(new(address[0], int.Parse(address[1])), args[2]));
    znet.OnNewConnection(server);
    znet.SendPeerInfo(server.m_rpc);
}

while (running)
{
    if (listener?.Pending() == true) znet.OnNewConnection(new(new ZSocket(listener.AcceptTcpClient())));
    try
    {
        znet.Update();
    }
    catch (Exception e)
    {
        // As in Unity, an exception is logged and the next frame goes on.
        Console.WriteLine(e);
    }
    ThreadingHelper.Instance.Update();
    if (!ZNet.m_isServer)
    {
        if (znet.m_peers.Count == 0)
        {
            Console.WriteLine("Disconnected");
            break;
        }
        if (Game.instance == null && ZRoutedRpc.instance.GetServerPeerID() != 0)
        {
            new Game().Start();
            new Player().OnSpawned();
        }
        if (input.IsCompleted)
        {
            running = input.Result is not (null or "quit");
            if (input.Result == "spawn") Player.m_localPlayer?.OnSpawned();
            input = Task.Run(Console.ReadLine);
        }
    }
    Thread.Sleep(10);
}

znet.Shutdown();
listener?.Stop();
if (!ZNet.m_isServer) Console.WriteLine($"Inventory: {Player.m_localPlayer?.m_inventory}");
Chainloader.Stop();

void Stop(PosixSignalContext context)
{
    context.Cancel = true;
    running = false;
}
