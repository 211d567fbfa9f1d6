/*
 * Checks three NPC dialogs that a server NPCResponse opens by its DialogType: the masterwork
 * forge, the companion skill shop and the season memorial. Each test delivers packets through the
 * peer, clicks controls directly and checks the packet sent back. Button and Shows search every
 * control under a root; Shows needs a visible label with exactly the given text. Item builds a
 * one-count item with the given index.
 */
using Client.Controls;
using Client.Scenes.Views;
using Library;
using Library.SystemModels;
using Shared.Envir;
using Xunit;
using C = Library.Network.ClientPackets;
using S = Library.Network.ServerPackets;

namespace Client.Tests;

public class NpcTests
{
    static DXButton Button(DXControl c, string text) => TestGame.All(c).OfType<DXButton>().First(b => b.Label.Text == text);
    static bool Shows(DXControl c, string text) => TestGame.All(c).OfType<DXLabel>().Any(l => l.IsVisible && l.Text == text);
    static ClientUserItem Item(int index, string name, ItemType type) => new(new ItemInfo { ItemName = name, ItemType = type }, 1) { Index = index };

    [Fact]
    public void J14_ForgePreviewQuoteCommitFinish()
    {
        // The sword sits in inventory slot 2 with item index 7, and the axe in equipment slot 0
        // with index 8.
        var start = TestGame.Start(); start.Inventory[2] = Item(7, "Sword", ItemType.Weapon); start.Equipment[0] = Item(8, "Axe", ItemType.Weapon);
        var (scene, peer) = TestGame.Enter(start);
        peer.Deliver(new S.NPCResponse { DialogType = "forge-masterwork" });
        var forge = scene.Controls.OfType<ForgeDialog>().Single(d => d.IsVisible);
        Assert.Equal("Masterwork Forge", forge.TitleLabel.Text);
        Button(forge, "Preview").InvokeMouseClick();
        var request = peer.Wait<C.ForgeQuoteRequest>();
        // Preview asks for a quote on inventory slot 2, item 7, with ClassWeapon and ClassAttack
        // selected and Second false.
        Assert.Equal((GridType.Inventory, 2, 7, ForgeOperation.ClassWeapon, ForgeChoice.ClassAttack, false), (request.Target.GridType, request.Target.Slot, request.ItemIndex, request.Operation, request.Choice, request.Second));
        var commit = Button(forge, "Forge");
        peer.Deliver(new S.ForgeQuote { RequestId = request.RequestId + 1, Token = "stale", Description = "stale quote", CanCommit = true });
        // A quote for another RequestId is ignored: its text is not shown and Forge stays
        // disabled.
        Assert.False(commit.Enabled); Assert.False(Shows(forge, "stale quote"));
        peer.Deliver(new S.ForgeQuote { RequestId = request.RequestId, Token = "t1", Description = "Cost: 5,000 gold", CanCommit = true });
        Assert.True(Shows(forge, "Cost: 5,000 gold"));
        commit.InvokeMouseClick(); commit.InvokeMouseClick();
        // The commit echoes the token of the matching quote.
        Assert.Equal("t1", peer.Wait<C.ForgeCommit>().Token);
        // Two clicks were made, but Wait already took the first commit out of Sent, so an empty
        // list 200 ms later means the second click sent nothing.
        Thread.Sleep(200); peer.Process(); Assert.Empty(peer.Sent.OfType<C.ForgeCommit>());
        var forged = Item(7, "Sword", ItemType.Weapon); forged.MasterworkRank = 1;
        peer.Deliver(new S.GoldChanged { Gold = 45000 }); Assert.Equal(45000, scene.User.Gold.Amount);
        peer.Deliver(new S.ForgeFinished { Item = forged, Target = new CellLinkInfo { GridType = GridType.Inventory, Slot = 2 }, Message = "Forged." });
        // The finished item replaces inventory slot 2 in place; the grid cell and scene.Inventory
        // hold the same object.
        Assert.Equal(1, scene.InventoryBox.Grid.Grid[2].Item.MasterworkRank); Assert.Same(scene.InventoryBox.Grid.Grid[2].Item, scene.Inventory[2]); Assert.True(Shows(forge, "Forged."));
        var axe = Item(8, "Axe", ItemType.Weapon); axe.MasterworkRank = 2;
        peer.Deliver(new S.ForgeFinished { Item = axe, Target = new CellLinkInfo { GridType = GridType.Equipment, Slot = 0 }, Message = "Forged." });
        // An equipment target updates the character grid and scene.Equipment the same way.
        Assert.Equal(2, scene.CharacterBox.Grid[0].Item.MasterworkRank); Assert.Same(scene.CharacterBox.Grid[0].Item, scene.Equipment[0]);
        peer.Deliver(new S.NPCResponse { DialogType = "shop" });
        // Another NPC dialog type hides the forge.
        Assert.False(forge.Visible);
    }

