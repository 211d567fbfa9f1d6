/*
 * Messages the server sends to the client, each a Packet framed by its full type name. StartGame
 * carries the whole character state in one packet, while smaller packets update gold, objects,
 * chat, weather and menus. Several menu replies share PagedStatus, and others answer specific
 * client requests such as forge quotes, companion skill shop actions, dungeon offers and season
 * memorial pages.
 */
using System.Drawing;
using Library.SystemModels;
using Shared.Envir;

namespace Library.Network.ServerPackets;

public class LoginReply : Packet
{
    public LoginResult Result { get; set; }
    public string Message { get; set; }
}

/// <summary>
/// A map metadata list of the same element type as Globals.MapInfoList.
/// </summary>
public class Database : Packet { public List<MapInfo> MapInfoList { get; set; } = []; }

public class StartGame : Packet
{
    public string Name { get; set; }
    public MirClass Class { get; set; }
    public int Level { get; set; }
    public int MapIndex { get; set; }
    public Point Location { get; set; }
    public Stats Stats { get; set; }
    public int CurrentHP { get; set; }
    public int CurrentMP { get; set; }
    public int CurrentFP { get; set; }
    public decimal Experience { get; set; }
    public decimal MaxExperience { get; set; }
    public long Gold { get; set; }
    public AttackMode AttackMode { get; set; }
    public PetMode PetMode { get; set; }
    public List<ClientBuffInfo> Buffs { get; set; } = [];
    public ClientUserItem[] Inventory { get; set; }
    public ClientUserItem[] Equipment { get; set; }
    public List<ClientUserMagic> Magics { get; set; } = [];
    public ClientUserCompanion Companion { get; set; }
    public List<ClientUserQuest> Quests { get; set; } = [];
    /// <summary>
    /// WorldWeather carries a field of the same name.
    /// </summary>
    public long ServerUtcMilliseconds { get; set; }
}

public class ChatMessage : Packet
{
    public string Text { get; set; }
    public MessageType Type { get; set; }
}

public class ObjectMonster : Packet
{
    /// <summary>
    /// ObjectMove, ObjectRemove and EnemyIntent identify the object by the same uint ObjectID.
    /// </summary>
    public uint ObjectID { get; set; }
    public string Name { get; set; }
    public Point Location { get; set; }
}

public class ObjectMove : Packet
{
    public uint ObjectID { get; set; }
    public Point Location { get; set; }
}

public class ObjectRemove : Packet { public uint ObjectID { get; set; } }
public class NPCResponse : Packet { public string DialogType { get; set; } }
public class GoldChanged : Packet { public long Gold { get; set; } }

/// <summary>
/// Override is a Weather value. WorldWeatherRules.Sample accepts a forced kind through its nullable
/// parameter.
/// </summary>
public class WorldWeather : Packet
{
    public long ServerUtcMilliseconds { get; set; }
    public Weather Override { get; set; }
    public long OverrideUntilUtcMilliseconds { get; set; }
}

public class AdventureStatus : Packet
{
    public string Title { get; set; }
    public string Text { get; set; }
}

/// <summary>
/// Common shape for paged menu replies. It is abstract, so Deserialize never builds it directly,
/// and only its concrete subclasses travel on the wire.
/// </summary>
public abstract class PagedStatus : Packet
{
    public string Tab { get; set; }
    public int Page { get; set; }
    public int Pages { get; set; }
    public int Selected { get; set; }
    public List<AtlasEntry> Entries { get; set; } = [];
    public string Text { get; set; }
    public string Notice { get; set; }
}

public class AtlasStatus : PagedStatus { }

/// <summary>
/// Same fields as FrontierStatus; only the type name on the wire tells them apart.
/// </summary>
public class LivingSeasonStatus : PagedStatus { public List<FrontierAction> Actions { get; set; } = []; }

public class FrontierStatus : PagedStatus { public List<FrontierAction> Actions { get; set; } = []; }

/// <summary>
/// Challenges is a flags value, so several challenges can be active at once.
/// </summary>
public class DynastyStatus : Packet
{
    public string Text { get; set; }
    public DynastyChallenge Challenges { get; set; }
}

public class TaishanJournal : Packet { public string Text { get; set; } }

/// <summary>
/// Remaining and total duration give progress; for example, 1500 of 3000 milliseconds remaining is
/// halfway.
/// </summary>
public class EnemyIntent : Packet
{
    public uint ObjectID { get; set; }
    public string Name { get; set; }
    public string Action { get; set; }
    public string Counterplay { get; set; }
    public int RemainingMilliseconds { get; set; }
    public int DurationMilliseconds { get; set; }
}

public class DeathRecap : Packet { public List<string> Lines { get; set; } = []; }

/// <summary>
/// ConsumableLimit is the kind of value AdventureRules.ContractDescription takes for the Frugal
/// text.
/// </summary>
public class DungeonEntranceOffer : Packet
{
    public int InstanceIndex { get; set; }
    public string Name { get; set; }
    public string Details { get; set; }
    public bool ContractsEnabled { get; set; }
    public DungeonContract Contract { get; set; }
    public bool Rejoin { get; set; }
    public bool CanEnter { get; set; }
    public long Gold { get; set; }
    public int ConsumableLimit { get; set; }
}

/// <summary>
/// Each choice's Index is what DungeonLootRequest.ItemIndex refers to.
/// </summary>
public class DungeonLootOffer : Packet
{
    public int InstanceIndex { get; set; }
    public string Name { get; set; }
    public int Credits { get; set; }
    public int Cost { get; set; }
    public string Message { get; set; }
    public List<DungeonLootChoice> Items { get; set; } = [];
}

public class SkillPresetApplied : Packet { public List<ClientUserMagic> Magics { get; set; } = []; }

/// <summary>
/// Total counts rows across all pages, and PageCount counts pages.
/// </summary>
public class SeasonLegacyPage : Packet
{
    public bool Fallen { get; set; }
    public int Page { get; set; }
    public List<SeasonMemorialRow> Entries { get; set; } = [];
    public int Total { get; set; }
    public int PageCount { get; set; }
}

public class ForgeQuote : Packet
{
    public int RequestId { get; set; }
    public string Token { get; set; }
    public string Description { get; set; }
    public bool CanCommit { get; set; }
}

/// <summary>
/// Target uses the same CellLinkInfo shape that ForgeQuoteRequest sends.
/// </summary>
public class ForgeFinished : Packet
{
    public ClientUserItem Item { get; set; }
    public CellLinkInfo Target { get; set; }
    public string Message { get; set; }
}

/// <summary>
/// Each offer supplies a Level, a StatType and a MaxAmount, the inputs that
/// CompanionSkillPurchaseRules.Price takes along with an amount.
/// </summary>
public class CompanionSkillShop : Packet
{
    public int Index { get; set; }
    public List<ClientCompanionSkillOffer> Offers { get; set; } = [];
    public int CompanionLevel { get; set; }
    public bool Purchased { get; set; }
    public bool Reset { get; set; }
    public int PurchasedLevel { get; set; }
    public Stats PurchasedStats { get; set; }
    public string Message { get; set; }
}

/// <summary>
/// Two switches the client reads before sending AntiBotInputObservation reports.
/// </summary>
public class AntiBotObservationRequest : Packet
{
    public bool Enabled { get; set; }
    public bool BlockInjectedGameplayInput { get; set; }
}
