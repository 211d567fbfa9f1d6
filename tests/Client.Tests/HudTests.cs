/*
 * Exercises the classic HUD layout, the adventure journal docked in it, and the inventory's quest
 * items view. Clicks go through the scene's mouse down and up handlers at a control's centre, so
 * hit-testing picks the target, and CEnvir.GameLoop runs a few times so that a change to
 * Config.ClassicHudEnabled takes effect. That setting is static and is set back to false in
 * finally. J4 also points the user data root at a new temp folder, so saved panel layouts come
 * only from this run, and deletes the folder afterwards.
 */
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;
using Client.Controls;
using Client.Envir;
using Client.Scenes;
using Client.Scenes.Views;
using Library;
using Library.SystemModels;
using Xunit;
using C = Library.Network.ClientPackets;
using S = Library.Network.ServerPackets;

namespace Client.Tests;

public class HudTests
{
    /// <summary>
    /// Unlike InvokeMouseClick, this sends a real left press and release at the control's centre,
    /// so whatever control lies on top at that point gets the click.
    /// </summary>
    static void Click(DXScene scene, DXControl c) { var p = new Point(c.DisplayArea.X + c.Size.Width / 2, c.DisplayArea.Y + c.Size.Height / 2); scene.MouseDownAt(new MouseEventArgs(MouseButtons.Left, 1, p.X, p.Y, 0)); scene.MouseUpAt(new MouseEventArgs(MouseButtons.Left, 1, p.X, p.Y, 0)); }
    /// <summary>
    /// Three frames by default, enough in these tests for HUD changes to show.
    /// </summary>
    static void Loop(int times = 3) { for (int i = 0; i < times; i++) CEnvir.GameLoop(); }

    [Fact]
    public void J4_ClassicHudSwapsTogglesModesAndKeepsDraggedPanels()
    {
        // A Guid in the folder name gives each run its own empty folder.
        string old = CEnvir.Session.UserDataRoot, root = Path.Combine(Path.GetTempPath(), "hud" + Guid.NewGuid().ToString("N")); CEnvir.Session.UserDataRoot = root;
        try
        {
            // Turning the classic HUD on hides the main panel and shows the dock and player
            // panels.
            var (scene, peer) = TestGame.Enter(); Config.ClassicHudEnabled = true; Loop();
            var hud = scene.ClassicHud;
            Assert.False(scene.MainPanel.Visible);
            Assert.True(hud.Panels["dock"].Visible && hud.Panels["player"].Visible);

            Click(scene, hud.Panels["dock"].Controls.First(c => c.Hint == "Inventory")); Assert.True(scene.InventoryBox.Visible);
            var attack = hud.Panels["dock"].Controls.First(c => c.Hint == "Change attack mode");
            // Attack mode advances by one and wraps after five values; for example, byte 4 becomes
            // (4 + 1) % 5 = 0.
            var next = (AttackMode)(((byte)scene.User.AttackMode + 1) % 5);
            Click(scene, attack);
            Assert.Equal(next, peer.Wait<C.ChangeAttackMode>().Mode);

            var chat = hud.Panels["chat0"]; var edge = chat.Controls.OfType<ChatTab>().Single(t => t.Visible).DisplayArea; var grown = chat.Size + new Size(60, 40);
            // The press lands 2 px inside the bottom-right corner of the visible chat tab, and the
            // release lands at Right + 58 and Bottom + 38. That moves it by 60 × 40, which should
            // grow the chat panel by exactly that.
            scene.MouseDownAt(new MouseEventArgs(MouseButtons.Left, 1, edge.Right - 2, edge.Bottom - 2, 0));
            scene.MouseMove(new Point(edge.Right + 58, edge.Bottom + 38));
            scene.MouseUpAt(new MouseEventArgs(MouseButtons.Left, 1, edge.Right + 58, edge.Bottom + 38, 0));
            Assert.Equal(grown, chat.Size);

            // Panels can only be dragged in editing mode; the press lands 100 px right of and 5 px
            // below the player panel's corner.
            hud.ToggleEditing();
            var player = hud.Panels["player"]; var from = player.DisplayArea.Location;
            scene.MouseDownAt(new MouseEventArgs(MouseButtons.Left, 1, from.X + 100, from.Y + 5, 0));
            scene.MouseMove(new Point(from.X + 300, from.Y + 205));
            scene.MouseUpAt(new MouseEventArgs(MouseButtons.Left, 1, from.X + 300, from.Y + 205, 0));
            var moved = player.Location; Assert.NotEqual(from, moved);

            var (again, _) = TestGame.Enter(); Loop(); // the same character again: a new scene and controller
            // Both the moved player panel and the resized chat panel are restored from what the
            // first controller saved.
            Assert.Equal((moved, grown), (again.ClassicHud.Panels["player"].Location, again.ClassicHud.Panels["chat0"].Size));
            // Turning the classic HUD off brings back the main panel and drops the Obsidian chrome
            // from the inventory.
            Config.ClassicHudEnabled = false; Loop(); Assert.True(again.MainPanel.Visible); Assert.False(again.InventoryBox.ObsidianChrome);
            Assert.All(ChatTab.Tabs, t => Assert.Equal(DXTabControl.TabHeight, t.TabButton.Size.Height)); // the native tabs no longer cover the first row
        }
        finally { Config.ClassicHudEnabled = false; CEnvir.Session.UserDataRoot = old; Directory.Delete(root, true); }
    }

