/*
 * Drives the in-game adventure windows from the server side of a test peer. Each test enters a
 * game with TestGame.Enter, delivers server packets with peer.Deliver, finds the resulting window
 * by its title and clicks buttons by their label text. It then reads the client packet that the
 * click produced with peer.Wait and compares its fields as a tuple. J20 is the exception: it calls
 * FrontierClient.RecipeCost directly and restores the static specialisation fields it sets,
 * because those fields are shared by every test.
 */
using Client.Controls;
using Client.Envir;
using Client.Models;
using Library;
using Library.SystemModels;
using Xunit;
using C = Library.Network.ClientPackets;
using S = Library.Network.ServerPackets;

namespace Client.Tests;

public class AdventureTests
{
    /// <summary>
    /// Takes the last visible window with this exact title in the active scene's control list;
    /// LINQ's Last throws if no window matches, which fails the test.
    /// </summary>
    static DXWindow Window(string title) => DXControl.ActiveScene.Controls.OfType<DXWindow>().Last(w => w.Visible && w.TitleLabel.Text == title);
    /// <summary>
    /// Searches every control under root, as TestGame.All lists them, and clicks the last button
    /// whose label equals the text exactly; a missing button throws.
    /// </summary>
    static void Click(DXControl root, string text) => TestGame.All(root).OfType<DXButton>().Last(b => b.Label.Text == text).InvokeMouseClick();
    /// <summary>
    /// Confirms the most recent prompt by clicking Yes on the last message box in the active scene.
    /// </summary>
    static void Yes() => DXControl.ActiveScene.Controls.OfType<DXMessageBox>().Last().YesButton.InvokeMouseClick();
    /// <summary>
    /// The full visible text is passed as the assertion message, so a failure shows what the window
    /// actually displayed.
    /// </summary>
    static void Has(DXControl root, string part) { string text = Text(root); Assert.True(text.Contains(part), text); }
    /// <summary>
    /// Joins only visible labels, in control order and separated by newlines, so text on hidden
    /// pages is not matched.
    /// </summary>
    static string Text(DXControl root) => string.Join("\n", TestGame.All(root).OfType<DXLabel>().Where(l => l.IsVisible).Select(l => l.Text));

    [Fact]
    public void J6_AtlasTabsPagingAndTreasureAnswer()
    {
        var (scene, peer) = TestGame.Enter();
        // The home tab arrives with two pages and entry 1 selected; Page is not set, so the window
        // starts on its first page.
        peer.Deliver(new S.AtlasStatus { Tab = "home", Pages = 2, Selected = 1, Entries = new() { new() { Index = 1, Name = "Bichon" } }, Text = "Overview" });
        var atlas = Window("World Atlas");
        Click(atlas, "Treasure Hunts");
        // Changing tab asks for a fresh view of that tab, with the index and page both reset to 0.
        var r = peer.Wait<C.AtlasRequest>(); Assert.Equal(("treasures", "view", 0, 0), (r.Tab, r.Action, r.Index, r.Page));
        Click(atlas, "Entries >");
        // No reply to the tab request was delivered, so the window still holds the home status,
        // and paging forward from page 0 asks for page 1 of "home".
        r = peer.Wait<C.AtlasRequest>(); Assert.Equal(("home", "view", 1), (r.Tab, r.Action, r.Page));
        peer.Deliver(new S.AtlasStatus { Tab = "treasures", Pages = 1, Selected = 3 });
        Click(atlas, "Answer Clue"); Click(Window("Treasure Inscription"), "Answer 2");
        // The answer request carries the entry selected in the latest status (3) and the option
        // number of the button that was clicked (2).
        r = peer.Wait<C.AtlasRequest>(); Assert.Equal(("treasures", "answer", 3, 2), (r.Tab, r.Action, r.Index, r.Option));
    }

