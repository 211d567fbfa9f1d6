/*
 * Plays the client through TestGame.Enter, reading what it sends with Wait and feeding it server
 * packets with Deliver. The chat test types into the chat box through the scene's key handlers and
 * checks the text of each outgoing C.Chat, including prefixes added by the chat mode. It then
 * checks which chat tabs show which message types, that the tab scrolls to the end when a long
 * message wraps, and that chat still works after a new StartGame replaces the game. The object
 * test checks that object packets add, update, move and remove map objects by ObjectID.
 */
using System.Drawing;
using System.Windows.Forms;
using Client.Controls;
using Client.Scenes.Views;
using Library;
using Xunit;
using C = Library.Network.ClientPackets;
using S = Library.Network.ServerPackets;

namespace Client.Tests;

public class WorldTests
{
    [Fact]
    public void ChatTypedTextGoesOutAndLandsOnlyInTabsThatAllowIt()
    {
        var (scene, peer) = TestGame.Enter();
        // Enter opens chat and moves focus to the text box inside ChatTextBox.
        scene.KeyDown(new KeyEventArgs(Keys.Enter)); Assert.Same(scene.ChatTextBox, DXControl.FocusControl?.Parent);
        foreach (var ch in "hi") scene.KeyPress(new KeyPressEventArgs(ch));
        scene.KeyDown(new KeyEventArgs(Keys.Enter));
        Assert.Equal("hi", peer.Wait<C.Chat>().Text);
        // Two clicks on the mode button change the chat mode, so the next plain message goes out
        // with a "!!" prefix.
        scene.ChatTextBox.ChatModeButton.InvokeMouseClick(); scene.ChatTextBox.ChatModeButton.InvokeMouseClick();
        scene.ChatTextBox.OpenChat(); scene.KeyPress(new KeyPressEventArgs('x')); scene.KeyDown(new KeyEventArgs(Keys.Enter));
        Assert.Equal("!!x", peer.Wait<C.Chat>().Text);
        // Text starting with "@" goes out exactly as typed, with no mode prefix.
        scene.ChatTextBox.OpenChat(); foreach (var ch in "@w") scene.KeyPress(new KeyPressEventArgs(ch)); scene.KeyDown(new KeyEventArgs(Keys.Enter));
        Assert.Equal("@w", peer.Wait<C.Chat>().Text);
        scene.ChatTextBox.OpenChat(); var input = (DXTextBox)DXControl.FocusControl; foreach (var ch in "ab") scene.KeyPress(new KeyPressEventArgs(ch));
        // Focus moves to the mode button before Back and Escape, so the keys reach the button
        // instead of the text box.
        DXControl.FocusControl = scene.ChatTextBox.ChatModeButton; scene.KeyDown(new KeyEventArgs(Keys.Back)); scene.KeyDown(new KeyEventArgs(Keys.Escape));
        Assert.Equal("ab", input.Text); Assert.Same(scene.ChatTextBox.ChatModeButton, DXControl.FocusControl); // keys on a button leave the chat input alone

        peer.Deliver(new S.ChatMessage { Text = "Tester: hi", Type = MessageType.Normal });
        peer.Deliver(new S.ChatMessage { Text = "to Bob: psst", Type = MessageType.WhisperOut });
        peer.Deliver(new S.ChatMessage { Text = "Attack mode: Group", Type = MessageType.Hint });
        // Single also checks that exactly one tab has each name.
        var chat = Assert.Single(ChatTab.Tabs, t => t.Panel.Text == "Chat 1"); var system = Assert.Single(ChatTab.Tabs, t => t.Panel.Text == "System");
        // "Chat 1" shows the normal, whisper and hint messages, while "System" shows only the
        // hint.
        Assert.Equal(new[] { "Tester: hi", "to Bob: psst", "Attack mode: Group" }, chat.Shown);
        Assert.Equal(new[] { "Attack mode: Group" }, system.Shown);
        // Both tabs sit in the same tab control.
        Assert.Same(chat.CurrentTabControl, system.CurrentTabControl);
        // Twelve copies of a sentence make one message long enough to wrap onto many lines.
        peer.Deliver(new S.ChatMessage { Text = string.Concat(Enumerable.Repeat("Fair-play monitoring: this client reports game input counts. ", 12)), Type = MessageType.Hint });
        // The scroll range is longer than the message count because of the wrapped lines, and the
        // view sits at the bottom.
        Assert.True(chat.ScrollBar.MaxValue > chat.Shown.Count() && chat.ScrollBar.Value == chat.ScrollBar.MaxValue - chat.ScrollBar.VisibleSize && chat.ScrollBar.Value > 0);

        peer.Deliver(TestGame.Start()); peer.Deliver(new S.ChatMessage { Text = "again", Type = MessageType.Normal }); // a new game replaces this one
        // The tab showing the new message must belong to the new active scene.
        Assert.Contains(ChatTab.Tabs, t => t.HasAncestor(DXControl.ActiveScene) && t.Shown.Contains("again"));
    }

    [Fact]
    public void ObjectPacketsKeepTheMapObjects()
    {
        var (scene, peer) = TestGame.Enter();
        peer.Deliver(new S.ObjectMonster { ObjectID = 7, Name = "Hen", Location = new Point(32, 30) });
        // A second ObjectMonster with ID 7 updates the existing Hen instead of adding another.
        peer.Deliver(new S.ObjectMonster { ObjectID = 7, Name = "Hen", Location = new Point(33, 29) });
        peer.Deliver(new S.ObjectMonster { ObjectID = 8, Name = "Deer", Location = new Point(27, 31) });
        peer.Deliver(new S.ObjectMove { ObjectID = 7, Location = new Point(34, 29) });
        // A move for unknown ID 99 is ignored and creates no object.
        peer.Deliver(new S.ObjectMove { ObjectID = 99, Location = new Point(1, 1) });
        // Objects keep the order they were added, and the Hen shows its latest move.
        Assert.Equal(new[] { "Hen@34,29", "Deer@27,31" }, scene.MapControl.Objects.Select(o => $"{o.Name}@{o.CurrentLocation.X},{o.CurrentLocation.Y}"));
        Assert.All(scene.MapControl.Objects, o => Assert.Equal(ObjectType.Monster, o.Race));
        peer.Deliver(new S.ObjectRemove { ObjectID = 7 });
        // Removing ID 7 leaves only the Deer.
        Assert.Equal(8u, Assert.Single(scene.MapControl.Objects).ObjectID);
    }
}
