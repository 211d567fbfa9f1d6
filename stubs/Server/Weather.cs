// Stand-in for the game server's world weather: the start map's shelter area, and the
// `@weather <kind> <seconds>` override that a game master would push.
using Library;
using S = Library.Network.ServerPackets;

namespace Server;

static class WorldWeather
{
    [System.Runtime.CompilerServices.ModuleInitializer]
    internal static void Register()
    {
        Game.Maps[0].WeatherShelterAreas = "52,46,5,4"; // a roofed patch beside the start point (50,50)
        Game.Commands["@weather"] = (session, args) =>
        {
            if (args.Length == 0 || !Enum.TryParse(args[0], true, out Weather kind) || !Enum.IsDefined(typeof(Weather), kind))
            {
                session.Enqueue(new S.ChatMessage { Text = "Usage: @weather rain|snow|fog|sandstorm|storm|none|auto <seconds>", Type = MessageType.System });
                return;
            }
            int seconds = args.Length > 1 && int.TryParse(args[1], out int s) && s > 0 ? s : 120;
            long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            session.Enqueue(new S.WorldWeather { ServerUtcMilliseconds = now, Override = kind, OverrideUntilUtcMilliseconds = kind == Weather.Auto ? 0 : now + seconds * 1000L });
            session.Enqueue(new S.ChatMessage { Text = kind == Weather.Auto ? "Weather: back to the map's own" : $"Weather: {kind} for {seconds} s", Type = MessageType.System });
        };
    }
}
