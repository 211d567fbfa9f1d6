/*
 * These tests call the client's rule helpers directly and assert on their results, covering forge
 * options, companion skill prices, dungeon contracts, default HUD positions, Stats formatting and
 * quest item lists. Most checks compare a whole enum or list at once, joined into one string, so
 * adding or reordering enum values can break them. The packet test is the only one with side
 * effects: it serializes a StartGame to a single line, reads it back, and dispatches it through
 * PacketExtensionRegistry with a handler registered for the RulesTests type.
 */
using System.Drawing;
using Client.Scenes.Views;
using Library;
using Library.Network;
using Shared.Envir;
using Xunit;
using S = Library.Network.ServerPackets;

namespace Client.Tests;

public class RulesTests
{
    /// <summary>
    /// Returns the enum's values in declaration order, which the joined-string assertions below
    /// depend on.
    /// </summary>
    static T[] Values<T>() => Enum.GetValues(typeof(T)).Cast<T>().ToArray();

    [Fact]
    public void J20_ForgeRules()
    {
        ForgeChoice[] choices = Values<ForgeChoice>(); ForgeOperation[] ops = Values<ForgeOperation>();
        // Every operation must allow ClassAttack, and the Orb operation must allow every choice.
        Assert.True(ops.All(op => ForgeRules.Allowed(op, ForgeChoice.ClassAttack)) && choices.All(c => ForgeRules.Allowed(ForgeOperation.Orb, c))); // ForgeDialog preselects ClassAttack
        // Each operation's allowed choices are joined into one string, and all of these strings
        // must differ, so no two operations can share the same rule set.
        Assert.Equal(ops.Length, ops.Select(op => string.Join(",", choices.Where(c => ForgeRules.Allowed(op, c)))).Distinct().Count());
        // Each choice maps to an orb in declaration order, with "Slot" removed from the names; Red
        // and Yellow each appear twice, so several choices share an orb.
        Assert.Equal("Red,Green,Blue,Yellow,Purple,Red,Yellow", string.Join(",", choices.Select(c => ForgeRules.Orb(c).ToString().Replace("Slot", "")))); // ForgeDialog's Orb list
        // Only these three item types count as accessories, listed in ItemType order.
        Assert.Equal("Necklace,Bracelet,Ring", string.Join(",", Values<ItemType>().Where(ForgeRules.Accessory)));
    }

    [Fact]
    public void J20_CompanionSkillPurchaseRules()
    {
        // Price takes a level, a maximum and a third count argument; the loops below check it
        // against every unlock level.
        int[] levels = CompanionSkillPurchaseRules.UnlockLevels; Func<int, int, int, long> Price = CompanionSkillPurchaseRules.Price;
        foreach (int max in new[] { 1, 5, 20 })
            for (int i = 0, level; i < levels.Length; i++)
            {
                level = levels[i];
                // A count of 0 and a count one past the maximum both cost 0, while a reset always
                // has a positive price.
                Assert.Equal((0, 0, true), (Price(level, max, 0), Price(level, max, max + 1), CompanionSkillPurchaseRules.ResetPrice(level, max) > 0));
                // The price rises strictly with each count from 1 to max, and every unlock level
                // after the first costs more than the previous one at the same count; the message
                // names the failing level/max/count.
                for (int a = 1; a <= max; a++)
                    Assert.True(Price(level, max, a) > Price(level, max, a - 1) && (i == 0 || Price(level, max, a) > Price(levels[i - 1], max, a)), $"{level}/{max}/{a}");
            }
    }

    [Fact]
    public void J20_AdventureRules()
    {
        DungeonContract[] contracts = Values<DungeonContract>(); Func<DungeonContract, int, string> Text = AdventureRules.ContractDescription;
        // Every contract needs a non-blank, unique name; a null name fails the ?. check and lowers
        // the count.
        Assert.Equal(contracts.Length, contracts.Select(AdventureRules.ContractName).Where(n => n?.Trim().Length > 0).Distinct().Count());
        // The description for argument 3 must not be null or blank.
        Assert.True(contracts.All(c => Text(c, 3)?.Trim().Length > 0));
        // Only Frugal's description changes with the second argument, and its text for 7 must
        // contain "7".
        Assert.Equal("Frugal", string.Join(",", contracts.Where(c => Text(c, 3) != Text(c, 7)))); Assert.Contains("7", Text(DungeonContract.Frugal, 7));
    }

    [Fact]
    public void J20_ClassicHudLayoutDefault()
    {
        // At places a 200x100 box on a 1024x768 screen under the given key.
        Size box = new(200, 100); Point At(string key) => ClassicHudLayout.Default(key, new Size(1024, 768), box);
        // The map's right edge ends at 1012, leaving a 12-pixel margin, and the map sits near the
        // top.
        Assert.Equal(1012, At("map").X + 200); Assert.True(At("map").Y < 100);
        // Skills are centred horizontally at X 412, since (1024 - 200) / 2 = 412, and Y stays
        // within 400..668 so the box's bottom never passes 768.
        Assert.Equal(1024, At("skills").X * 2 + 200); Assert.InRange(At("skills").Y, 400, 668);
        // Point + Size gives the menu's bottom-right corner, which sits 12 pixels in from both
        // screen edges.
        Assert.Equal(new Point(1012, 756), At("menu") + box); Assert.True(At("debuffs").Y > At("buffs").Y);
        foreach (string key in new[] { "map", "skills", "belt", "menu", "chat", "group", "objectives" })
        {
            // A 400x300 box does not fit a 300x200 screen, so each key falls back to the origin.
            Assert.Equal(Point.Empty, ClassicHudLayout.Default(key, new(300, 200), new(400, 300)));
            // On a small 320x240 screen, the 200x100 box must still lie fully inside the screen
            // for every key.
            Assert.True(new Rectangle(0, 0, 320, 240).Contains(new Rectangle(ClassicHudLayout.Default(key, new(320, 240), box), box)), key);
        }
    }

