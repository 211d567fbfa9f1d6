/*
 * Shared enumerations used by packets, models and rules on both sides of the connection; unless a
 * value is given explicitly, members count up from zero in declaration order, so reordering
 * members changes their numeric values.
 */
namespace Library;

/// <summary>
/// Keys of the Stats dictionary. Stats.GetFormat pairs MinAC, MinMR and MinDC with their Max
/// partners, and display names split each identifier where a lowercase letter meets an uppercase
/// one.
/// </summary>
public enum Stat { MaxHP, MaxMP, MinAC, MaxAC, MinMR, MaxMR, MinDC, MaxDC, MovementSpeed, Reincarnation, SuperiorMagicShield, MaximumFocusPoint }
public enum BuffType { SoulShield, BattleCry, MoonLight, CounterAttack, SuperiorMagicShield, PvPCurse }
/// <summary>
/// Flag values are powers of two so Green and Red can be combined as 3; None is zero.
/// </summary>
[Flags] public enum PoisonType { None = 0, Green = 1, Red = 2 }
[Flags] public enum UserItemFlags { None = 0, QuestItem = 1 }
public enum MirClass { Warrior, Wizard, Taoist, Assassin, Archer }
public enum MirGender { Male, Female }
/// <summary>
/// Member order fixes each slot's number, starting with Weapon as 0.
/// </summary>
public enum EquipmentSlot
{
    Weapon, Armour, Helmet, Torch, Necklace, BraceletL, BraceletR, RingL, RingR, Shoes, Poison, Amulet, Flower,
    HorseArmour, Emblem, Shield, Costume, Hook, Fish, WeaponSkin, HelmetSkin, ShieldSkin, Bait, Finder, Reel
}
public enum ItemType { Nothing, Consumable, Weapon, Armour, Necklace, Bracelet, Ring }
public enum ItemEffect { None, CostumeFace, DBProtect }
public enum GridType { None, Inventory, Equipment }
public enum ObjectType { Player, Monster }
/// <summary>
/// Eight directions clockwise from Up. Functions.DirectionFromPoint maps the signs of a step onto
/// these and falls back to Up when no other pair matches.
/// </summary>
public enum MirDirection { Up, UpRight, Right, DownRight, Down, DownLeft, Left, UpLeft }
public enum AttackMode { Peace, Group, Guild, WarRedBrown, All }
public enum PetMode { Both, MoveOnly, AttackOnly, None, PvP }
public enum MessageType { Normal, Shout, Global, WhisperIn, WhisperOut, Group, Guild, Hint, System, Combat }
public enum CurrencyType { Gold, CharacterPoints }
public enum HintPosition { Fluid, Below }
/// <summary>
/// Carried back to the client in LoginReply.Result.
/// </summary>
public enum LoginResult { ServerClosed, BadVersion, Busy, StillLoggedIn, NotActivated, WrongPassword, Success }
public enum SpellKey { None, Spell1, Spell2, Spell3, Spell4, Spell5, Spell6, Spell7, Spell8, Spell9, Spell10, Spell11, Spell12 }
public enum LibraryFile { None, Interface, ShapeEffect, Humanoid, Archer_Jev, ProhibitedAreaNShape }
public enum SoundIndex { Rain, Wind, WetWeather, Thunder }
public enum Weather { Auto, None, Rain, Snow, Fog, Sandstorm, Storm }
public enum WeatherDebris { Auto, None, Leaves, Flames, Fissures }
public enum WeatherClimate { Temperate, Lush, Dead, Snowy, Desert }
public enum ForgeOperation { Orb, ClassWeapon, Accessory }
public enum ForgeChoice { ClassAttack, Health, Mana, Defence, MagicDefence, Accuracy, Agility }
/// <summary>
/// ForgeRules.Orb maps each ForgeChoice onto one of these slots.
/// </summary>
public enum OrbSlot { RedSlot, BlueSlot, GreenSlot, YellowSlot, PurpleSlot }
/// <summary>
/// AdventureRules turns each contract into a display title and a description.
/// </summary>
public enum DungeonContract { Frugal, Swift, Fragile, Relentless }
/// <summary>
/// Challenges combine bitwise, so Unbroken and Defiance together are 5; DynastyStatus carries the
/// combined value.
/// </summary>
[Flags] public enum DynastyChallenge { None = 0, Unbroken = 1, Ritualbreaker = 2, Defiance = 4 }
