// Stand-in for the game server's world: a couple of monsters near where the player enters, one of them
// wandering a cell every ~3 s (seen by every session in the game), chat echoed to everyone in the game
// by its channel prefix, and the attack/pet mode requests.
using System.Drawing;
using Library;
using C = Library.Network.ClientPackets;
using S = Library.Network.ServerPackets;

namespace Server;

public static class World
{
    public sealed class Monster { public uint ObjectID; public string Name; public Point Home, Location; }
    public static readonly List<Monster> Monsters = new();
    static readonly Random random = new();
    static DateTime nextMove = DateTime.Now.AddSeconds(3);

    [System.Runtime.CompilerServices.ModuleInitializer]
    internal static void Register()
    {
        Game.Entered += s =>
        {
            var at = s.Player.Location;
            Monster Spawn(uint id, string name, int dx, int dy) => new() { ObjectID = id, Name = name, Home = new Point(at.X + dx, at.Y + dy), Location = new Point(at.X + dx, at.Y + dy) };
            if (Monsters.Count == 0) Monsters.AddRange(new[] { Spawn(1001, "Hen", 3, -2), Spawn(1002, "Deer", -4, 2) });
            foreach (var m in Monsters) s.Enqueue(new S.ObjectMonster { ObjectID = m.ObjectID, Name = m.Name, Location = m.Location });
        };
        Game.Tick += () =>
        {
            if (DateTime.Now < nextMove || Monsters.Count == 0) return;
            nextMove = DateTime.Now.AddSeconds(3);
            var m = Monsters[0];
            var to = new Point(m.Location.X + random.Next(-1, 2), m.Location.Y + random.Next(-1, 2));
            if (Math.Abs(to.X - m.Home.X) > 3 || Math.Abs(to.Y - m.Home.Y) > 3) to = new Point(m.Location.X + Math.Sign(m.Home.X - m.Location.X), m.Location.Y + Math.Sign(m.Home.Y - m.Location.Y));
            if (to == m.Location) return;
            m.Location = to;
            lock (Session.All) foreach (var s in Session.All.Where(s => s.Player != null)) s.Enqueue(new S.ObjectMove { ObjectID = m.ObjectID, Location = to });
        };
        Game.On<C.Chat>((s, p) =>
        {
            var (type, prefix) = p.Text.StartsWith("!!") ? (MessageType.Group, 2) : p.Text.StartsWith("!~") ? (MessageType.Guild, 2) : p.Text.StartsWith("!@") ? (MessageType.Global, 2) : p.Text.StartsWith("!") ? (MessageType.Shout, 1) : (MessageType.Normal, 0);
            lock (Session.All) foreach (var other in Session.All.Where(o => o.Player != null)) other.Enqueue(new S.ChatMessage { Text = $"{s.Player?.Name}: {p.Text.Substring(prefix)}", Type = type });
        });
        Game.On<C.ChangeAttackMode>((s, p) => s.Enqueue(new S.ChatMessage { Text = $"Attack mode: {p.Mode}", Type = MessageType.Hint }));
        Game.On<C.ChangePetMode>((s, p) => s.Enqueue(new S.ChatMessage { Text = $"Pet mode: {p.Mode}", Type = MessageType.Hint }));
    }
}
