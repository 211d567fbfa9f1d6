/*
 * Loads and saves the classic HUD layout as a JSON dictionary of named frame entries, one file per
 * character, realm type and resolution. The constructor reads the file if it exists. Save replaces
 * one entry and asks Flush to write, and Flush limits writes to one per second unless forced.
 */
using System.Drawing;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Client.Envir;

// Persists the draggable classic HUD frames (positions and pins) so a player's
// layout survives relogging. Values are pixels in surface space, so a layout is
// only meaningful at the resolution it was arranged at, which is why the layout
// slot is keyed by the client resolution.
internal sealed class ClassicHudPreferences
{
  private readonly string path;
  private bool dirty;
  private DateTime nextWrite;

  internal Dictionary<string, Entry> Entries { get; private set; } = new();

  internal ClassicHudPreferences(string character, bool seasonal, Size resolution)
  {
    string root = CEnvir.Session?.UserDataRoot;
    // Without a user data root, path stays null and the layout lives only in memory. Flush and
    // Reset then never touch the disk.
    if (string.IsNullOrWhiteSpace(root)) return;
    string identity = (seasonal ? "Seasonal:" : "Normal:") + character;
    // The slot is the first 20 hex characters of a SHA-256 over the realm prefix plus the
    // character name. Seasonal and normal characters with the same name therefore get separate
    // files.
    string slot = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(identity)))[..20];
    path = Path.Combine(root, "ObsidianHUD", $"{slot}-{resolution.Width}x{resolution.Height}.json");
    try { if (File.Exists(path)) Entries = JsonSerializer.Deserialize<Dictionary<string, Entry>>(File.ReadAllText(path)) ?? new(); }
    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
    { CEnvir.Log("Using default classic HUD layout: " + ex.Message, "UI"); }
  }

  internal void Save(string key, Point point, bool pinned = false, Size? size = null)
  {
    Entries.TryGetValue(key, out Entry previous);
    Entries[key] = new Entry
    {
      X = point.X,
      Y = point.Y,
      Pinned = pinned,
      Width = size?.Width ?? previous?.Width ?? 0,
      Height = size?.Height ?? previous?.Height ?? 0,
    };
    dirty = true;
    Flush();
  }

  internal void Flush(bool force = false)
  {
    // A throttled call leaves dirty set, so the change is written by a later Save or a forced
    // Flush.
    if (!dirty || (!force && DateTime.UtcNow < nextWrite)) return;
    nextWrite = DateTime.UtcNow.AddSeconds(1);
    if (path == null) return;
    string temporary = path + ".tmp";
    try
    {
      Directory.CreateDirectory(Path.GetDirectoryName(path));
      // Writing to a .tmp file and then moving it over the target means a failed write leaves the
      // previous layout file in place.
      File.WriteAllText(temporary, JsonSerializer.Serialize(Entries)); File.Move(temporary, path, true);
      dirty = false;
    }
    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { CEnvir.Log("Could not save classic HUD layout: " + ex.Message, "UI"); }
  }

  internal void Reset()
  {
    Entries.Clear();
    if (path == null) return;
    try { if (File.Exists(path)) File.Delete(path); }
    catch (IOException ex) { CEnvir.Log(ex.Message, "UI"); }
  }

  internal sealed class Entry
  {
    public int X { get; set; }
    public int Y { get; set; }
    public bool Pinned { get; set; }
    public int Width { get; set; }
    public int Height { get; set; }
  }
}
