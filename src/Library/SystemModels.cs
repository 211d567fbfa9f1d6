/*
 * Plain data holders with public settable properties for maps and their weather, items, magic and
 * crafting entries; none of these types checks or derives any value.
 */
namespace Library.SystemModels;

public class MapInfo
{
    public int Index { get; set; }
    public string Description { get; set; }
    public int Width { get; set; }
    public int Height { get; set; }
    public Weather Weather { get; set; }
    public bool WeatherIndoor { get; set; }
    public WeatherDebris WeatherDebris { get; set; }
    public WeatherClimate WeatherClimate { get; set; }
    public string WeatherShelterAreas { get; set; }
}

public class ItemInfo
{
    public string ItemName { get; set; }
    public ItemType ItemType { get; set; }
    public ItemEffect ItemEffect { get; set; }
}

/// <summary>
/// As a record, two instances are equal when their Name values match, while the class types here
/// compare by reference.
/// </summary>
public record MagicInfo
{
    public string Name { get; set; }
}

public class CraftItemInfo
{
    public int Cost { get; set; }
    public int Type { get; set; }
}
