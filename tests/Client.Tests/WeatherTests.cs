/*
 * Drives the weather renderer through real server packets and checks its draw counters, its sound
 * volume and its pure rule helpers. Enter first reaches a game on the default map, then sends a
 * second Database and StartGame to move to the test map, and returns that scene's renderer.
 * Because Deliver only runs the loop for a fixed time, Until keeps calling CEnvir.GameLoop until a
 * condition holds or 10 seconds pass, and Pump runs it for a set time before checking that nothing
 * is drawn. Override creates a forced weather packet lasting the given milliseconds from now. The
 * remaining tests call static helpers directly, with no game running.
 */
using System.Drawing;
using Client.Controls;
using Client.Envir;
using Client.Models;
using Client.Scenes;
using Client.Scenes.Views;
using Library;
using Library.SystemModels;
using Xunit;
using S = Library.Network.ServerPackets;

namespace Client.Tests;

public class WeatherTests
{
    /// <summary>
    /// Unix milliseconds in UTC, the same scale as ServerUtcMilliseconds.
    /// </summary>
    static long Now => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
    static void Pump(int ms) { for (var until = DateTime.Now.AddMilliseconds(ms); DateTime.Now < until; Thread.Sleep(10)) CEnvir.GameLoop(); }
    /// <summary>
    /// Returns done() one last time after the loop, so callers can assert on the result whether or
    /// not time ran out.
    /// </summary>
    static bool Until(Func<bool> done) { for (var until = DateTime.Now.AddSeconds(10); !done() && DateTime.Now < until; Thread.Sleep(10)) CEnvir.GameLoop(); return done(); }
    static S.WorldWeather Override(Weather kind, int ms) => new() { ServerUtcMilliseconds = Now, Override = kind, OverrideUntilUtcMilliseconds = Now + ms };

    /// <summary>
    /// Delivering a second StartGame rebuilds the GameScene on the given map, so the renderer is
    /// read from the new active scene.
    /// </summary>
    static (WorldWeatherRenderer Weather, TestPeer Peer) Enter(MapInfo map)
    {
        var (_, peer) = TestGame.Enter();
        peer.Deliver(new S.Database { MapInfoList = new() { map } });
        var start = TestGame.Start(); start.MapIndex = map.Index;
        peer.Deliver(start);
        return (((GameScene)DXControl.ActiveScene).MapControl.Weather, peer);
    }

    [Fact]
    public void J18_OverrideDrawsTracksAndSkyAmbienceDropsUnderShelterAndEnds()
    {
        // The map has no weather of its own, so anything drawn comes from the override.
        var (weather, peer) = Enter(new MapInfo { Index = 7, Width = 60, Height = 60, Weather = Weather.None });
        // The monster is added straight to the map, two tiles east of the player at (30,30).
        GameScene.Game.MapControl.Objects.Add(new MonsterObject { ObjectID = 9, CurrentLocation = new Point(32, 30) });
        peer.Deliver(Override(Weather.Snow, 60000));
        // Moving the monster one tile during snow should leave exactly one track.
        peer.Deliver(new S.ObjectMove { ObjectID = 9, Location = new Point(33, 30) });
        Assert.True(Until(() => weather.TrackCount == 1 && weather.LastTrackDraws > 0 && weather.LastSkyDraws > 0 && weather.LastTerrainSnowDraws == 1));
        Assert.True(weather.State.Snow > 0 && weather.State.Rain == 0);

        peer.Deliver(Override(Weather.Rain, 2500));
        // A 2500 ms rain override replaces the snow: the rain sound starts, wet terrain draws
        // once, and the snow clears.
        Assert.True(Until(() => DXSoundManager.Playing.ContainsKey(SoundIndex.Rain) && weather.LastTerrainWetDraws == 1 && weather.LastSkyDraws > 0 && weather.State.Snow == 0));
        // Rain volume under open sky, recorded before any shelter exists.
        float open = DXSoundManager.Playing[SoundIndex.Rain];
        // The shelter covers tiles 25..34 on both axes, which includes the player at (30,30), so
        // rain volume must drop below 60% of the open-sky value.
        GameScene.Game.MapControl.MapInfo.WeatherShelterAreas = "25,25,10,10";
        Assert.True(Until(() => DXSoundManager.Playing[SoundIndex.Rain] < open * .6f));
        Assert.True(weather.OverrideActive(WorldWeatherClock.Seconds));
        // The short rain override must expire within Until's 10-second limit.
        Assert.True(Until(() => !weather.OverrideActive(WorldWeatherClock.Seconds)));
        Pump(400);
        // After the override ends and the loop runs 400 ms more, neither sky nor terrain is drawn
        // and the rain sound has stopped.
        Assert.Equal(0, weather.LastSkyDraws + weather.LastTerrainDraws);
        Assert.False(DXSoundManager.Playing.ContainsKey(SoundIndex.Rain));

        (weather, peer) = Enter(new MapInfo { Index = 8, Width = 30, Height = 30, Weather = Weather.Rain, WeatherIndoor = true });
        peer.Deliver(Override(Weather.Storm, 60000));
        Pump(400);
        // Indoors, even a forced storm draws no sky, terrain or ground layers and plays no sound.
        Assert.Equal(0, weather.LastSkyDraws + weather.LastTerrainDraws + weather.LastGroundDraws);
        Assert.Empty(DXSoundManager.Playing);
    }

