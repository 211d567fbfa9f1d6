/*
 * Data records for a seasonal character's memorial row: name, season, level, death cause and time,
 * and a snapshot of class, appearance and equipped items with their stat lines. SeasonLegacyPage
 * carries lists of these rows.
 */
using Library;

namespace Shared.Envir;

public enum ImageType { Image, Overlay }

public class SeasonMemorialRow
{
    public string Name { get; set; }
    public int SeasonNumber { get; set; }
    public int Level { get; set; }
    public int Rebirth { get; set; }
    public SeasonCharacterSnapshot Snapshot { get; set; }
    public string DeathCause { get; set; }
    public DateTime DeathUtc { get; set; }
    public string NemesisHistory { get; set; }
}

public class SeasonCharacterSnapshot
{
    public MirClass Class { get; set; }
    public MirGender Gender { get; set; }
    public int HairType { get; set; }
    /// <summary>
    /// Colour packed into one 32-bit ARGB integer.
    /// </summary>
    public int HairColourArgb { get; set; }
    public int HighestSoloTrial { get; set; }
    /// <summary>
    /// Starts as an empty list, so a new snapshot has no null equipment list.
    /// </summary>
    public List<SeasonEquipmentSnapshot> Equipment { get; set; } = [];
}

public class SeasonEquipmentSnapshot
{
    /// <summary>
    /// Slot is kept as a plain int rather than an enum value.
    /// </summary>
    public int Slot { get; set; }
    public string Name { get; set; }
    public string Rarity { get; set; }
    public int CurrentDurability { get; set; }
    public int MaxDurability { get; set; }
    public List<SeasonStatLine> Stats { get; set; } = [];
    public int Image { get; set; }
    public int Shape { get; set; }
    public int ColourArgb { get; set; }
    public ItemEffect Effect { get; set; }
}

public class SeasonStatLine
{
    public Stat Stat { get; set; }
    public int Amount { get; set; }
}