    [Fact]
    public void J7_TaishanPagingAndCrestReward()
    {
        var (_, peer) = TestGame.Enter();
        // Twenty lines are sent so that the journal needs two pages.
        peer.Deliver(new S.TaishanJournal { Text = string.Join("\n", Enumerable.Range(1, 20).Select(i => "Line " + i)) });
        var journal = Window("Taishan — Regional Campaign");
        Has(journal, "[1/2]");
        Click(journal, "Next"); Has(journal, "Line 16"); Has(journal, "[2/2]");
        // The crest reward asks for confirmation first, and only the Yes sends the "crests"
        // action.
        Click(journal, "Victory: 2 Forge Crests"); Yes();
        Assert.Equal("crests", peer.Wait<C.TaishanRequest>().Action);
    }

    [Fact]
    public void J8_DynastyChallengeTogglesSendTheMask()
    {
        var (_, peer) = TestGame.Enter();
        // Delivers a status with the given challenge flags, clicks one toggle and returns the
        // Value of the "challenge" request. The expected values below are the mask the client
        // sends for the whole set of challenges, not only for the flag that was clicked.
        int Toggle(DynastyChallenge state, string button) { peer.Deliver(new S.DynastyStatus { Text = "Citadel", Challenges = state }); Click(Window("The Fallen Dynasty"), button); var r = peer.Wait<C.DynastyRequest>(); Assert.Equal("challenge", r.Action); return r.Value; }
        Assert.Equal(0, Toggle(DynastyChallenge.Unbroken, "Unbroken: ON"));
        Assert.Equal(3, Toggle(DynastyChallenge.Unbroken, "Ritual Challenge: OFF"));
        Assert.Equal(5, Toggle(DynastyChallenge.Unbroken | DynastyChallenge.Ritualbreaker, "Ritualbreaker: ON"));
        Assert.Equal(0, Toggle(DynastyChallenge.Defiance, "Defiance: ON"));
        // Four statuses were delivered, yet only one Fallen Dynasty window exists, so each status
        // reuses the open window.
        Assert.Single(DXControl.ActiveScene.Controls.OfType<DXWindow>(), w => w.TitleLabel.Text == "The Fallen Dynasty");
    }

    [Fact]
    public void J9_EnemyIntentShowsThreeSoonestAndDropsGoneOnes()
    {
        var (scene, peer) = TestGame.Enter();
        for (uint id = 1; id <= 5; id++) scene.MapControl.Objects.Add(new MonsterObject { ObjectID = id, Name = "M" + id });
        // Remaining times are 20000, 8000, 12000, 16000 and 1 ms for M1 to M5, each out of a 20000
        // ms duration.
        foreach (var (id, ms) in new (uint, int)[] { (1, 20000), (2, 8000), (3, 12000), (4, 16000), (5, 1) })
            peer.Deliver(new S.EnemyIntent { ObjectID = id, Name = "M" + id, Action = "Slam", Counterplay = "Dodge", RemainingMilliseconds = ms, DurationMilliseconds = 20000 });
        var panel = Window("Enemy Intent");
        // Takes the text before the first colon of each visible label except the title, which
        // gives the monster names in display order.
        string Shown() => string.Join(",", panel.Controls.OfType<DXLabel>().Where(l => l.IsVisible && l != panel.TitleLabel).Select(l => l.Text.Split(':')[0]));
        // The expected list is M2 (8000 ms), M3 (12000 ms) and M4 (16000 ms), so only three
        // intents are listed, soonest first; M1 and M5 are not among them.
        Assert.Equal("M2,M3,M4", Shown());
        scene.MapControl.Objects.RemoveAll(o => o.ObjectID == 3);
        peer.Deliver(new S.EnemyIntent { ObjectID = 2, Action = "Slam", RemainingMilliseconds = 0 });
        // M3's object was removed from the map and M2's intent arrived with 0 ms left, so both
        // drop out. M4 (16000 ms) and M1 (20000 ms) move up in order.
        Assert.Equal("M4,M1", Shown());
        peer.Deliver(new S.EnemyIntent { ObjectID = 4 }); peer.Deliver(new S.EnemyIntent { ObjectID = 1 });
        // Intents for 4 and 1 with no time left clear the last entries, and an empty list hides
        // the panel.
        Assert.False(panel.Visible);
    }