    [Fact]
    public void J20_Stats()
    {
        var stats = new Stats { [Stat.MinDC] = 3, [Stat.MaxDC] = 9, [Stat.MinAC] = 1, [Stat.MaxAC] = 2, [Stat.MaxHP] = 25, [Stat.MaxMP] = -4 };
        // GetFormat on a Min stat prints "min-max", and a pair that was never set prints "0-0".
        Assert.Equal("3-9 1-2 0-0", $"{stats.GetFormat(Stat.MinDC)} {stats.GetFormat(Stat.MinAC)} {stats.GetFormat(Stat.MinMR)}");
        // GetDisplay adds an explicit "+" to a positive value, keeps the "-" on a negative one,
        // and names the stat.
        Assert.StartsWith("+25", stats.GetDisplay(Stat.MaxHP)); Assert.Contains("HP", stats.GetDisplay(Stat.MaxHP)); Assert.StartsWith("-4", stats.GetDisplay(Stat.MaxMP));
        // Count is 6 for the six stats set; changing one value must change ToString.
        string before = stats.ToString(); Assert.Equal(6, stats.Count); stats[Stat.MaxHP] = 26; Assert.NotEqual(before, stats.ToString());
        // Setting a stat to 0 removes it from Count, but the indexer still reads 0.
        stats[Stat.MaxHP] = 0; Assert.Equal((5, 0), (stats.Count, stats[Stat.MaxHP]));
        // ToString must show which stat holds which value, so swapping the two values changes the
        // text.
        Assert.NotEqual(new Stats { [Stat.MaxHP] = 1, [Stat.MaxMP] = 2 }.ToString(), new Stats { [Stat.MaxHP] = 2, [Stat.MaxMP] = 1 }.ToString());
    }

    [Fact]
    public void J20_QuestItemDisplayBuild()
    {
        // A null quest list gives an empty result instead of an exception.
        Assert.Empty(QuestItemDisplay.Build(null));
        QuestItemRequirement Req(string i, int c) => new() { Item = new() { ItemName = i }, Count = c, Required = 5 };
        // The blank requirement with no Item is dropped, and the completed "Done" quest adds
        // nothing.
        var entries = QuestItemDisplay.Build(new() { new() { QuestName = "A", Items = { Req("Bone", 1), Req("Fang", 2), new() } },
            new() { QuestName = "B", Items = { Req("Bone", 3) } }, new() { QuestName = "Done", Completed = true, Items = { Req("Fang", 5) } } });
        // Entries follow quest order, then item order, and the same item in two quests stays as
        // two separate entries.
        Assert.Equal(new[] { "Bone/A/1/5", "Fang/A/2/5", "Bone/B/3/5" }, entries.Select(e => $"{e.Item.ItemName}/{e.QuestName}/{e.Count}/{e.Required}"));
    }

    [Fact]
    public void J20_PacketSurvivesLineProtocolAndRegistryDispatch()
    {
        // The name contains a tab and a newline, and the packet nests Stats and quest items, to
        // test escaping and nested round-tripping.
        var sent = new S.StartGame { Name = "Tab\tand\nline", Location = new(31, 42), Stats = new() { [Stat.MaxHP] = 120, [Stat.MinDC] = 3 },
            Quests = { new() { QuestName = "Q", Items = { new() { Item = new() { ItemName = "Bone" }, Count = 2 } } } } };
        // The serialized form must fit on one line, so the newline inside Name has to be escaped.
        string line = PacketSerializer.Serialize(sent); Assert.DoesNotContain("\n", line);
        S.StartGame got = null; // CConnection handles StartGame in its switch; this handler takes only a RulesTests
        // The handler is registered for receivers of type RulesTests and stores whatever packet it
        // receives.
        PacketExtensionRegistry.Register<RulesTests, S.StartGame>((_, p) => got = p); Packet received = PacketSerializer.Deserialize(line);
        // Dispatch returns false for a receiver of another type and true when a handler for this
        // instance runs.
        Assert.False(PacketExtensionRegistry.Dispatch(new object(), received)); Assert.True(PacketExtensionRegistry.Dispatch(this, received));
        // The round trip keeps the control characters, the Point and both stat values.
        Assert.Equal(("Tab\tand\nline", new Point(31, 42), 120, 3), (got.Name, got.Location, got.Stats[Stat.MaxHP], got.Stats[Stat.MinDC]));
        var q = got.Quests[0]; Assert.Equal(("Q", "Bone", 2), (q.QuestName, q.Items[0].Item.ItemName, q.Items[0].Count));
        // A line with an unknown type name deserializes to null instead of throwing.
        Assert.Null(PacketSerializer.Deserialize("Library.Network.ServerPackets.Nope\t{}"));
    }
}
