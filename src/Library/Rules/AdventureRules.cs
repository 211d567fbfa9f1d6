/*
 * Turns a dungeon contract into a display title and a one-line description. Values outside the
 * four known contracts fall back to the enum's own name and an empty description.
 */
namespace Library;

public static class AdventureRules
{
    public static string ContractName(DungeonContract contract) => contract switch
    {
        DungeonContract.Frugal => "Frugal Supplies",
        DungeonContract.Swift => "Against the Clock",
        DungeonContract.Fragile => "Glass Bones",
        DungeonContract.Relentless => "Relentless Foes",
        _ => contract.ToString()
    };

    public static string ContractDescription(DungeonContract contract, int consumableLimit) => contract switch
    {
        DungeonContract.Frugal => $"Only {Math.Max(0, consumableLimit)} consumables may be used inside the dungeon. Bonus loot credit on completion.",
        DungeonContract.Swift => "Clear the dungeon before the timer runs out or the run fails. Bonus experience on completion.",
        DungeonContract.Fragile => "Monsters deal 25% more damage to the party. Bonus gold on completion.",
        DungeonContract.Relentless => "Fallen monsters return once at full strength. Extra loot credit on completion.",
        _ => ""
    };
}