    [Fact]
    public void J10_EntranceContractLootCreditsAndDeathRecap()
    {
        var (scene, peer) = TestGame.Enter();
        peer.Deliver(new S.DungeonEntranceOffer { InstanceIndex = 7, Name = "Crypt", ContractsEnabled = true, CanEnter = true, Gold = 2500, ConsumableLimit = 5 });
        var entrance = Window("Crypt");
        TestGame.All(entrance).OfType<DXListBoxItem>().First(i => Equals(i.Item, DungeonContract.Swift)).InvokeMouseClick();
        Click(entrance, "Private Dungeon"); Yes();
        var e = peer.Wait<C.DungeonEntranceRequest>();
        // The request is private (Shared false), confirmed, and echoes the offer's 2500 gold as
        // ExpectedGold together with the chosen contract.
        Assert.Equal((7, false, true, 2500L, DungeonContract.Swift), (e.InstanceIndex, e.Shared, e.Confirm, e.ExpectedGold, e.Contract));

        // Delivers a loot offer with a cost of 4 and the given credits, then returns the claim
        // button of the window that the offer updates.
        DXButton Claim(int credits) { peer.Deliver(new S.DungeonLootOffer { InstanceIndex = 7, Name = "Crypt", Credits = credits, Cost = 4, Items = new() { new() { Index = 2, Name = "Ring" } } }); return TestGame.All(Window("Loot Goals — Crypt")).OfType<DXButton>().Single(b => b.Label.Text == "Claim Selected Item"); }
        // Three credits are below the cost of 4, so the claim button is disabled; with four
        // credits it is enabled, so having exactly the cost is enough.
        Assert.False(Claim(3).Enabled);
        var claim = Claim(4); Assert.True(claim.Enabled);
        var combo = TestGame.All(claim.Parent).OfType<DXComboBox>().Single(); combo.InvokeMouseClick();
        var up = TestGame.All(combo).OfType<DXButton>().Single(b => b.Label.Text == "▲"); // the drop-down's ▼ does not cover its ▲
        // Hit-testing a point 7 px inside the up button returns that button, so the open list does
        // not take the click.
        Assert.Same(up, combo.ListBox.MouseOverControl(new System.Drawing.Point(up.DisplayArea.X + 7, up.DisplayArea.Y + 7)));
        TestGame.All(claim.Parent).OfType<DXListBoxItem>().Single().InvokeMouseClick(); claim.InvokeMouseClick(); Yes();
        // The claimed ItemIndex is the Index from the offer's item (2), not its position in the
        // list.
        var l = peer.Wait<C.DungeonLootRequest>(); Assert.Equal((7, 2, true), (l.InstanceIndex, l.ItemIndex, l.Claim));

        peer.Deliver(new S.DeathRecap { Lines = Enumerable.Range(1, 8).Select(i => "hit " + i).ToList() });
        var recap = Window("Death Recap");
        // Splitting once on the first blank line drops the header. The first page then begins with
        // the newest hit, so the recap lists the lines in reverse.
        Assert.StartsWith("hit 8\nhit 7", Text(recap).Split(new[] { "\n\n" }, 2, StringSplitOptions.None)[1]);
        // Page 2 ends with "hit 2" and "hit 1", so all eight reversed lines fit on two pages.
        Click(recap, "Next"); Has(recap, "page 2/2\n\nhit 2\nhit 1\n");
    }

