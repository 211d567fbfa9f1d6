/*
 * Requests the client sends to the server. Each one is a Packet subclass whose public properties
 * become the JSON body when PacketSerializer writes it. They cover login and account upkeep, chat
 * and mode switches, forge quotes and commits, companion skill purchases, paged menu actions,
 * dungeon entry and loot, and input statistics for bot detection.
 */
namespace Library.Network.ClientPackets;

public class Login : Packet
{
    public string EMailAddress { get; set; }
    public string Password { get; set; }
    public string Ticket { get; set; }
}

public class Chat : Packet { public string Text { get; set; } }
public class ChangeAttackMode : Packet { public AttackMode Mode { get; set; } }
public class ChangePetMode : Packet { public PetMode Mode { get; set; } }
public class NPCClose : Packet { }

/// <summary>
/// The SeasonLegacyPage reply carries the same Fallen and Page fields.
/// </summary>
public class SeasonLegacyPageRequest : Packet
{
    public bool Fallen { get; set; }
    public int Page { get; set; }
}

/// <summary>
/// ForgeQuote has a matching RequestId field for pairing replies with requests. ForgeQuote also
/// carries a Token string, which is the kind of value ForgeCommit sends.
/// </summary>
public class ForgeQuoteRequest : Packet
{
    public int RequestId { get; set; }
    public CellLinkInfo Target { get; set; }
    public int ItemIndex { get; set; }
    public ForgeOperation Operation { get; set; }
    public ForgeChoice Choice { get; set; }
    public bool Second { get; set; }
    public ForgeChoice SecondChoice { get; set; }
}

public class ForgeCommit : Packet { public string Token { get; set; } }

/// <summary>
/// A server packet of the same short name exists in another namespace. Serialize writes the full
/// type name, so each side resolves the correct class.
/// </summary>
public class CompanionSkillShop : Packet
{
    public int Index { get; set; }
    public bool Purchase { get; set; }
    public bool Reset { get; set; }
    public int Level { get; set; }
    public Stat StatType { get; set; }
    public int Amount { get; set; }
    public long ExpectedPrice { get; set; }
}

/// <summary>
/// Each field is a count or a duration in milliseconds for one report, and Sequence numbers the
/// reports. The server-side AntiBotObservationRequest carries the matching on and blocking
/// switches.
/// </summary>
public class AntiBotInputObservation : Packet
{
    public int Sequence { get; set; }
    public int WindowMilliseconds { get; set; }
    public int ForegroundMilliseconds { get; set; }
    public int KeyboardEvents { get; set; }
    public int InjectedKeyboardEvents { get; set; }
    public int MouseEvents { get; set; }
    public int InjectedMouseEvents { get; set; }
    public bool HooksAvailable { get; set; }
    public bool InputBlockingEnabled { get; set; }
    public int BlockedKeyboardEvents { get; set; }
    public int BlockedMouseEvents { get; set; }
    public int BlockedMouseMoves { get; set; }
}

public class NewAccount : Packet
{
    public string EMailAddress { get; set; }
    public string Password { get; set; }
}

public class ChangePassword : Packet
{
    public string EMailAddress { get; set; }
    public string CurrentPassword { get; set; }
    public string NewPassword { get; set; }
}

public class RequestPasswordReset : Packet { public string EMailAddress { get; set; } }

public class ResetPassword : Packet
{
    public string ResetKey { get; set; }
    public string NewPassword { get; set; }
}

public class Activation : Packet { public string ActivationKey { get; set; } }
public class RequestActivationKey : Packet { public string EMailAddress { get; set; } }
/// <summary>
/// Action is a free-form string, and the packet has no other fields.
/// </summary>
public class TaishanRequest : Packet { public string Action { get; set; } }
public class AdventureRequest : Packet { public string Action { get; set; } }

/// <summary>
/// Tab, Action, Index and Page address one entry on one page of a paged menu. The replies derive
/// from PagedStatus, which carries Tab, Page, Pages and Selected.
/// </summary>
public class AtlasRequest : Packet
{
    public string Tab { get; set; }
    public string Action { get; set; }
    public int Index { get; set; }
    public int Page { get; set; }
    public int Option { get; set; }
}

/// <summary>
/// FrontierRequest has the same shape as LivingSeasonRequest; only the type name written on the
/// wire tells the two apart.
/// </summary>
public class FrontierRequest : Packet
{
    public string Tab { get; set; }
    public string Action { get; set; }
    public int Index { get; set; }
    public int Page { get; set; }
    public string Text { get; set; }
}

public class LivingSeasonRequest : Packet
{
    public string Tab { get; set; }
    public string Action { get; set; }
    public int Index { get; set; }
    public int Page { get; set; }
    public string Text { get; set; }
}

public class DynastyRequest : Packet
{
    public string Action { get; set; }
    public int Value { get; set; }
}

/// <summary>
/// ItemIndex corresponds to DungeonLootChoice.Index in a DungeonLootOffer; both packets carry
/// InstanceIndex.
/// </summary>
public class DungeonLootRequest : Packet
{
    public int InstanceIndex { get; set; }
    public int ItemIndex { get; set; }
    public bool Claim { get; set; }
}

/// <summary>
/// InstanceIndex, ExpectedGold and Contract parallel the InstanceIndex, Gold and Contract fields of
/// DungeonEntranceOffer.
/// </summary>
public class DungeonEntranceRequest : Packet
{
    public int InstanceIndex { get; set; }
    public bool Shared { get; set; }
    public bool Confirm { get; set; }
    public long ExpectedGold { get; set; }
    public DungeonContract Contract { get; set; }
}