    [Fact]
    public void J5_JournalRequestsTakesItsStatusAndNoticesSilence()
    {
        var (scene, peer) = TestGame.Enter(); Config.ClassicHudEnabled = true; Loop();
        try
        {
            var journal = scene.ClassicHud.Journal;
            Click(scene, scene.ClassicHud.Panels["dock"].Controls.First(c => c.Hint == "Adventure Journal"));
            // The journal's dock button opens on the Living Season "story" view.
            var request = peer.Wait<C.LivingSeasonRequest>(); Assert.Equal(("story", "view"), (request.Tab, request.Action));
            peer.Deliver(new S.LivingSeasonStatus { Tab = "story", Text = "Story 1\n\nThe pack gathers.\n\nWolves slain 3/10", Entries = new() { new AtlasEntry { Index = 0, Name = "Story 1" } } });
            // The story status is taken by the journal instead of opening a Living Season window,
            // and the journal shows the progress line at the end.
            Assert.False(scene.Controls.OfType<LivingSeasonClient.LivingSeasonWindow>().Any()); Assert.Equal(1, journal.ProgressCount); Assert.EndsWith("Wolves slain 3/10", journal.DisplayedText);
            // Once its one reply has arrived, the journal refuses a second story status and an
            // atlas status it did not ask for.
            Assert.False(journal.Receive(new S.LivingSeasonStatus { Tab = "story", Text = "late" }));
            Assert.False(journal.Receive(new S.AtlasStatus { Tab = "home" }));

            journal.SelectSection("atlas"); Assert.Equal("home", peer.Wait<C.AtlasRequest>().Tab);
            // After the journal asks for the atlas home tab, a status for another tab is refused.
            Assert.False(journal.Receive(new S.AtlasStatus { Tab = "bestiary" }));
            // Setting CEnvir.Now 11 s ahead and running Process is enough for the journal to post
            // its no-response notice in the private field.
            CEnvir.Now = DateTime.Now.AddSeconds(11); journal.Process();
            Assert.StartsWith("No response yet", (string)typeof(AdventureJournalDialog).GetField("notice", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(journal));
            // Once that notice is up, even the home status it asked for is refused.
            Assert.False(journal.Receive(new S.AtlasStatus { Tab = "home" }));
        }
        finally { Config.ClassicHudEnabled = false; }
    }

    [Fact]
    public void J16_QuestItemsShowActiveQuestsItemsWithCounts()
    {
        var herb = new ItemInfo { ItemName = "Herb" }; var fang = new ItemInfo { ItemName = "Fang" };
        // Healer is active and needs herbs 3/5 and fangs 1/2; Old is completed and has fangs 2/2.
        var start = TestGame.Start(); start.Quests = new() { new ClientUserQuest { QuestName = "Healer", Items = new() { new QuestItemRequirement { Item = herb, Count = 3, Required = 5 }, new QuestItemRequirement { Item = fang, Count = 1, Required = 2 } } }, new ClientUserQuest { QuestName = "Old", Completed = true, Items = new() { new QuestItemRequirement { Item = fang, Count = 2, Required = 2 } } } };
        // Runs once with this log and once with a start that has no quests; the expected counts
        // are 3,1 and then nothing.
        foreach (var (log, counts) in new[] { (start, new long[] { 3, 1 }), (TestGame.Start(), new long[0]) })
        {
            var (scene, _) = TestGame.Enter(log); scene.InventoryBox.Visible = true; Loop();
            Click(scene, scene.InventoryBox.Controls.OfType<DXButton>().First(b => b.Label.Text == "Quest Items"));
            var dialog = scene.Controls.OfType<QuestItemsDialog>().Single(); Assert.True(dialog.Visible);
            var items = dialog.Controls.OfType<DXItemGrid>().Single().Grid.Select(c => c.Item).Where(i => i != null).ToArray();
            // Only the active quest's items are shown, each with the count the player holds (3 and
            // 1) rather than the required amount, and each flagged as a quest item.
            Assert.Equal(string.Join(",", counts), string.Join(",", items.Select(i => i.Count))); Assert.All(items, i => Assert.Equal(UserItemFlags.QuestItem, i.Flags));
        }
    }
}