    [Fact]
    public void J18_PrecipitationNeverMixesAndDebrisFollowsClimateAndConfiguration()
    {
        float[] values = [0, .3f, 1];
        foreach (var rain in values) foreach (var snow in values) foreach (var sand in values)
        {
            // All 27 combinations of rain, snow and sand, with lightning set equal to rain.
            var c = WorldWeatherRenderer.CoherentPrecipitation(new WorldWeatherState { Rain = rain, Snow = snow, Sand = sand, Lightning = rain, Fog = .5f });
            // After CoherentPrecipitation, snow never appears with rain, sand or lightning, and
            // rain never appears with sand.
            Assert.False(c.Snow > 0 && (c.Rain > 0 || c.Sand > 0 || c.Lightning > 0));
            Assert.False(c.Rain > 0 && c.Sand > 0);
        }
        WeatherDebris Debris(WeatherDebris configured, WeatherClimate climate, WorldWeatherState s) => WorldWeatherRenderer.ResolveDebris(configured, climate, s);
        WorldWeatherState calm = new() { Wind = .5f }, rainy = new() { Rain = .5f }, falling = new() { Snow = .5f }, covered = new() { SnowCover = .5f };
        // With Auto, the climate picks the debris: calm Lush gives none, Dead gives flames, and
        // Temperate gives leaves.
        Assert.Equal(WeatherDebris.None, Debris(WeatherDebris.Auto, WeatherClimate.Lush, calm));
        Assert.Equal(WeatherDebris.Flames, Debris(WeatherDebris.Auto, WeatherClimate.Dead, calm));
        Assert.Equal(WeatherDebris.Leaves, Debris(WeatherDebris.Auto, WeatherClimate.Temperate, calm));
        // Rain removes the flames that Auto would pick for Dead, and snow cover gives fissures
        // even on a Lush map.
        Assert.Equal(WeatherDebris.None, Debris(WeatherDebris.Auto, WeatherClimate.Dead, rainy));
        Assert.Equal(WeatherDebris.Fissures, Debris(WeatherDebris.Auto, WeatherClimate.Lush, covered));
        // A configured type is checked against the weather: leaves stay in rain, flames disappear
        // while snow falls, and fissures need snow cover.
        Assert.Equal(WeatherDebris.Leaves, Debris(WeatherDebris.Leaves, WeatherClimate.Lush, rainy));
        Assert.Equal(WeatherDebris.None, Debris(WeatherDebris.Flames, WeatherClimate.Dead, falling));
        Assert.Equal(WeatherDebris.None, Debris(WeatherDebris.Fissures, WeatherClimate.Dead, calm));
        Assert.Equal(WeatherDebris.Fissures, Debris(WeatherDebris.Fissures, WeatherClimate.Dead, covered));
    }

    [Fact]
    public void J20_WorldWeatherRules()
    {
        // A fixed time makes the samples repeatable.
        double t = 1_800_000_000.5;
        var auto = new MapInfo { Index = 3, Weather = Weather.Auto, WeatherClimate = WeatherClimate.Snowy };
        // An indoor map gives the default state even with a snow override, as does a None map with
        // no override or a null map.
        Assert.Equal(default, WorldWeatherRules.Sample(new MapInfo { Index = 3, WeatherIndoor = true }, t, Weather.Snow));
        Assert.Equal(default, WorldWeatherRules.Sample(new MapInfo { Index = 3, Weather = Weather.None }, t, null));
        Assert.Equal(default, WorldWeatherRules.Sample(null, t, Weather.Rain));
        var snow = WorldWeatherRules.Sample(new MapInfo { Index = 3, Weather = Weather.None }, t, Weather.Snow);
        // A snow override on a None map gives full snowfall and full cover (rounded to 3 places)
        // at this time, with no rain.
        Assert.Equal((1f, 1f, 0f), (snow.Snow, (float)Math.Round(snow.SnowCover, 3), snow.Rain));
        // Auto sampling is deterministic for the same map and time.
        Assert.Equal(WorldWeatherRules.Sample(auto, t, null), WorldWeatherRules.Sample(auto, t, null));
        // Pins the exact Hash result so any change to the hashing is caught.
        Assert.Equal(2845626729u, WorldWeatherRules.Hash(1, 2, 3));
        Assert.Empty(WorldWeatherRules.ParseShelters(null));
        // Entries are split on ";", "|" and newlines, with spaces trimmed; "x", the zero-width
        // "5,6,0,1" and the two-number "1,2" are all dropped.
        Assert.Equal([new Rectangle(1, 2, 3, 4), new Rectangle(7, 8, 9, 10)], WorldWeatherRules.ParseShelters("1,2,3,4; x ;5,6,0,1|7, 8, 9, 10\n1,2"));
        Rectangle[] roof = [new Rectangle(1, 2, 3, 4)];
        // With no shelters and only the second flag set, the cover is allowed.
        Assert.True(WorldWeatherRules.CanCover(false, true, false, new Point(0, 0), null));
        // Each case is false: the first flag set, the second flag cleared, the third flag set, or
        // a point inside the shelter, which covers x 1..3 and y 2..5.
        Assert.False(WorldWeatherRules.CanCover(true, true, false, new Point(0, 0), roof) || WorldWeatherRules.CanCover(false, false, false, new Point(0, 0), roof)
            || WorldWeatherRules.CanCover(false, true, true, new Point(0, 0), roof) || WorldWeatherRules.CanCover(false, true, false, new Point(2, 3), roof));
    }
}
