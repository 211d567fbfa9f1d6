// Stand-in game server for the client: one console program on loopback only. It keeps one character
// per account in memory and answers the client's packets; chat commands (@...) push what only a
// server starts. Not the real game server.
using System.Net;
using System.Net.Sockets;
using Library;
using Library.Network;
using C = Library.Network.ClientPackets;
using S = Library.Network.ServerPackets;

namespace Server;

public sealed class Session : Connection
{
    public static readonly List<Session> All = new();
    public readonly bool Seasonal;
    public string Account;
    public Player Player;
    public Session(TcpClient client, bool seasonal) : base(client) => Seasonal = seasonal;
    public void Spend(long gold) { Player.Gold -= gold; Enqueue(new S.GoldChanged { Gold = Player.Gold }); }
    protected override void ProcessPacket(Packet p)
    {
        Console.WriteLine($"{Account ?? "?"} -> {p.GetType().Name}");
        if (p is C.Chat chat && chat.Text.StartsWith("@"))
        {
            string[] words = chat.Text.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (Game.Commands.TryGetValue(words[0].ToLowerInvariant(), out var command)) command(this, words.Skip(1).ToArray());
            else Enqueue(new S.ChatMessage { Text = "Unknown command " + words[0], Type = MessageType.System });
        }
        else if (Game.Handlers.TryGetValue(p.GetType(), out var handler)) handler(this, p);
    }
}

public static partial class Game
{
    public static readonly Dictionary<Type, Action<Session, Packet>> Handlers = new();
    public static readonly Dictionary<string, Action<Session, string[]>> Commands = new();
    public static void On<T>(Action<Session, T> handler) where T : Packet => Handlers[typeof(T)] = (s, p) => handler(s, (T)p);

    static void Main(string[] args)
    {
        SignIn.SeasonalOffline = args.Contains("--seasonal-offline");
        Listen(7000, false); Listen(7001, true); SignIn.Start("http://127.0.0.1:7080/");
        Console.WriteLine("Stand-in server: game on 127.0.0.1:7000 (normal) and :7001 (seasonal" + (SignIn.SeasonalOffline ? ", offline" : "") + "), sign-in on http://127.0.0.1:7080");
        while (true) { Pump(); Thread.Sleep(15); }
    }
    public static void Pump()
    {
        lock (Session.All) foreach (var s in Session.All.ToArray()) { if (!s.Connected) { Session.All.Remove(s); continue; } s.Process(); }
        Tick?.Invoke();
    }
    public static event Action Tick;
    public static event Action<Session> Entered;
    public static void Enter(Session s) => Entered?.Invoke(s);
    public static readonly List<Library.SystemModels.MapInfo> Maps = new() { new() { Index = 1, Description = "Bichon Province", Width = 80, Height = 80, Weather = Weather.Auto, WeatherClimate = WeatherClimate.Temperate } };

    public static int Listen(int port, bool seasonal)
    {
        var listener = new TcpListener(IPAddress.Loopback, port); listener.Start();
        new Thread(() => { while (true) { var client = listener.AcceptTcpClient(); lock (Session.All) Session.All.Add(new Session(client, seasonal)); } }) { IsBackground = true }.Start();
        return ((IPEndPoint)listener.LocalEndpoint).Port;
    }
}

public sealed class Player
{
    public string Name;
    public MirClass Class = MirClass.Warrior;
    public int Level = 12;
    public System.Drawing.Point Location = new(50, 50);
    public long Gold = 50000;
    public ClientUserItem[] Inventory = new ClientUserItem[64];
    public ClientUserItem[] Equipment = new ClientUserItem[25];
    public List<ClientUserMagic> Magics = new();
    public ClientUserCompanion Companion;
    public List<ClientUserQuest> Quests = new();
    public readonly Dictionary<string, object> State = new();
}
