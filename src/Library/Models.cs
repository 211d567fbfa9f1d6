/*
 * Shared models and helpers. Stats is a sparse map from Stat to amount, where missing keys read as
 * zero. The other types are plain holders for items, magic, buffs, quests, companions and menu
 * rows that packets carry. Globals holds cell size and map metadata, Functions turns a step
 * between two points into a direction, and Time wraps the local clock.
 */
using System.Drawing;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using Library.SystemModels;

namespace Library;

public class Stats
{
    public Dictionary<Stat, int> Values { get; set; } = [];
    [JsonIgnore] public int Count => Values.Count;

    /// <summary>
    /// A missing stat reads as 0, and assigning 0 removes the key. Writes through the indexer
    /// therefore never add zero entries, and Count counts only non-zero stats set this way.
    /// </summary>
    public int this[Stat stat]
    {
        get => Values.TryGetValue(stat, out int value) ? value : 0;
        set { if (value == 0) Values.Remove(stat); else Values[stat] = value; }
    }

    /// <summary>
    /// Inserts a space at each lowercase-to-uppercase boundary, so MaxHP becomes "Max HP" and
    /// MovementSpeed becomes "Movement Speed".
    /// </summary>
    static string Name(Stat stat) => Regex.Replace(stat.ToString(), "(?<=[a-z])(?=[A-Z])", " ");
    /// <summary>
    /// The +0;-0;0 format forces a sign: 5 shows as "+5 Max HP", -3 as "-3 Max HP" and 0 as "0 Max
    /// HP".
    /// </summary>
    public string GetDisplay(Stat stat) => $"{this[stat]:+0;-0;0} {Name(stat)}";
    /// <summary>
    /// Min stats render as a range with their Max partner, so MinDC 2 and MaxDC 7 give "2-7". Every
    /// other stat, including the Max ones, prints its single amount.
    /// </summary>
    public string GetFormat(Stat stat) => stat switch
    {
        Stat.MinDC => $"{this[Stat.MinDC]}-{this[Stat.MaxDC]}",
        Stat.MinAC => $"{this[Stat.MinAC]}-{this[Stat.MaxAC]}",
        Stat.MinMR => $"{this[Stat.MinMR]}-{this[Stat.MaxMR]}",
        _ => this[stat].ToString()
    };
    /// <summary>
    /// Ordering by enum value makes equal stat sets produce the same string whatever order they
    /// were added in.
    /// </summary>
    public override string ToString() => string.Join(",", Values.OrderBy(x => x.Key).Select(x => $"{x.Key}={x.Value}"));
}

public class DBCollection<T> { public List<T> Binding { get; set; } = []; }

public static class Globals
{
    public const int CellWidth = 48, CellHeight = 32;
    /// <summary>
    /// The property is get-only, but the Binding list inside it can still be replaced or edited.
    /// </summary>
    public static DBCollection<MapInfo> MapInfoList { get; } = new();
}

public static class Functions
{
    /// <summary>
    /// Only the signs of the differences matter, so any step in the same octant gives the same
    /// direction; negative Y counts as Up. Equal points and straight-up steps both reach the
    /// default arm and give Up.
    /// </summary>
    public static MirDirection DirectionFromPoint(Point from, Point to) => (Math.Sign(to.X - from.X), Math.Sign(to.Y - from.Y)) switch
    {
        (1, -1) => MirDirection.UpRight, (1, 0) => MirDirection.Right, (1, 1) => MirDirection.DownRight, (0, 1) => MirDirection.Down,
        (-1, 1) => MirDirection.DownLeft, (-1, 0) => MirDirection.Left, (-1, -1) => MirDirection.UpLeft, _ => MirDirection.Up
    };
}

/// <summary>
/// Local time, not UTC.
/// </summary>
public static class Time { public static DateTime Now => DateTime.Now; }

public class ClientUserItem
{
    public ClientUserItem() { }
    public ClientUserItem(ItemInfo info, long count) { Info = info; Count = count; }
    public int Index { get; set; }
    public ItemInfo Info { get; set; }
    public long Count { get; set; }
    public UserItemFlags Flags { get; set; }
    public int MasterworkRank { get; set; }
    public int AccessoryWorkRank { get; set; }
}

public class CellLinkInfo
{
    public GridType GridType { get; set; }
    public int Slot { get; set; }
    public long Count { get; set; }
}

public class ClientUserMagic
{
    public MagicInfo Info { get; set; }
    public int Level { get; set; }
    public SpellKey Set1Key { get; set; }
    public SpellKey Set2Key { get; set; }
    public SpellKey Set3Key { get; set; }
    public SpellKey Set4Key { get; set; }
}

public class ClientBuffInfo
{
    public BuffType Type { get; set; }
    public Stats Stats { get; set; }
    public TimeSpan RemainingTime { get; set; }
}

public class ClientUserCurrency
{
    public CurrencyType Type { get; set; }
    public long Amount { get; set; }
}

public class QuestItemRequirement
{
    public ItemInfo Item { get; set; }
    public int Count { get; set; }
    public int Required { get; set; }
}

public class ClientUserQuest
{
    public string QuestName { get; set; }
    public bool Completed { get; set; }
    public List<QuestItemRequirement> Items { get; set; } = [];
}

public class ClientUserCompanion
{
    public int Index { get; set; }
    public string Name { get; set; }
    public int Level { get; set; }
    public Stats Level3 { get; set; }
    public Stats Level5 { get; set; }
    public Stats Level7 { get; set; }
    public Stats Level10 { get; set; }
    public Stats Level11 { get; set; }
    public Stats Level13 { get; set; }
    public Stats Level15 { get; set; }
}

public class ClientCompanionSkillOffer
{
    public int Level { get; set; }
    public Stat StatType { get; set; }
    public int MaxAmount { get; set; }
}

public class AtlasEntry
{
    public int Index { get; set; }
    public string Name { get; set; }
    public string Summary { get; set; }
}

public class FrontierAction
{
    public string Code { get; set; }
    public string Label { get; set; }
    public string Input { get; set; }
    public string Confirm { get; set; }
}

public class DungeonLootChoice
{
    public int Index { get; set; }
    public string Name { get; set; }
}