    [Fact]
    public void J11_FrontierInputActionAndSkillPreset()
    {
        // Fireball starts bound to Spell1 in set 1; the preset below rebinds it.
        var start = TestGame.Start(); start.Magics = new() { new() { Info = new MagicInfo { Name = "Fireball" }, Set1Key = SpellKey.Spell1 } };
        var (scene, peer) = TestGame.Enter(start);
        peer.Deliver(new S.FrontierStatus { Tab = "orders", Page = 1, Pages = 3, Selected = 6, Actions = new() { new() { Code = "note", Label = "Write a Note", Input = "What?" } } });
        Click(Window("Frontier Adventures"), "Write a Note");
        // The typed characters go to the scene as key presses, which fill the text field of the
        // prompt named after the action's label.
        foreach (char c in "hi") scene.KeyPress(new System.Windows.Forms.KeyPressEventArgs(c));
        Click(Window("Write a Note"), "OK");
        // The request combines the status's tab, selected index (6) and page (1) with the action
        // code and the text that was typed.
        var r = peer.Wait<C.FrontierRequest>(); Assert.Equal(("orders", "note", 6, 1, "hi"), (r.Tab, r.Action, r.Index, r.Page, r.Text));
        peer.Deliver(new S.SkillPresetApplied { Magics = new() { new() { Info = new MagicInfo { Name = "Fireball" }, Set1Key = SpellKey.Spell5, Set2Key = SpellKey.Spell2 } } });
        // The applied preset rebinds the magic the user already knows: set 1 becomes Spell5 and
        // set 2 becomes Spell2.
        Assert.Equal((SpellKey.Spell5, SpellKey.Spell2), (scene.User.Magics.Values.Single().Set1Key, scene.User.Magics.Values.Single().Set2Key));
    }

    [Fact]
    public void J12_LivingSeasonTabsAndConfirmedAction()
    {
        var (_, peer) = TestGame.Enter();
        peer.Deliver(new S.LivingSeasonStatus { Tab = "fronts", Pages = 2, Selected = 2, Entries = new() { new() { Index = 2, Name = "Bichon Front" } }, Actions = new() { new() { Code = "pledge", Label = "Pledge", Confirm = "Sure?" } }, Text = "Invasion" });
        var season = Window("Living Season");
        Has(season, "Bichon Front");
        Click(season, "Nemesis Hunts");
        var r = peer.Wait<C.LivingSeasonRequest>(); Assert.Equal(("nemesis", "view", 0, 0), (r.Tab, r.Action, r.Index, r.Page));
        // Pledge has a Confirm text, so it goes through a message box; the request then carries
        // the selected entry 2.
        Click(season, "Pledge"); Yes();
        r = peer.Wait<C.LivingSeasonRequest>(); Assert.Equal(("fronts", "pledge", 2), (r.Tab, r.Action, r.Index));
    }

    [Fact]
    public void J13_AdventureStatusOpensAWindowThatLeadsToTheCampaigns()
    {
        var (_, peer) = TestGame.Enter();
        peer.Deliver(new S.AdventureStatus { Title = "Adventures", Text = "Your progress" });
        var window = Window("Adventures");
        Has(window, "Your progress");
        // Each campaign button asks that campaign for its status.
        Click(window, "Fallen Dynasty Campaign"); Assert.Equal("status", peer.Wait<C.DynastyRequest>().Action);
        Click(window, "Regional Campaign"); Assert.Equal("status", peer.Wait<C.TaishanRequest>().Action);
    }

    [Fact]
    public void J20_RecipeCostDiscountsTheSpecialisedTypeOnly()
    {
        FrontierClient.SpecialisationType = 2;
        try
        {
            // Sets the rank on the shared static field and prices a recipe of the given cost and
            // type, with the specialised type fixed at 2.
            int Cost(int rank, int cost, int type) { FrontierClient.SpecialisationRank = rank; return FrontierClient.RecipeCost(new CraftItemInfo { Cost = cost, Type = type }); }
            // For a cost of 100 of the specialised type, ranks 0 to 3 give 100, 95, 92 and 90.
            // Type 1 at rank 3 stays at 100. A cost of 1 stays 1 and a cost of 0 stays 0.
            Assert.Equal(new[] { 100, 95, 92, 90, 100, 1, 0 }, new[] { Cost(0, 100, 2), Cost(1, 100, 2), Cost(2, 100, 2), Cost(3, 100, 2), Cost(3, 100, 1), Cost(3, 1, 2), Cost(3, 0, 2) });
        }
        finally { FrontierClient.SpecialisationType = -1; FrontierClient.SpecialisationRank = 0; }
    }
}
