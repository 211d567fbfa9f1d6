/*
 * Forge rules: which choices each operation allows, which orb slot a choice maps to, and which
 * item types count as accessories.
 */
namespace Library;

public static class ForgeRules
{
    /// <summary>
    /// Orbs accept any choice. Class weapons accept only attack, accuracy or agility. Any other
    /// operation accepts everything except accuracy and agility.
    /// </summary>
    public static bool Allowed(ForgeOperation op, ForgeChoice choice) => op switch
    {
        ForgeOperation.Orb => true,
        ForgeOperation.ClassWeapon => choice is ForgeChoice.ClassAttack or ForgeChoice.Accuracy or ForgeChoice.Agility,
        _ => choice is not (ForgeChoice.Accuracy or ForgeChoice.Agility)
    };

    /// <summary>
    /// MagicDefence reaches the default arm and maps to PurpleSlot.
    /// </summary>
    public static OrbSlot Orb(ForgeChoice choice) => choice switch
    {
        ForgeChoice.ClassAttack or ForgeChoice.Accuracy => OrbSlot.RedSlot,
        ForgeChoice.Mana => OrbSlot.BlueSlot,
        ForgeChoice.Health => OrbSlot.GreenSlot,
        ForgeChoice.Defence or ForgeChoice.Agility => OrbSlot.YellowSlot,
        _ => OrbSlot.PurpleSlot
    };

    public static bool Accessory(ItemType type) => type is ItemType.Necklace or ItemType.Bracelet or ItemType.Ring;
}
