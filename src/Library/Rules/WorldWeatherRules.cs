/*
 * Computes a map's weather deterministically from its index, climate and a time in seconds, so
 * equal inputs always give equal results without shared state. Sample picks the weather kind, gets
 * the current precipitation from Precipitation, then averages it with twelve earlier 30-second
 * samples under decaying weights to get wetness, snow cover and sand cover. Auto weather cycles
 * through climate-specific kinds in fixed periods, easing in and out at each change. ParseShelters
 * and CanCover decide which tiles are eligible.
 */
using System.Drawing;
using Library.SystemModels;

namespace Library;

public struct WorldWeatherState
{
    public float Rain { get; set; }
    public float Snow { get; set; }
    public float Sand { get; set; }
    public float Lightning { get; set; }
    public float Fog { get; set; }
    public float Wetness { get; set; }
    public float SnowCover { get; set; }
    public float SandCover { get; set; }
    public float Wind { get; set; }
}

public static class WorldWeatherRules
{
    /// <summary>
    /// Auto weather holds one kind for 900 seconds and ramps in and out over 150 seconds at each
    /// end.
    /// </summary>
    const double Period = 900, Fade = 150;

    public static uint Hash(int seed, int x, int y)
    {
        unchecked
        {
            // unchecked lets the multiplications wrap instead of throwing.
            uint h = (uint)seed * 0x9E3779B1u ^ (uint)x * 0x85EBCA77u ^ (uint)y * 0xC2B2AE3Du;
            h ^= h >> 16; h *= 0x7FEB352Du; h ^= h >> 15; h *= 0x846CA68Bu; h ^= h >> 16;
            return h;
        }
    }

    /// <summary>
    /// Value noise in 0 to 1: it hashes the integer steps on either side of t and blends them with
    /// f*f*(3-2f), so the output is continuous. For example, t = 2.5 gives s = .5, the midpoint of
    /// the two hashes.
    /// </summary>
    static double Noise(int seed, int salt, double t)
    {
        double i = Math.Floor(t), f = t - i, s = f * f * (3 - 2 * f);
        // unchecked keeps out-of-range casts from throwing for very large t.
        int n = unchecked((int)(long)i);
        double a = Hash(seed, n, salt) / (double)uint.MaxValue, b = Hash(seed, unchecked(n + 1), salt) / (double)uint.MaxValue;
        return a + (b - a) * s;
    }

    static readonly Weather[] Temperate = [Weather.Rain, Weather.Fog, Weather.Storm, Weather.None, Weather.None],
        Lush = [Weather.Rain, Weather.Rain, Weather.Fog, Weather.Storm, Weather.None], Dead = [Weather.Fog, Weather.Fog, Weather.Storm, Weather.None],
        Snowy = [Weather.Snow, Weather.Snow, Weather.Fog, Weather.None], Desert = [Weather.Sandstorm, Weather.Sandstorm, Weather.None, Weather.None];

    static Weather AutoKind(WeatherClimate climate, uint roll)
    {
        Weather[] kinds = climate switch { WeatherClimate.Lush => Lush, WeatherClimate.Dead => Dead, WeatherClimate.Snowy => Snowy, WeatherClimate.Desert => Desert, _ => Temperate };
        // Duplicate entries take more of the index range; for example, Desert has Sandstorm at 2
        // of its 4 indices.
        return kinds[roll % (uint)kinds.Length];
    }

