/*
 * Renders map weather on the client and plays its sounds. The data comes from a per-map weather
 * state sampled through WorldWeatherRules, and that state is cached in `state` by SampleAt and
 * read by every drawing and audio path. Reset or Prepare binds the renderer to a map and parses
 * its shelter rectangles, which suppress or dim effects. Prepare also builds the sprite atlas
 * lazily, and the sky, ground and track layers draw only when it succeeds. DrawTerrainFloor should
 * run before DrawGround in a frame, because the ground budget starts from the terrain draw count.
 * SetOverride can force a weather type until a UTC deadline.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using Client.Envir;
using Client.Models;
using Library;
using Library.SystemModels;
using Shared.Rendering;

namespace Client.Scenes.Views;

/// <summary>
/// Deterministic local weather. Restores only server state; each player's visual and audio
/// choices remain local and cannot desynchronize the authoritative world simulation.
/// </summary>
public sealed class WorldWeatherRenderer : IDisposable, ITextureCacheItem
{
    /// <summary>
    /// Ring buffer of recent snow footprints; trackCursor is the next slot to write and trackCount
    /// is how many slots hold data, capped at the array length.
    /// </summary>
    private readonly Track[] tracks = new Track[96];
    private int trackCursor;
    private int trackCount;
    /// <summary>
    /// Weather forced by SetOverride, or null when no override applies; it is used only while
    /// OverrideActive reports true.
    /// </summary>
    private Weather? forcedWeather;
    /// <summary>
    /// Override deadline in seconds, from UTC milliseconds divided by 1000, so every `seconds`
    /// argument must count on the same clock.
    /// </summary>
    private double overrideUntil;
    /// <summary>
    /// Audio is refreshed at most every quarter second; lastAudioUpdate of 0 marks that no update
    /// has run since the last reset.
    /// </summary>
    private double nextAudioUpdate;
    private double lastAudioUpdate;
    /// <summary>
    /// Sprite atlas texture built by CreateTexture; default or invalid until Prepare first
    /// succeeds.
    /// </summary>
    private RenderTexture atlas;
    private MapInfo map;
    /// <summary>
    /// Raw shelter text kept so Prepare can re-parse `shelters` only when the map's text changes.
    /// </summary>
    private string shelterText;
    private Rectangle[] shelters = [];
    /// <summary>
    /// After an atlas creation failure, Prepare refuses to draw until this time, 30 seconds later.
    /// </summary>
    private double failedUntil;
    /// <summary>
    /// Time of the last thunder clap; MinValue lets the first qualifying cadence window play at
    /// once.
    /// </summary>
    private double lastThunder = double.MinValue;
    private WorldWeatherState state;
    /// <summary>
    /// Time of the cached `state` sample; MinValue forces the next SampleAt to resample.
    /// </summary>
    private double sampled = double.MinValue;
    /// <summary>
    /// Earliest time ShouldRefresh reports an active refresh again, giving about 30 refreshes per
    /// second.
    /// </summary>
    private double nextFrame;
    /// <summary>
    /// Audio volume factor that eases toward 0.15 under shelter and toward 1 outside.
    /// </summary>
    private float shelterGain = 1;
    /// <summary>
    /// Option bitmask seen by the last ShouldRefresh call; -1 never matches a real mask, so the
    /// next call reports a change.
    /// </summary>
    private int previousOptions = -1;
    private bool previousOverrideActive;

    public int LastTrackDraws { get; private set; }
    public int TrackCount => trackCount;
    public float ShelterGain => shelterGain;

    /// <summary>
    /// An override counts only when a weather value is stored and the deadline has not passed; for
    /// example a deadline of 1000.0 is active at 999.9 but not at 1000.0.
    /// </summary>
    public bool OverrideActive(double seconds) => forcedWeather.HasValue && seconds < overrideUntil;
    public void SetOverride(Weather weather, long untilUtcMilliseconds)
    {
        // Auto or a non-positive deadline clears the override instead of storing it.
        forcedWeather = weather != Weather.Auto && untilUtcMilliseconds > 0 ? weather : null;
        overrideUntil = untilUtcMilliseconds / 1000.0;
        // Clearing the sample time and the option mask makes the next SampleAt resample and the
        // next ShouldRefresh report a change, so the override shows at once.
        sampled = double.MinValue;
        previousOptions = -1;
    }

    private WorldWeatherState SampleAt(double seconds)
    {
        // Reuses the cached state while the requested time is within 0.1 s of the last sample, in
        // either direction; jumping back in time by more than that also resamples.
        if (Math.Abs(seconds - sampled) >= .1)
        {
            // The forced weather is passed only while the override is active; otherwise null lets
            // WorldWeatherRules use the map's own weather.
            state = CoherentPrecipitation(WorldWeatherRules.Sample(map, seconds, OverrideActive(seconds) ? forcedWeather : null));
            sampled = seconds;
        }
        return state;
    }

    private bool TileSheltered(Point tile)
    {
        foreach (Rectangle area in shelters) if (area.Contains(tile)) return true;
        return false;
    }

    public Color FloorTint(MapControl control, double seconds)
    {
        // No tint when weather or ground effects are off, the map is indoors or missing, there is
        // no user, or the user stands in a shelter.
        if (!Config.DrawWeather || !Config.DrawWeatherGround || map is null || map.WeatherIndoor
            || MapControl.User is null || TileSheltered(MapControl.User.CurrentLocation)) return Color.White;

        WorldWeatherState sample = SampleAt(seconds);
        // Snow cover hides wetness; for example wetness 1 with no snow cover gives ARGB (255, 219,
        // 227, 237), and full snow cover gives white.
        float wet = sample.Wetness * (1 - sample.SnowCover);
        return Color.FromArgb(255, 255 - (int)(wet * 36), 255 - (int)(wet * 28), 255 - (int)(wet * 18));
    }

    public int LastTerrainDraws { get; private set; }
    public int LastTerrainSnowDraws { get; private set; }
    public int LastTerrainWetDraws { get; private set; }
    public int LastTerrainSandDraws { get; private set; }
    public int LastTerrainFogDraws { get; private set; }

    /// <summary>
    /// Draws the normal terrain texture and the client's local weather surface in the same call.
    /// This avoids an opaque full-screen overlay and lets weather choose between preserving and
    /// replacing individual pixels in native texture coordinates.
    /// </summary>
    public void DrawTerrainFloor(MapControl control, RenderTexture texture, Rectangle source, RectangleF destination, double seconds)
    {
        // Counters are cleared on every call so they describe only the latest terrain draw.
        LastTerrainDraws = LastTerrainSnowDraws = LastTerrainWetDraws = LastTerrainSandDraws = LastTerrainFogDraws = 0;
        WorldWeatherState sample = Config.DrawWeather && Config.DrawWeatherGround && map is not null && !map.WeatherIndoor
            && MapControl.User is not null ? SampleAt(seconds) : default;
        PointF cameraOrigin = MapControl.User is null ? PointF.Empty : CameraWorldOrigin();
        // If a shelter's pixel bounds contain the whole viewport, weather is dropped for the
        // entire terrain draw.
        foreach (Rectangle area in shelters)
            if (area.Left * Globals.CellWidth <= cameraOrigin.X
                && area.Top * Globals.CellHeight <= cameraOrigin.Y
                && area.Right * Globals.CellWidth >= cameraOrigin.X + destination.Width
                && area.Bottom * Globals.CellHeight >= cameraOrigin.Y + destination.Height) { sample = default; break; }

        // With almost no surface weather the terrain is drawn unchanged and the weather shader is
        // skipped.
        if (sample.SnowCover + sample.Wetness + sample.SandCover + sample.Fog < .005f)
        {
            RenderingPipelineManager.DrawTexture(texture, source, destination, Color.White);
            return;
        }

        var weather = new System.Numerics.Vector4(sample.SnowCover, sample.Wetness, sample.SandCover, sample.Fog);
        // Packs the camera's world origin, a time phase and the wind into one vector; the phase is
        // an angle that completes one turn every 600 s, so at 900 s it is π.
        var field = new System.Numerics.Vector4(cameraOrigin.X, cameraOrigin.Y, (float)(seconds % 600 / 600 * Math.PI * 2), sample.Wind);
        RenderingPipelineManager.DrawWeatherTerrain(texture, source, destination, Color.White, weather, field, sample.Sand);

        LastTerrainDraws = 1;
        if (sample.SnowCover >= .005f) LastTerrainSnowDraws = 1;
        if (sample.Wetness >= .005f) LastTerrainWetDraws = 1;
        if (sample.SandCover >= .005f) LastTerrainSandDraws = 1;
        if (sample.Fog >= .005f) LastTerrainFogDraws = 1;

        // After the weather pass, each shelter's on-screen rectangle, clipped to the source, is
        // drawn again with the plain texture so sheltered ground shows no weather.
        foreach (Rectangle area in shelters)
        {
            PointF p = ProjectWorldPoint(new(area.X * Globals.CellWidth, area.Y * Globals.CellHeight));
            Rectangle clip = Rectangle.Intersect(source, Rectangle.Ceiling(new RectangleF(p.X, p.Y, area.Width * Globals.CellWidth, area.Height * Globals.CellHeight)));
            if (!clip.IsEmpty)
                RenderingPipelineManager.DrawTexture(texture, clip, clip, Color.White);
        }
    }

    public void TrackMove(MapObject obj, Point from, Point to, double seconds)
    {
        // A non-finite time would produce a track that never ages correctly, so it is ignored.
        if (!double.IsFinite(seconds)) return;
        if (!Config.DrawWeather || !Config.DrawWeatherGround || !Config.DrawWeatherTracks
            || map is null || map.WeatherIndoor || obj is null || obj.Dead || !obj.Visible
            || (obj.Race != ObjectType.Player && obj.Race != ObjectType.Monster)) return;
        // An object with a positive MovementSpeed stat leaves no track, nor does one showing any
        // of the four buffs below.
        if (obj.Stats?[Stat.MovementSpeed] > 0) return;
        if (obj.VisibleBuffs.ContainsKey(BuffType.SoulShield) || obj.VisibleBuffs.ContainsKey(BuffType.BattleCry)
            || obj.VisibleBuffs.ContainsKey(BuffType.MoonLight) || obj.VisibleBuffs.ContainsKey(BuffType.CounterAttack)) return;
        // Chebyshev step length; only moves of 1 to 3 tiles from an unsheltered tile on snow cover
        // of at least 0.15 leave a track.
        int distance = Math.Max(Math.Abs(from.X - to.X), Math.Abs(from.Y - to.Y));
        if (distance < 1 || distance > 3 || TileSheltered(from) || SampleAt(seconds).SnowCover < .15f) return;
        // Freshly fallen snow shows movement immediately; settled snow lets only the seed's
        // clearly hardest patches revert back to natural ground over time.
        float settlement = (WorldWeatherRules.Hash(map.Index, from.X, from.Y) % 1000) / 1000f;
        // The hash gives each tile a fixed settlement value from 0 to 0.999. For example, with
        // snow cover 0.5 and settlement 0.6, 0.5 - 0.48 = 0.02 is at most 0.05, so no track is
        // left there.
        if (state.SnowCover - settlement * .8f <= .05f) return;
        Cell[,] cells = GameScene.Game?.MapControl?.Cells;
        if (cells is null || from.X < 0 || from.Y < 0 || from.X >= cells.GetLength(0) || from.Y >= cells.GetLength(1)) return;
        // Masking with ~1 rounds to the even cell of a 2x2 block, so (5, 7) reads its back image
        // from (4, 6).
        Cell current = cells[from.X, from.Y], roofCell = cells[from.X & ~1, from.Y & ~1];
        // A track is kept only on a non-null, unflagged cell counted as outdoor by back or middle
        // image and having no front image in range.
        if (current is null || current.Flag || !(roofCell?.BackImage is > 0 and < 65535
            || current.MiddleImage is > 0 and < 65536)
            || current.FrontImage is > 0 and < 65536) return;

        // Writes at the cursor and wraps it; once 96 tracks exist the oldest is overwritten, for
        // example cursor 95 moves to 0.
        tracks[trackCursor] = new Track(from, Functions.DirectionFromPoint(from, to), obj.Race == ObjectType.Monster, seconds);
        trackCursor = (trackCursor + 1) % tracks.Length;
        trackCount = Math.Min(tracks.Length, trackCount + 1);
    }

    private int ActiveTracks(double seconds)
    {
        // Counts tracks still within their lifetime, but only when tracks are enabled and snow
        // cover is at least 0.1.
        if (!Config.DrawWeatherTracks || state.SnowCover < .1f) return 0;
        int count = 0;
        // Heavier snowfall fills tracks in faster; lifetime is 35 s with no snow and about 19.4 s
        // at snow 1.
        double lifetime = 35 / (1 + state.Snow * .8);
        for (int i = 0; i < trackCount; i++)
        {
            double age = seconds - tracks[i].Time;
            if (age >= 0 && age <= lifetime) count++;
        }
        // The count is capped at 48 with reduced density, otherwise at the buffer size.
        return Math.Min(count, Config.WeatherReducedDensity ? 48 : tracks.Length);
    }

    private void DrawTracks(MapControl control, double seconds)
    {
        LastTrackDraws = 0;
        // Prepare runs first so the atlas exists and the sampled `state` is current.
        if (!Config.DrawWeatherTracks || !Config.DrawWeatherGround || !Prepare(control, seconds) || state.SnowCover < .1f) return;
        int ground = Config.WeatherReducedDensity ? 260 : 650, tracksBudget = Config.WeatherReducedDensity ? 48 : tracks.Length;
        var user = MapControl.User;
        // Tracks share the ground budget with LastGroundDraws, which DrawGroundLayer seeds earlier
        // in the same DrawGround call.
        for (int i = 0; i < trackCount && LastGroundDraws < ground && LastTrackDraws < tracksBudget; i++)
        {
            // Walks from the newest track backwards, so a tight budget keeps the most recent
            // footprints.
            Track track = tracks[(trackCursor - 1 - i + tracks.Length) % tracks.Length];
            double age = seconds - track.Time, lifetime = 35 / (1 + state.Snow * .8);
            if (age < 0 || age > lifetime || TileSheltered(track.Tile)) continue;
            // Converts the track tile to screen pixels relative to the user, removing the user's
            // walking and screen-shake offsets.
            float x = (track.Tile.X - user.CurrentLocation.X + MapControl.OffSetX) * Globals.CellWidth + MapControl.PixelOffsetX - user.MovingOffSet.X - user.ShakeScreenOffset.X,
                  y = (track.Tile.Y - user.CurrentLocation.Y + MapControl.OffSetY) * Globals.CellHeight + MapControl.PixelOffsetY - user.MovingOffSet.Y - user.ShakeScreenOffset.Y;
            if (x < -40 || x > control.Size.Width + 40 || y < -40 || y > control.Size.Height + 40) continue;
            // The sprite index is a base of 24 for players or 28 for monsters, plus the direction
            // mod 4. Alpha fades linearly with age and is scaled by snow cover times 1.7, capped
            // at 1.
            Sprite((track.Monster ? 28 : 24) + (int)track.Direction % 4, x + 7, y - 1,
                track.Monster ? 36 : 30, 27, (float)(1 - age / lifetime) * Math.Min(1, state.SnowCover * 1.7f));
            LastGroundDraws++;
            LastTrackDraws++;
        }
    }

    /// <summary>
    /// Never allow mist, rain and snow to stack into an impossible mixed state. Priority and fog
    /// reduction here are the same for the live renderer and paintable previews.
    /// </summary>
    public static WorldWeatherState CoherentPrecipitation(WorldWeatherState sample)
    {
        // Falling rain or snow thins fog by up to 80%; for example rain 0.5 leaves 60% of the fog.
        sample.Fog *= 1 - Math.Min(1, Math.Max(sample.Rain, sample.Snow)) * .8f;
        // Snow wins ties against rain and sand, and clears lightning along with them.
        if (sample.Snow > 0 && sample.Snow >= sample.Rain && sample.Snow >= sample.Sand)
            return sample with { Rain = 0, Sand = 0, Lightning = 0 };
        // Rain wins ties against sand and keeps its lightning.
        if (sample.Rain > 0 && sample.Rain >= sample.Sand) return sample with { Snow = 0, Sand = 0 };
        // Sand is kept only when it is strictly strongest; it clears lightning too.
        if (sample.Sand > 0) return sample with { Rain = 0, Snow = 0, Lightning = 0 };
        return sample;
    }

    public static WeatherDebris ResolveDebris(WeatherDebris configured, WeatherClimate climate, WorldWeatherState sample)
    {
        // Falling snow always suppresses debris, even when debris is explicitly configured.
        if (sample.Snow > .01f) return WeatherDebris.None;
        if (configured == WeatherDebris.Auto && sample.Rain > .01f) return WeatherDebris.None;
        if (configured != WeatherDebris.Auto)
        {
            // An explicit choice is honored as-is, except that Fissures also needs snow cover of
            // at least 0.03.
            if (configured != WeatherDebris.Fissures || sample.SnowCover >= .03f) return configured;
            return WeatherDebris.None;
        }
        // In Auto mode, settled snow with no rain yields fissures; otherwise the map's climate
        // decides.
        if (sample.SnowCover >= .03f && sample.Rain < .01f) return WeatherDebris.Fissures;
        return climate switch
        {
            WeatherClimate.Lush => WeatherDebris.None,
            WeatherClimate.Dead => WeatherDebris.Flames,
            _ => WeatherDebris.Leaves,
        };
    }

    private WeatherDebris DebrisMode => ResolveDebris(map.WeatherDebris, map.WeatherClimate, state);
    private int DebrisCount
    {
        get
        {
            // No debris without the option, a debris mode, or wind strength of at least 0.1.
            if (!Config.DrawWeatherDebris || DebrisMode == WeatherDebris.None || Math.Abs(state.Wind) < .1f) return 0;
            // Count grows with wind; wind 0.5 gives 0.5 × 26 + 3 = 16 pieces, capped at 24, or at
            // 8 with reduced density.
            return Math.Min(Config.WeatherReducedDensity ? 8 : 24, (int)(Math.Abs(state.Wind) * 26) + 3);
        }
    }

    /// <summary>
    /// Forwards to DrawWorldDebris with the given count.
    /// </summary>
    private void DrawDebris(MapControl control, double seconds, int count) => DrawWorldDebris(control, seconds, count);

    public void Update(MapControl control, double seconds)
    {
        if (!double.IsFinite(seconds)) return;
        // Audio work runs at most every 0.25 s. Elapsed time is clamped to 0–1 s, and the first
        // run after a reset uses 0.25 s.
        if (seconds < nextAudioUpdate) return;
        double elapsed = lastAudioUpdate == 0 ? .25 : Math.Clamp(seconds - lastAudioUpdate, 0, 1);
        lastAudioUpdate = seconds;
        nextAudioUpdate = seconds + .25;
        // Any condition that silences weather audio stops all four weather sounds rather than
        // leaving them at their last gain.
        if (map is null || map.WeatherIndoor || !Config.DrawWeather || Config.WeatherVolumeMuted || Config.WeatherVolume <= 0 || MapControl.User is null)
        {
            StopAudio();
            return;
        }

        state = SampleAt(seconds);
        float nextShelter = TileSheltered(MapControl.User.CurrentLocation) ? .15f : 1;
        // Exponential easing at rate elapsed × 2; at the usual 0.25 s step the gain covers half
        // the gap, so stepping into a shelter moves it from 1 to 0.575 and then 0.3625.
        shelterGain += (nextShelter - shelterGain) * (float)Math.Min(1, elapsed * 2);
        Ambient(SoundIndex.Rain, Math.Min(1, state.Rain) * shelterGain * .7f);
        Weather? activeWeather = OverrideActive(seconds) ? forcedWeather : map.Weather;
        // Wind sound is muted while snow falls or when the effective weather is None.
        int windAudible = state.Snow > 0 || activeWeather == Weather.None ? 0 : 1;
        // Wind and sand feed the wind loop, which heavy rain damps by up to 80% and fog by up to
        // 65%.
        Ambient(SoundIndex.Wind, Math.Clamp(Math.Abs(state.Wind) * .65f + state.Sand * .5f, 0f, 1f)
            * shelterGain * (1 - Math.Min(1, state.Rain) * .8f) * (1 - state.Fog * .65f) * windAudible);
        // This sound follows snowfall, louder with stronger wind.
        Ambient(SoundIndex.WetWeather, Math.Min(1, state.Snow) * (.35f + Math.Abs(state.Wind) * .6f) * shelterGain);
        // Each map repeats a 19 s cycle shifted by 0 to 16 s from its hash; DrawSkyLayer uses the
        // same cycle, so its flash at the cycle start comes before this thunder at 1.5–2.2 s.
        double cadence = (seconds + (WorldWeatherRules.Hash(map.Index, 1, 2) % 17)) % 19;
        if (state.Lightning <= .01f) DXSoundManager.Stop(SoundIndex.Thunder);
        // The 0.7 s window can match on more than one quarter-second tick, and the 17 s gap keeps
        // it to one clap per cycle.
        if (state.Lightning > .1f && cadence is >= 1.5 and < 2.2 && seconds - lastThunder > 17)
        {
            lastThunder = seconds;
            DXSoundManager.SetGain(SoundIndex.Thunder, shelterGain * .65f);
            DXSoundManager.Play(SoundIndex.Thunder);
        }
    }

    /// <summary>
    /// Sets the gain every time; gains above 0.01 keep the loop playing, and lower gains stop it.
    /// </summary>
    private static void Ambient(SoundIndex sound, float gain)
    {
        DXSoundManager.SetGain(sound, gain);
        if (gain > .01f) DXSoundManager.Play(sound);
        else DXSoundManager.Stop(sound);
    }

    private static void StopAudio()
    {
        DXSoundManager.Stop(SoundIndex.Rain);
        DXSoundManager.Stop(SoundIndex.Wind);
        DXSoundManager.Stop(SoundIndex.WetWeather);
        DXSoundManager.Stop(SoundIndex.Thunder);
    }

    /// <summary>
    /// Prepare sets this to two minutes ahead each time it reaches the atlas check.
    /// </summary>
    public DateTime ExpireTime { get; set; }
    /// <summary>
    /// Clears footprints, counters, the override, audio timing and the shelter gain, and stops
    /// sounds. The map, shelters and sampled state are left to Reset or Dispose.
    /// </summary>
    private void ResetImmersion()
    {
        Array.Clear(tracks);
        trackCursor = trackCount = LastTrackDraws = LastTerrainDraws = LastTerrainSnowDraws
            = LastTerrainWetDraws = LastTerrainSandDraws = LastTerrainFogDraws = 0;
        forcedWeather = null;
        overrideUntil = nextAudioUpdate = lastAudioUpdate = 0;
        shelterGain = 1;
        lastThunder = double.MinValue;
        StopAudio();
    }

    public WorldWeatherState State => state;

    public bool ShouldRefresh(double seconds)
    {
        // Packs the seven weather options into one bitmask, so any toggle shows up as a changed
        // mask.
        int options = (Config.DrawWeather ? 1 : 0) | (Config.DrawWeatherGround ? 2 : 0) | (Config.DrawWeatherPrecipitation ? 4 : 0)
            | (Config.WeatherReducedDensity ? 8 : 0) | (Config.WeatherLightningFlashes ? 16 : 0)
            | (Config.DrawWeatherTracks ? 32 : 0) | (Config.DrawWeatherDebris ? 64 : 0);
        bool overrideActive = OverrideActive(seconds);
        // This call records the new mask and override flag, so a change is reported only once;
        // call it once per frame.
        bool changed = options != previousOptions || overrideActive != previousOverrideActive;
        previousOptions = options;
        previousOverrideActive = overrideActive;
        bool active = Config.DrawWeather && map is not null && !map.WeatherIndoor
            && (map.Weather != Weather.None || OverrideActive(seconds));
        // Changes force a refresh at once. Otherwise active weather refreshes at most every 1/30
        // s, and inactive weather never.
        if (!changed && (!active || seconds < nextFrame)) return false;
        nextFrame = seconds + 1 / 30.0;
        return true;
    }

    /// <summary>
    /// Binding a map resets the sample and parses its shelters. ResetImmersion also drops any
    /// override, so an override must be set after the map is bound.
    /// </summary>
    public void Reset(MapInfo info)
    {
        map = info;
        sampled = double.MinValue;
        state = default;
        shelterText = info?.WeatherShelterAreas;
        shelters = WorldWeatherRules.ParseShelters(shelterText);
        ResetImmersion();
    }

    private bool Prepare(MapControl control, double seconds)
    {
        // Returns false, and the layers draw nothing, without cells, a user, map info, the weather
        // option, or an outdoor map.
        if (control?.Cells is null || MapControl.User is null || control.MapInfo is null
            || !Config.DrawWeather || control.MapInfo.WeatherIndoor) return false;
        // A different map object triggers a full Reset; the same map only re-parses shelters when
        // its shelter text changed.
        if (!ReferenceEquals(map, control.MapInfo)) Reset(control.MapInfo);
        else if (shelterText != map.WeatherShelterAreas)
        {
            shelterText = map.WeatherShelterAreas;
            shelters = WorldWeatherRules.ParseShelters(shelterText);
        }
        SampleAt(seconds);
        // Skips drawing when every weather value is almost zero, unless windy debris could still
        // appear, which needs map weather other than None, no None override, and debris enabled.
        if (!(map.Weather != Weather.None && !(OverrideActive(seconds) && forcedWeather == Weather.None)
                && Config.DrawWeatherDebris && Math.Abs(state.Wind) > .1f)
            && state.Rain + state.Snow + state.Fog + state.Lightning + state.Wetness + state.SnowCover + state.Sand + state.SandCover < .001)
            return false;
        if (seconds < failedUntil) return false;
        if (!atlas.IsValid)
        {
            // A failed atlas build is logged and blocks further tries for 30 s instead of retrying
            // every frame.
            try { CreateTexture(); }
            catch (Exception ex) { DisposeTexture(); failedUntil = seconds + 30; CEnvir.SaveException(ex); return false; }
        }
        ExpireTime = CEnvir.Now.AddMinutes(2);
        return atlas.IsValid;
    }

    private void CreateTexture()
    {
        using Bitmap source = WorldWeatherArt.CreateAtlas();
        // Locks the atlas bitmap as 32-bit ARGB so each row is width × 4 bytes.
        BitmapData bits = source.LockBits(new Rectangle(0, 0, source.Width, source.Height), ImageLockMode.ReadOnly, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
        try
        {
            atlas = RenderingPipelineManager.CreateTexture(source.Size);
            using TextureLock tl = RenderingPipelineManager.LockTexture(atlas, TextureLockMode.WriteOnly);
            byte[] row = new byte[source.Width * 4];
            // Copies row by row because the bitmap's stride and the texture's pitch may differ.
            for (int y = 0; y < source.Height; y++)
            {
                Marshal.Copy(bits.Scan0 + y * bits.Stride, row, 0, row.Length);
                Marshal.Copy(row, 0, tl.DataPointer + y * tl.Pitch, row.Length);
            }
            // Registers with the texture cache only after the upload succeeds; on failure the
            // texture is released and the exception rethrown, and the bitmap is unlocked in every
            // case.
            RenderingPipelineManager.RegisterTextureCache(this);
        }
        catch { DisposeTexture(); throw; }
        finally { source.UnlockBits(bits); }
    }

    private void Sprite(int index, float x, float y, float w, float h, float alpha)
    {
        // Zero or negative alpha or size draws nothing.
        if (alpha <= 0 || w <= 0 || h <= 0) return;
        bool blending = RenderingPipelineManager.IsBlending();
        float blendRate = RenderingPipelineManager.GetBlendRate();
        BlendMode blendMode = RenderingPipelineManager.GetBlendMode();
        TextureFilterMode filter = RenderingPipelineManager.GetTextureFilter();
        // These atlas indices get linear filtering when the current filter is different. Flushing
        // before and after keeps the filter change from reaching other batched sprites.
        bool hardAtlasSprite = (index < 8 || index is >= 12 and <= 14 or >= 21 and <= 22) && filter != TextureFilterMode.Linear;
        if (hardAtlasSprite) RenderingPipelineManager.FlushSprite();
        try
        {
            // Blending is turned off for the draw, and the saved filter and blend settings are
            // restored in finally even if drawing throws.
            RenderingPipelineManager.SetBlend(false);
            if (hardAtlasSprite) RenderingPipelineManager.SetTextureFilter(TextureFilterMode.Linear);
            // Alpha 0–1 becomes the colour's alpha byte; for example 0.65 gives 165.
            RenderingPipelineManager.DrawTexture(atlas, WorldWeatherArt.Source(index), new RectangleF(x, y, w, h),
                Color.FromArgb((int)(255 * Math.Clamp(alpha, 0, 1)), 255, 255, 255));
            if (hardAtlasSprite) RenderingPipelineManager.FlushSprite();
        }
        finally
        {
            RenderingPipelineManager.SetTextureFilter(filter);
            RenderingPipelineManager.SetBlend(blending, blendRate, blendMode);
        }
    }

    public void DrawGround(MapControl control, double seconds)
    {
        TextureFilterMode filter = BeginSoftLayer();
        try
        {
            // The ground layer runs before tracks because it seeds LastGroundDraws, which caps how
            // many tracks can draw.
            DrawGroundLayer(control, seconds);
            DrawTracks(control, seconds);
        }
        finally
        {
            EndSoftLayer(filter);
        }
    }

    private void DrawGroundLayer(MapControl control, double seconds)
    {
        LastGroundDraws = 0;
        if (!Config.DrawWeatherGround || !Prepare(control, seconds) || state.Wetness + state.SnowCover + state.SandCover < .005) return;
        // Counts the terrain weather pass from DrawTerrainFloor, 0 or 1, toward the ground budget.
        LastGroundDraws = LastTerrainDraws;
    }

    public void DrawSky(MapControl control, double seconds)
    {
        TextureFilterMode filter = BeginSoftLayer();
        try { DrawSkyLayer(control, seconds); }
        finally { EndSoftLayer(filter); }
    }

    private static TextureFilterMode BeginSoftLayer()
    {
        // Flushes batched sprites before switching to linear filtering so earlier sprites keep the
        // old filter; the old filter is returned for EndSoftLayer.
        TextureFilterMode filter = RenderingPipelineManager.GetTextureFilter();
        if (filter != TextureFilterMode.Linear)
        {
            RenderingPipelineManager.FlushSprite();
            RenderingPipelineManager.SetTextureFilter(TextureFilterMode.Linear);
        }
        return filter;
    }

    private static void EndSoftLayer(TextureFilterMode filter)
    {
        // Flushes the linear-filtered sprites and restores the saved filter, only when
        // BeginSoftLayer changed it.
        if (filter != TextureFilterMode.Linear)
        {
            RenderingPipelineManager.FlushSprite();
            RenderingPipelineManager.SetTextureFilter(filter);
        }
    }

    private void DrawSkyLayer(MapControl control, double seconds)
    {
        LastSkyDraws = LastLandingDraws = 0;
        if (!Prepare(control, seconds) || control.Size.Width <= 0 || control.Size.Height <= 0) return;

        // Debris takes its share of the density budget first; precipitation gets the rest.
        int debris = DebrisCount;
        // With reduced density the total is 100, otherwise 240; for example 16 debris pieces leave
        // 224 for precipitation.
        DrawWorldPrecipitation(control, seconds, (Config.WeatherReducedDensity ? 100 : 240) - debris);
        // Sand haze draws only with precipitation enabled, while fog draws after debris
        // regardless.
        if (Config.DrawWeatherPrecipitation) DrawWorldMist(control, seconds, true);
        DrawWorldDebris(control, seconds, debris);
        DrawWorldMist(control, seconds, false);
        if (Config.WeatherLightningFlashes && state.Lightning > 0)
        {
            // Same per-map 19 s cycle as the thunder in Update, so the flash comes at the cycle
            // start.
            double stroke = (seconds + (WorldWeatherRules.Hash(map.Index, 1, 2) % 17)) % 19;
            // The flash fades over 0.18 s; at stroke 0 with lightning 1 its alpha is 24.
            if (stroke < .18) { RenderingPipelineManager.FillRectangle(new Rectangle(Point.Empty, control.Size), Color.FromArgb((int)(24 * (1 - stroke / .18) * state.Lightning), 207, 226, 242)); LastSkyDraws++; }
        }
    }

    private bool Sheltered(MapControl control, float x, float y)
    {
        var user = MapControl.User;
        // Inverse of the screen projection in DrawTracks, turning a screen pixel back into a map
        // cell before testing the shelters.
        int cellX = (int)Math.Floor((x - MapControl.PixelOffsetX + user.MovingOffSet.X + user.ShakeScreenOffset.X) / Globals.CellWidth) + user.CurrentLocation.X - MapControl.OffSetX,
            cellY = (int)Math.Floor((y - MapControl.PixelOffsetY + user.MovingOffSet.Y + user.ShakeScreenOffset.Y) / Globals.CellHeight) + user.CurrentLocation.Y - MapControl.OffSetY;
        foreach (Rectangle area in shelters)
            if (area.Contains(cellX, cellY)) return true;
        return false;
    }

    /// <summary>
    /// Modulo that stays non-negative for negative input; Mod(-10, 768) returns 758.
    /// </summary>
    private static float Mod(double value, float modulus) => (float)((value % modulus + modulus) % modulus);

    public void DisposeTexture()
    {
        // Always unregisters; the texture is released only when valid, then reset to default so
        // Prepare rebuilds it.
        RenderingPipelineManager.UnregisterTextureCache(this);
        if (atlas.IsValid) { RenderingPipelineManager.ReleaseTexture(atlas); atlas = default; }
    }

    public void Dispose()
    {
        ResetImmersion();
        DisposeTexture();
        map = null;
        shelters = [];
        state = default;
    }

    public int LastGroundDraws { get; private set; }
    public int LastSkyDraws { get; private set; }
    public int LastLandingDraws { get; private set; }

    public static PointF CameraWorldOrigin()
    {
        var user = MapControl.User;
        // World pixel shown at the control's top-left corner. It dereferences MapControl.User, so
        // callers must check that User is not null first.
        return new(user.CurrentLocation.X * Globals.CellWidth + user.MovingOffSet.X + user.ShakeScreenOffset.X
                - MapControl.OffSetX * Globals.CellWidth - MapControl.PixelOffsetX,
            user.CurrentLocation.Y * Globals.CellHeight + user.MovingOffSet.Y + user.ShakeScreenOffset.Y
                - MapControl.OffSetY * Globals.CellHeight - MapControl.PixelOffsetY);
    }

    /// <summary>
    /// Converts a position fixed in map space into the current camera space. Precipitation,
    /// debris and landing footprints are authored in this coordinate system, so discrete camera
    /// steps do not drag whole grids of particles with the world.
    /// </summary>
    public static PointF ProjectWorldPoint(PointF world)
    {
        PointF origin = CameraWorldOrigin();
        return new(world.X - origin.X, world.Y - origin.Y);
    }

    private bool LandingAllowed(MapControl control, PointF world)
    {
        // Converts a world pixel to a map cell, rejecting cells outside control.Width and
        // control.Height.
        int tx = (int)Math.Floor(world.X / Globals.CellWidth), ty = (int)Math.Floor(world.Y / Globals.CellHeight);
        if (tx < 0 || ty < 0 || tx >= control.Width || ty >= control.Height) return false;
        Cell cell = control.Cells[tx, ty];
        // Same outdoor test as TrackMove: the back image of the even-aligned 2x2 cell or the
        // cell's own middle image.
        bool outdoor = control.Cells[tx & ~1, ty & ~1]?.BackImage is > 0 and < 65535 || cell?.MiddleImage is > 0 and < 65536;
        return cell is not null && WorldWeatherRules.CanCover(cell.Flag, outdoor, cell.FrontImage is > 0 and < 65536,
            new(tx, ty), shelters);
    }

    private void DrawWorldPrecipitation(MapControl control, double seconds, int budget)
    {
        LastLandingDraws = 0;
        // Budget must be positive and the option on; intensity is the strongest of rain, snow and
        // sand.
        if (!Config.DrawWeatherPrecipitation || budget <= 0) return;
        float intensity = Math.Max(state.Rain, Math.Max(state.Snow, state.Sand));
        if (intensity < .01f) return;
        PointF origin = CameraWorldOrigin();
        int used = 0;
        // A world grid of 256 × 192 px cells with 18 candidate particles each, or 8 with reduced
        // density.
        int cell = Config.WeatherReducedDensity ? 8 : 18;
        // Share of candidates kept to fit 80% of the budget; 49152 is one grid cell's area. For
        // example, 1024 × 768 spans 16 cells × 18 = 288 candidates, so a budget of 240 keeps 192 /
        // 288 ≈ 0.67.
        float keep = Math.Min(1, budget * .8f / Math.Max(1, (float)control.Size.Width * control.Size.Height / 49152 * cell));
        // The range extends 260 px below the screen because particles are drawn above their
        // landing point, so landings below the view can still show falling glyphs.
        int left = (int)Math.Floor((origin.X - 256) / 256), right = (int)Math.Floor((origin.X + control.Size.Width + 256) / 256),
            top = (int)Math.Floor(origin.Y / 192), bottom = (int)Math.Floor((origin.Y + control.Size.Height + 260) / 192);
        for (int cy = top; cy <= bottom; cy++)
            for (int cx = left; cx <= right; cx++)
                for (int i = 0; i < cell; i++)
                {
                    // Hash of the map, cell and slot fixes each particle in world space, so the
                    // camera can move without the pattern changing.
                    uint hash = WorldWeatherRules.Hash(map.Index, cx * 37 + i, cy * 41 + 89);
                    if ((hash % 1000) / 1000f > keep * Math.Min(1, intensity)) continue;
                    // The landing point comes from hash bits: bits 10 and up give the x offset
                    // within 256, and bits 20 and up give the y offset within 192.
                    var worldPoint = new PointF(cx * 256 + (hash >> 10) % 256, cy * 192 + (hash >> 20) % 192);
                    if (!LandingAllowed(control, worldPoint)) continue;
                    // Snow falls slowly enough to read as weather; rain and sand keep their speed.
                    double drop = state.Snow > 0 ? 6.5 + hash % 6 : state.Sand > 0 ? 2.8 + hash % 3 : .3 + hash % 6 / 20.0;
                    // Phase t runs 0 to 1 per period, shifted per particle; at t = 1 a drop
                    // reaches its landing point.
                    float t = (float)((seconds / drop + (hash % 271) / 271.0) % 1);
                    // Sand sweeps 240 px sideways across its point in the wind's direction and
                    // bobs 15 px. Rain and snow start 170 or 220 px above their landing, offset
                    // against the wind.
                    PointF world = state.Sand > 0
                        ? new(worldPoint.X + (t - .5f) * 240 * Math.Sign(state.Wind == 0 ? 1 : state.Wind),
                            worldPoint.Y + (float)Math.Sin(seconds + i) * 15)
                        : new(worldPoint.X - state.Wind * (1 - t) * (state.Snow > 0 ? 90 : 55)
                            // Snowflakes also sway sideways as they fall.
                            + (state.Snow > 0 ? (float)Math.Sin(seconds * .65 + hash % 37) * (1 - t) * 15 : 0), worldPoint.Y - (1 - t) * (state.Snow > 0 ? 220 : 170));
                    PointF point = ProjectWorldPoint(world);
                    // Culled with a 40 px margin; this check uses the falling position, not the
                    // landing point.
                    if (point.X < -40 || point.Y < -40 || point.X > control.Size.Width + 40 || point.Y > control.Size.Height + 40) continue;
                    if (state.Sand > 0) Sprite(i % 4 == 0 ? 23 : 20, point.X, point.Y, 16 + hash % 10, 16 + hash % 10, .65f);
                    // Landing footprints belong to the visible world, not to the glyph's brief
                    // life, so approaching, entering and standing in rain remain continuous.
                    else if (t >= .85f && Config.DrawWeatherGround)
                    {
                        PointF floor = ProjectWorldPoint(worldPoint);
                        float a = (1 - t) / .15f;
                        // Rain steps through four splash frames, 8 to 11, as t goes from 0.85 to
                        // 1.
                        if (state.Rain > 0) Sprite(8 + Math.Min(3, (int)((t - .85f) / .15f * 4)), floor.X - 15, floor.Y - 9, 32, 20, a * .7f);
                        else Sprite(12, floor.X - 5, floor.Y - 4, 12, 10, a * .8f);
                        LastLandingDraws++;
                    }
                    // Rain is a hard, diagonal streak with no atmosphere of its own - the soft
                    // mist above and the ground wetness are what make it read. Snow and sand
                    // are pressed by wind along their fall, caught at different phases.
                    else if (state.Snow > 0) { float flake = 7 + hash % 11; Sprite(12, point.X, point.Y, flake, flake, .6f + (hash % 30) / 100.0f); }
                    else { float length = 18 + hash % 8, height = 26 + hash % 14;
                        Sprite(13, point.X - length / 2, point.Y - height / 2, length, height, .65f + (hash % 20) / 100.0f); }
                    LastSkyDraws++;
                    // Every drawn sprite, landing or falling, counts toward the budget, and
                    // drawing stops once it is reached.
                    if (++used >= budget) return;
                }
    }

    private void DrawWorldMist(MapControl control, double seconds, bool sand)
    {
        float strength = sand ? Math.Min(1, state.Sand) : state.Fog;
        if (strength < .01f) return;
        PointF origin = CameraWorldOrigin();
        int used = 0;
        // Scans a fixed 5 × 5 block of 768 × 512 px cells starting one cell up and left of the
        // camera.
        int left = (int)Math.Floor((origin.X - 768) / 768), top = (int)Math.Floor((origin.Y - 512) / 512);
        for (int cy = top; cy <= top + 4; cy++)
            for (int cx = left; cx <= left + 4; cx++)
            {
                uint hash = WorldWeatherRules.Hash(map.Index, cx * 19, cy * 17 + (sand ? 173 : 9));
                // Each puff drifts with time and wraps within its 768 px cell. Sand moves at wind
                // × 60 px/s, fog at 10 + wind × 12, and Mod keeps negative drift in range.
                float travel = Mod(seconds * (sand ? state.Wind * 60 : 10 + state.Wind * 12) + hash % 768, 768);
                var world = new PointF(cx * 768 + travel, cy * 512 + (hash >> 12) % 350 + (float)Math.Sin(seconds * .2 + cx) * 30);
                PointF point = ProjectWorldPoint(world);
                // Wide, uneven margins because the sprite is drawn 300 px left and 120 px above
                // the point and is up to 900 px wide.
                if (point.X < -700 || point.X > control.Size.Width + 400 || point.Y < -300 || point.Y > control.Size.Height + 200) continue;
                bool cover = TileSheltered(new((int)(world.X / Globals.CellWidth), (int)(world.Y / Globals.CellHeight)));
                // Sand haze is skipped over shelters, while fog there is drawn at 30% strength.
                if (sand && cover) continue;
                Sprite(sand ? 21 + (int)(hash % 2) : 14, point.X - 300, point.Y - 120, sand ? 850 : 900, sand ? 460 : 380, strength * (sand ? .64f : .25f) * (cover ? .3f : 1));
                LastSkyDraws++;
                // At most 6 sand sprites or 3 fog sprites per call.
                if (++used >= (sand ? 6 : 3)) return;
            }
    }

    private void DrawWorldDebris(MapControl control, double seconds, int budget)
    {
        if (budget <= 0) return;
        PointF origin = CameraWorldOrigin();
        int used = 0;
        // A 384 × 256 px world grid with two debris pieces per cell, covering the view plus one
        // cell of margin on each side.
        int left = (int)Math.Floor((origin.X - 384) / 384), top = (int)Math.Floor((origin.Y - 256) / 256),
            right = (int)Math.Floor((origin.X + control.Size.Width + 384) / 384),
            bottom = (int)Math.Floor((origin.Y + control.Size.Height + 256) / 256);
        for (int cy = top; cy <= bottom; cy++)
            for (int cx = left; cx <= right; cx++)
                for (int i = 0; i < 2; i++)
                {
                    uint hash = WorldWeatherRules.Hash(map.Index, cx * 23 + i, cy * 29 + 418);
                    // X drifts with the wind at 55–114 px/s, wrapping within the cell; y adds a 12
                    // px sway.
                    var worldPoint = new PointF(cx * 384 + Mod(seconds * state.Wind * (55 + hash % 60) + hash % 384, 384),
                        cy * 256 + (hash >> 10) % 256 + (float)Math.Sin(seconds * 1.2 + i) * 12);
                    if (!LandingAllowed(control, worldPoint)) continue;
                    PointF point = ProjectWorldPoint(worldPoint);
                    if (point.X < -30 || point.Y < -30 || point.X > control.Size.Width + 30 || point.Y > control.Size.Height + 30) continue;
                    // Sprite by debris mode: 12 for fissures, 33 for flames, 32 for any other
                    // mode.
                    if (DebrisMode == WeatherDebris.Fissures) Sprite(12, point.X, point.Y, 14, 10, .55f);
                    else if (DebrisMode == WeatherDebris.Flames) Sprite(33, point.X, point.Y, 30 + (float)Math.Sin(seconds * 3 + i) * 4, 29, .8f);
                    else Sprite(32, point.X, point.Y, 18 + Math.Abs((float)Math.Sin(seconds * 2 + i)) * 18, 24, .9f);
                    LastSkyDraws++;
                    if (++used >= budget) return;
                }
    }
    /// <summary>
    /// Snow footprint: the tile the step started from, the step direction, a monster flag choosing
    /// the wider sprite, and the time it was made.
    /// </summary>
    private readonly record struct Track(Point Tile, MirDirection Direction, bool Monster, double Time);
}