    [Fact]
    public void J15_CompanionSkillsOffersBuyReset()
    {
        // Companion 4 is level 6 and already has a level 3 skill (MinAC 1).
        var start = TestGame.Start(); start.Companion = new ClientUserCompanion { Index = 4, Name = "Pip", Level = 6, Level3 = new Stats { [Stat.MinAC] = 1 } };
        var (scene, peer) = TestGame.Enter(start);
        peer.Deliver(new S.NPCResponse { DialogType = "companion-skills" });
        var dialog = scene.CompanionSkillDialog;
        Assert.True(dialog.IsVisible);
        // Opening the shop sends a plain request, with neither purchase nor reset.
        var open = peer.Wait<C.CompanionSkillShop>(); Assert.Equal((4, false, false), (open.Index, open.Purchase, open.Reset));
        var offers = new List<ClientCompanionSkillOffer> { new() { Level = 3, StatType = Stat.MinAC, MaxAmount = 1 }, new() { Level = 5, StatType = Stat.MaxHP, MaxAmount = 25 } };
        peer.Deliver(new S.CompanionSkillShop { Index = 4, CompanionLevel = 6, Offers = offers });
        var buy = Button(dialog, "Buy Skill");
        TestGame.All(dialog).OfType<DXNumberBox>().Single().Value = 3;
        buy.InvokeMouseClick(); scene.Controls.OfType<DXMessageBox>().Last().YesButton.InvokeMouseClick();
        var bought = peer.Wait<C.CompanionSkillShop>(p => p.Purchase);
        // The purchase goes to the level 5 offer, not to level 3, which is already filled. Its
        // expected price comes from the shared price rule for level 5, a maximum of 25 and an
        // amount of 3.
        Assert.Equal((4, 5, Stat.MaxHP, 3, CompanionSkillPurchaseRules.Price(5, 25, 3)), (bought.Index, bought.Level, bought.StatType, bought.Amount, bought.ExpectedPrice));
        peer.Deliver(new S.GoldChanged { Gold = 0 });
        peer.Deliver(new S.CompanionSkillShop { Index = 4, CompanionLevel = 6, Offers = offers, Purchased = true, PurchasedLevel = 5, PurchasedStats = new Stats { [Stat.MaxHP] = 3 } });
        // The purchase reply writes MaxHP 3 into Level5. With 0 gold Buy is disabled, and the
        // header shows name, level and gold.
        Assert.Equal(3, scene.Companion.Level5[Stat.MaxHP]); Assert.False(buy.Enabled); Assert.True(Shows(dialog, "Pip - Level 6    Gold: 0"));
        // Level 7 is above the companion's level 6 and shows as Locked; selecting it keeps Buy
        // disabled.
        Button(dialog, "Lv 7: Locked").InvokeMouseClick(); Assert.False(buy.Enabled);
        peer.Deliver(new S.CompanionSkillShop { Index = 4, CompanionLevel = 6, Offers = offers, Reset = true, PurchasedLevel = 3 });
        // A reset for level 3 clears that level's stats to null, so its button reads Available
        // again.
        Assert.Null(scene.Companion.Level3);
        Button(dialog, "Lv 3: Available").InvokeMouseClick(); Assert.False(buy.Enabled);
    }

    [Fact]
    public void J17_SeasonMemorialPageSelectionClose()
    {
        var (scene, peer) = TestGame.Enter();
        var armed = new SeasonMemorialRow { Name = "Aldric", SeasonNumber = 2, Level = 40, DeathCause = "Oma Warrior", Snapshot = new SeasonCharacterSnapshot { Class = MirClass.Warrior, Equipment = { new SeasonEquipmentSnapshot { Slot = 0, Name = "Iron Sword", Rarity = "Common", Stats = { new SeasonStatLine { Stat = Stat.MaxDC, Amount = 5 } } } } } };
        var bare = new SeasonMemorialRow { Name = "Brenna", SeasonNumber = 1, Level = 22, DeathCause = "Zuma Guardian" };
        // Page 0 of 2 with 9 names in total; only the first row has an equipment snapshot.
        peer.Deliver(new S.SeasonLegacyPage { Fallen = true, Page = 0, Total = 9, PageCount = 2, Entries = { armed, bare } });
        var dialog = scene.Controls.OfType<SeasonLegacyDialog>().Single();
        // The page label counts from 1, so page 0 shows "1 / 2".
        Assert.True(Shows(dialog, "THE FALLEN   /   9 remembered")); Assert.True(Shows(dialog, "1 / 2"));
        Assert.Equal(2, TestGame.All(dialog).OfType<DXLabel>().Count(l => l.IsVisible && l.Text.StartsWith("Season ") && l.Text.Contains("Rebirth")));
        // The first row starts selected: its cause of death is shown, and so is its outfit rather
        // than the no-snapshot message.
        Assert.True(Shows(dialog, "Fell to Oma Warrior")); Assert.False(Shows(dialog, "Outfit unavailable\n\nThis character fell before\nequipment snapshots were recorded."));
        // Exactly one visible control shows the sword's hint, which gives name, item kind, rarity
        // and stat line.
        Assert.Single(TestGame.All(dialog), c => c.IsVisible && c.Hint?.StartsWith("Iron Sword\nWeapon • Common") == true && c.Hint.Contains("MaxDC: +5"));
        // Rows are selected by clicking the row that holds the name label, not the label itself.
        TestGame.All(dialog).OfType<DXLabel>().First(l => l.Text == "Brenna").Parent.InvokeMouseClick();
        Assert.True(Shows(dialog, "Fell to Zuma Guardian")); Assert.True(Shows(dialog, "Outfit unavailable\n\nThis character fell before\nequipment snapshots were recorded."));
        Button(dialog, "Next").InvokeMouseClick();
        // Next asks for page 1 of the fallen list.
        var next = peer.Wait<C.SeasonLegacyPageRequest>(); Assert.Equal((true, 1), (next.Fallen, next.Page));
        dialog.CloseButton.InvokeMouseClick();
        // Closing tells the server with NPCClose and hides the dialog.
        peer.Wait<C.NPCClose>(); Assert.False(dialog.Visible);
    }
}
