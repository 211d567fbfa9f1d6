/*
 * Client-side models of things on the map. A base object carries an id, name, position,
 * visibility, stats and visible buffs. It is specialised into monsters and players, and the local
 * user adds vitals, experience, magic, buffs and currencies. Each constructor sets Race, so the
 * kind of object can be read without a type check.
 */
using System.Drawing;
using Library;
using Library.SystemModels;

namespace Client.Models;

public class MapObject
{
    public uint ObjectID { get; set; }
    public string Name { get; set; }
    public ObjectType Race { get; set; }
    public Point CurrentLocation { get; set; }
    public bool Dead { get; set; }
    public bool Visible { get; set; } = true;
    public Stats Stats { get; set; } = new();
    public Dictionary<BuffType, ClientBuffInfo> VisibleBuffs { get; } = new();
    public Point MovingOffSet { get; set; }
    public Point ShakeScreenOffset { get; set; }
}

public class MonsterObject : MapObject { public MonsterObject() => Race = ObjectType.Monster; }

public class PlayerObject : MapObject
{
    public static readonly HashSet<int> CostumeShapeHideWeapon = new() { 1, 2, 3 };
    public PlayerObject() => Race = ObjectType.Player;
    public MirClass Class { get; set; }
    public int Level { get; set; }
}

public class UserObject : PlayerObject
{
    public AttackMode AttackMode { get; set; }
    public PetMode PetMode { get; set; }
    public int CurrentHP { get; set; }
    public int CurrentMP { get; set; }
    public int CurrentFP { get; set; }
    public decimal Experience { get; set; }
    public decimal MaxExperience { get; set; }
    /// <summary>
    /// Read from Stats on every access.
    /// </summary>
    public int MaximumSuperiorMagicShield => Stats[Stat.SuperiorMagicShield];
    public List<ClientBuffInfo> Buffs { get; set; } = new();
    public PoisonType Poison { get; set; }
    public Dictionary<MagicInfo, ClientUserMagic> Magics { get; } = new();
    public ClientUserCurrency Gold { get; } = new() { Type = CurrencyType.Gold };
    public List<ClientUserCurrency> Currencies { get; } = new();
    /// <summary>
    /// Gold lives in its own field rather than in Currencies, so it is returned directly. Other
    /// types are searched in the list and give null if absent.
    /// </summary>
    public ClientUserCurrency GetCurrency(CurrencyType type) => type == CurrencyType.Gold ? Gold : Currencies.FirstOrDefault(c => c.Type == type);
}
