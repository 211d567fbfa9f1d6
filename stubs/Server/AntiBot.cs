// Stand-in for the server side of fair-play input observation: `@antibot on|block|off` sends
// AntiBotObservationRequest (resent every 60 s while on, renewing the client's lease) and prints
// each C.AntiBotInputObservation report the client sends. Not the real game server.
using Library;
using C = Library.Network.ClientPackets;
using S = Library.Network.ServerPackets;

namespace Server;

static class AntiBot
{
    static readonly Dictionary<Session, (S.AntiBotObservationRequest Request, DateTime Sent)> Leases = new();

    [System.Runtime.CompilerServices.ModuleInitializer]
    internal static void Register()
    {
        Game.Commands["@antibot"] = (s, args) =>
        {
            string mode = args.FirstOrDefault()?.ToLowerInvariant();
            if (mode != "on" && mode != "block" && mode != "off") { s.Enqueue(new S.ChatMessage { Text = "Usage: @antibot on|block|off", Type = MessageType.System }); return; }
            var request = new S.AntiBotObservationRequest { Enabled = mode != "off", BlockInjectedGameplayInput = mode == "block" };
            if (request.Enabled) Leases[s] = (request, DateTime.Now); else Leases.Remove(s);
            s.Enqueue(request);
        };
        Game.Tick += () =>
        {
            foreach (var s in Leases.Keys.ToList())
                if (!s.Connected) Leases.Remove(s);
                else if (DateTime.Now - Leases[s].Sent >= TimeSpan.FromSeconds(60)) { s.Enqueue(Leases[s].Request); Leases[s] = (Leases[s].Request, DateTime.Now); }
        };
        Game.On<C.AntiBotInputObservation>((s, r) => Console.WriteLine(
            $"{s.Account} fair-play report #{r.Sequence}: window {r.WindowMilliseconds} ms, foreground {r.ForegroundMilliseconds} ms, hooks {(r.HooksAvailable ? "on" : "off")}, blocking {(r.InputBlockingEnabled ? "on" : "off")}; " +
            $"keys {r.KeyboardEvents} ({r.InjectedKeyboardEvents} injected, {r.BlockedKeyboardEvents} blocked), mouse {r.MouseEvents} ({r.InjectedMouseEvents} injected, {r.BlockedMouseEvents} blocked), {r.BlockedMouseMoves} moves blocked"));
    }
}
