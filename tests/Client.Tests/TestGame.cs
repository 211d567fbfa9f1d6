/*
 * Connects the real client to a test peer over loopback TCP, so tests talk to the client through
 * actual packets. TestPeer.Connect sets the global CEnvir.Connection to a new CConnection and
 * accepts it on the far end. Packets the client sends pile up in Sent until Wait finds them, and
 * Deliver sends a packet, then runs the game loop so the client can handle it. TestGame.Enter
 * builds on these steps to reach a GameScene. Tests run one at a time because they share the
 * static connection, scene and game.
 */
using System.Drawing;
using System.Net;
using System.Net.Sockets;
using Client.Controls;
using Client.Envir;
using Client.Scenes;
using Library;
using Library.Network;
using Library.SystemModels;
using S = Library.Network.ServerPackets;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Client.Tests;

// The far end of the client's connection: what the client sends lands in Sent; Send(...) reaches the
// client through CConnection's own dispatch on the next CEnvir.GameLoop().
sealed class TestPeer : Connection
{
    /// <summary>
    /// Filled by the ProcessPacket override below; Wait removes each packet it returns, so a later
    /// Wait will not match it again.
    /// </summary>
    public readonly List<Packet> Sent = new();
    public TestPeer(TcpClient client) : base(client) { }
    protected override void ProcessPacket(Packet p) => Sent.Add(p);

    public static TestPeer Connect()
    {
        // Port 0 lets the system choose a free port, which is then read back from LocalEndpoint.
        var listener = new TcpListener(IPAddress.Loopback, 0); listener.Start();
        // The accept starts before the client connects, and .Result blocks until that connection
        // arrives.
        var accept = listener.AcceptTcpClientAsync();
        CEnvir.Connection = new CConnection("127.0.0.1", ((IPEndPoint)listener.LocalEndpoint).Port);
        // Only one client is accepted; stopping the listener leaves the accepted socket open.
        var peer = new TestPeer(accept.Result); listener.Stop(); return peer;
    }

    /// <summary>
    /// Polls every 10 ms for up to 5 seconds and returns the latest matching packet (any packet
    /// when match is null), or throws TimeoutException.
    /// </summary>
    public T Wait<T>(Func<T, bool> match = null) where T : Packet
    {
        for (var until = DateTime.Now.AddSeconds(5); DateTime.Now < until; Thread.Sleep(10))
        {
            // Process runs the base connection, whose ProcessPacket override adds packets to Sent.
            Process(); var p = Sent.OfType<T>().LastOrDefault(x => match?.Invoke(x) ?? true);
            if (p != null) { Sent.Remove(p); return p; }
        }
        throw new TimeoutException("The client did not send " + typeof(T).Name);
    }

    public void Deliver(Packet p)
    {
        Enqueue(p);
        // The game loop runs for a fixed 300 ms with no check that the client actually handled the
        // packet.
        for (var until = DateTime.Now.AddMilliseconds(300); DateTime.Now < until; Thread.Sleep(10)) CEnvir.GameLoop();
    }
}

static class TestGame
{
    /// <summary>
    /// Lists every descendant of c, depth-first and parent before children, not counting c itself.
    /// </summary>
    public static IEnumerable<DXControl> All(DXControl c) => c.Controls.SelectMany(x => new[] { x }.Concat(All(x)));
    /// <summary>
    /// Index 1 matches the MapIndex that Start uses.
    /// </summary>
    public static readonly MapInfo Map = new() { Index = 1, Description = "Test Field", Width = 60, Height = 60, Weather = Weather.None };

    /// <summary>
    /// Builds a level-10 warrior at (30,30) with empty inventory and equipment arrays of length 64
    /// and 25, stamped with the current UTC time.
    /// </summary>
    public static S.StartGame Start() => new()
    {
        Name = "Tester", Class = MirClass.Warrior, Level = 10, MapIndex = 1, Location = new Point(30, 30), Stats = new Stats { [Stat.MaxHP] = 100, [Stat.MaxMP] = 50 },
        CurrentHP = 80, CurrentMP = 40, Experience = 50, MaxExperience = 100, Gold = 100000,
        Inventory = new ClientUserItem[64], Equipment = new ClientUserItem[25], ServerUtcMilliseconds = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
    };

    // Enters the game the way the program does: S.Database then S.StartGame over the connection.
    public static (GameScene Scene, TestPeer Peer) Enter(S.StartGame start = null)
    {
        // The old game is disposed before the active scene.
        GameScene.Game?.Dispose(); DXControl.ActiveScene?.Dispose(); // also a game that a later login scene left running
        // The cast on return assumes that handling StartGame made a GameScene the active scene;
        // otherwise it throws InvalidCastException.
        DXControl.ActiveScene = new DXScene(new Size(1024, 768));
        var peer = TestPeer.Connect();
        // Database goes first so map 1 is already known when StartGame arrives.
        peer.Deliver(new S.Database { MapInfoList = new List<MapInfo> { Map } });
        peer.Deliver(start ?? Start());
        return ((GameScene)DXControl.ActiveScene, peer);
    }
}
