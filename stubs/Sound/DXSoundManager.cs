// Stand-in for the client's sound device: keeps which sounds play and at what gain; no audio output.
using Library;

namespace Client.Envir;

public static class DXSoundManager
{
    public static readonly Dictionary<SoundIndex, float> Playing = new();
    static readonly Dictionary<SoundIndex, float> gains = new();
    public static void Play(SoundIndex index) => Playing[index] = (gains.TryGetValue(index, out float gain) ? gain : 1F) * Config.WeatherVolume / 100F;
    public static void Stop(SoundIndex index) => Playing.Remove(index);
    public static void SetGain(SoundIndex index, float gain) { gains[index] = gain; if (Playing.ContainsKey(index)) Playing[index] = gain * Config.WeatherVolume / 100F; }
}
