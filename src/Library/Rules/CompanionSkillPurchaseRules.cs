/*
 * Prices companion skill purchases and resets in whole units.
 */
namespace Library;

public static class CompanionSkillPurchaseRules
{
    /// <summary>
    /// These match the Level3 to Level15 stat properties on ClientUserCompanion.
    /// </summary>
    public static int[] UnlockLevels { get; } = [3, 5, 7, 10, 11, 13, 15];

    /// <summary>
    /// Returns 0 when the inputs are out of range. For example, level 5, max 10 and amount 4 give
    /// 2000*5*4*14/10 = 56000.
    /// </summary>
    public static long Price(int level, int maxAmount, int amount) => maxAmount < 1 || amount < 1 || amount > maxAmount ? 0
        : 2_000L * Math.Max(1, level) * amount * (maxAmount + amount) / maxAmount;

    public static long ResetPrice(int level, int maxAmount) => Math.Max(1, Price(level, Math.Max(1, maxAmount), Math.Max(1, maxAmount)) / 4);
}
