// Stand-in for the game server's world weather: maps with different weather, climate, debris and
// shelter areas, and the `@weather <kind> <seconds>` override that a game master would push.
using Library;
using Library.SystemModels;
using S = Library.Network.ServerPackets;

namespace Server;

static class WorldWeather
{
    [System.Runtime.CompilerServices.ModuleInitializer]
    internal static void Register()
    {
        Game.Maps[0].WeatherShelterAreas = "52,46,5,4"; // a roofed patch beside the start point (50,50)
        Game.Maps.Add(new MapInfo { Index = 2, FileName = "1", Description = "Frozen Pass", Width = 80, Height = 80, Weather = Weather.Snow, WeatherClimate = WeatherClimate.Snowy, WeatherShelterAreas = "10,10,6,6" });
        Game.Maps.Add(new MapInfo { Index = 3, FileName = "2", Description = "Sand Wastes", Width = 80, Height = 80, Weather = Weather.Auto, WeatherClimate = WeatherClimate.Desert, WeatherDebris = WeatherDebris.Auto });
        Game.Maps.Add(new MapInfo { Index = 4, FileName = "3", Description = "Ashen Woods", Width = 80, Height = 80, Weather = Weather.Fog, WeatherClimate = WeatherClimate.Dead, WeatherDebris = WeatherDebris.Flames });
        Game.Maps.Add(new MapInfo { Index = 5, FileName = "4", Description = "Green Valley", Width = 80, Height = 80, Weather = Weather.Rain, WeatherClimate = WeatherClimate.Lush, WeatherDebris = WeatherDebris.Leaves });
        Game.Maps.Add(new MapInfo { Index = 6, FileName = "5", Description = "Inn", Width = 30, Height = 30, WeatherIndoor = true });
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