    static WorldWeatherState Precipitation(MapInfo map, Weather kind, double seconds)
    {
        int seed = map.Index;
        // One hash bit fixes each map's wind direction. Gust is noise sampled at seconds/45, so it
        // moves one noise step per 45 seconds.
        float sign = (Hash(seed, 3, 5) & 1) == 0 ? 1 : -1, gust = (float)Noise(seed, 11, seconds / 45);
        float breeze = sign * (.05f + .25f * gust), strength = 1;
        if (kind == Weather.Auto)
        {
            // phase is the number of seconds into the current 900-second period, and e ramps 0 to
            // 1 over the first and last 150 seconds. Phase 75 gives e = .5, and phase 450 gives e
            // = 1.
            double period = Math.Floor(seconds / Period), phase = seconds - period * Period, e = Math.Min(1, Math.Min(phase, Period - phase) / Fade);
            kind = AutoKind(map.WeatherClimate, Hash(seed, unchecked((int)(long)period), 7));
            // Smoothstep of e times a noise factor between .55 and 1, so strength fades to 0 at
            // each change of kind.
            strength = (float)(e * e * (3 - 2 * e) * (.55 + .45 * Noise(seed, 13, seconds / 120)));
        }
        float wind = kind switch { Weather.Sandstorm => .9f, Weather.Storm => .75f, Weather.Rain => .35f, Weather.Snow => .25f, Weather.Fog => .08f, _ => Math.Abs(breeze) };
        // Blends from the breeze toward the kind's signed, gust-scaled wind by strength, so at
        // strength 0 only the breeze remains.
        var state = new WorldWeatherState { Wind = breeze + (sign * wind * (.7f + .3f * gust) - breeze) * strength };
        // Kinds not listed, including a None picked by Auto, leave every precipitation field at
        // zero.
        switch (kind)
        {
            case Weather.Rain: state.Rain = strength; state.Fog = .15f * strength; break;
            case Weather.Storm: state.Rain = strength; state.Lightning = strength; break;
            case Weather.Snow: state.Snow = strength; state.Fog = .1f * strength; break;
            case Weather.Fog: state.Fog = strength; break;
            case Weather.Sandstorm: state.Sand = strength; break;
        }
        return state;
    }

    public static WorldWeatherState Sample(MapInfo map, double seconds, Weather? forced)
    {
        // A forced kind takes priority over the map's own setting; with no map, the kind is None.
        Weather kind = forced ?? map?.Weather ?? Weather.None;
        // Indoor maps, None weather, and NaN or infinite times return an all-zero state.
        if (map is null || map.WeatherIndoor || kind == Weather.None || !double.IsFinite(seconds)) return default;
        WorldWeatherState now = Precipitation(map, kind, seconds);
        float wet = 0, snow = 0, sand = 0, wetWeight = 0, snowWeight = 0, sandWeight = 0;
        // Takes the current sample plus twelve more, 30 seconds apart, going back 360 seconds.
        // Weights of .75^k, .88^k and .8^k make snow linger longest and rain fade fastest.
        // Dividing by the summed weights keeps each result between 0 and 1.
        for (int k = 0; k <= 12; k++)
        {
            WorldWeatherState past = k == 0 ? now : Precipitation(map, kind, seconds - k * 30);
            float w = (float)Math.Pow(.75, k), ws = (float)Math.Pow(.88, k), wd = (float)Math.Pow(.8, k);
            wet += past.Rain * w; wetWeight += w;
            snow += past.Snow * ws; snowWeight += ws;
            sand += past.Sand * wd; sandWeight += wd;
        }
        now.Wetness = wet / wetWeight;
        now.SnowCover = snow / snowWeight;
        now.SandCover = sand / sandWeight;
        return now;
    }

    public static Rectangle[] ParseShelters(string text)
    {
        var list = new List<Rectangle>();
        // Entries split on ';', '|' or newline, each in the form "x,y,width,height", so
        // "2,3,4,5;bad" yields one rectangle. Entries with the wrong count, non-integers or a size
        // of zero or less are dropped, and null text gives an empty array.
        foreach (string part in (text ?? "").Split(';', '|', '\n'))
        {
            string[] v = part.Split(',');
            if (v.Length != 4) continue;
            int[] n = new int[4];
            if (Enumerable.Range(0, 4).All(i => int.TryParse(v[i].Trim(), out n[i])) && n[2] > 0 && n[3] > 0)
                list.Add(new Rectangle(n[0], n[1], n[2], n[3]));
        }
        return [.. list];
    }

    /// <summary>
    /// A tile qualifies only when it is unblocked, outdoor, has no front image and lies in no
    /// shelter. Rectangle.Contains excludes each shelter's right and bottom edges.
    /// </summary>
    public static bool CanCover(bool blocked, bool outdoor, bool hasFrontImage, Point tile, Rectangle[] shelters)
        => !blocked && outdoor && !hasFrontImage && !(shelters ?? []).Any(s => s.Contains(tile));
}
