/*
 * Replaces the game scene's legacy main panel with an alternative HUD and keeps it in step with
 * the player every frame. The controller creates four painted canvases (player card, dock, shield
 * bar, harmful-effects bar) and a row of dock shortcut buttons. It registers these alongside
 * existing scene boxes in a keyed panel table. Layout places every panel from defaults or
 * per-character saved preferences, then clamps it to the screen. Layout also rebuilds the chat
 * panels and sizes the hotbars and belt to the dock. Process switches the HUD on or off when the
 * config flag or profile changes, re-runs Layout on resize, and repaints artwork only when the
 * displayed player values change. Drag and resize handlers write positions back to the preferences
 * object, which Process flushes.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Client.Controls;
using Client.Envir;
using Client.Models;
using Library;
using Library.Network.ClientPackets;

namespace Client.Scenes.Views
{
    public sealed class ClassicHudController : DXControl
    {
        /// <summary>
        /// The scene is both the data source for painting and the parent of every panel, so panels
        /// move and clip in scene coordinates rather than inside this 1x1 controller.
        /// </summary>
        private readonly GameScene scene;
        private readonly ObsidianCanvas player, dock, shield, harmful;
        private readonly DXControl attackRegion, petRegion, mailAlert, questAlert;
        /// <summary>
        /// Maps a layout key such as "dock", "map" or "chat0" to its control. The same keys index
        /// saved preference entries, so a key must stay stable for a saved position to apply again.
        /// </summary>
        private readonly Dictionary<string, DXControl> panels = new Dictionary<string, DXControl>();
        private readonly List<ObsidianButton> shortcuts = new List<ObsidianButton>();
        /// <summary>
        /// One chrome per chat tab control, created lazily by StyleChat and pruned once its tab
        /// control is disposed.
        /// </summary>
        private readonly Dictionary<DXTabControl, ObsidianChatChrome> chatChrome = new Dictionary<DXTabControl, ObsidianChatChrome>();
        private ClassicHudPreferences preferences;
        private Size screen;
        private DateTime nextRefresh;
        /// <summary>
        /// profile identifies the character, realm and scene size whose preferences are loaded.
        /// drawKey is the last value string the canvases were painted from.
        /// </summary>
        private string profile = "", drawKey = "";
        /// <summary>
        /// active mirrors the enabled config flag once Process has applied it. applying is true
        /// only while Layout runs, so the move and resize handlers can ignore Layout's own changes.
        /// </summary>
        private bool active, applying;
        public bool Editing { get; private set; }
        public AdventureJournalDialog Journal { get; }
        public IReadOnlyDictionary<string, DXControl> Panels => panels;
        /// <summary>
        /// Built fresh on each read, so callers get the dock's current placement and size.
        /// </summary>
        public Rectangle DockBounds => new Rectangle(dock.Location, dock.Size);

        /// <summary>
        /// The controller itself is a 1x1 pass-through non-control. Everything visible is parented
        /// to the scene, and the canvases stay hidden until Process enables the HUD.
        /// </summary>
        public ClassicHudController(GameScene game)
        {
            scene = game; Parent = game; IsControl = false; PassThrough = true; Size = new Size(1, 1);
            player = Panel("player", new Size(270, 128), PaintPlayer);
            dock = Panel("dock", new Size(728, 116), PaintDock);
            shield = Panel("shield", new Size(244, 25), PaintShield);
            harmful = Panel("harmful", new Size(250, 51), PaintHarmful);
            Journal = new AdventureJournalDialog { Parent = scene, Visible = false };
            IconButton("person", "Character", () => scene.CharacterBox.Visible = !scene.CharacterBox.Visible);
            IconButton("bag", "Inventory", () => scene.InventoryBox.Visible = !scene.InventoryBox.Visible);
            IconButton("magic", "Skills", () => scene.MagicBox.Visible = !scene.MagicBox.Visible);
            var quest = IconButton("book", "Quest log", () => scene.QuestBox.Visible = !scene.QuestBox.Visible);
            var mail = IconButton("mail", "Mail", () => scene.CommunicationBox.Visible = !scene.CommunicationBox.Visible);
            questAlert = new DXControl { Parent = quest, DrawTexture = true, BackColour = Color.Goldenrod, Size = new Size(5, 5), Location = new Point(23, 3), IsControl = false, Visible = false };
            mailAlert = new DXControl { Parent = mail, DrawTexture = true, BackColour = Color.IndianRed, Size = new Size(5, 5), Location = new Point(23, 3), IsControl = false, Visible = false };
            IconButton("swords", "Group", () => scene.GroupBox.Visible = !scene.GroupBox.Visible);
            IconButton("map", "Adventure Journal", OpenJournal);
            IconButton("paw", "Companion", () => scene.CompanionBox.Visible = !scene.CompanionBox.Visible);
            IconButton("coin", "GameGold shop", () => scene.GameStoreBox.Visible = !scene.GameStoreBox.Visible);
            IconButton("menu", "All game windows", () => scene.MenuBox.Visible = !scene.MenuBox.Visible);
            IconButton("gear", "Options", () => scene.ConfigBox.Visible = !scene.ConfigBox.Visible);
            attackRegion = new DXControl { Parent = dock, Size = new Size(108, 17), Location = new Point(10, 132), Hint = "Change attack mode", DrawTexture = false };
            petRegion = new DXControl { Parent = dock, Size = new Size(108, 17), Hint = "Change pet mode", DrawTexture = false };
            // Each left click advances the mode by one and wraps modulo 5 (4 becomes 0), then
            // sends the new value to the server. Observers and a scene without a user are ignored.
            attackRegion.MouseClick += (o, e) => { if (e.Button == MouseButtons.Left && !scene.Observer && scene.User != null) { scene.User.AttackMode = (AttackMode)(((byte)scene.User.AttackMode + 1) % 5); CEnvir.Enqueue(new ChangeAttackMode { Mode = scene.User.AttackMode }); } };
            petRegion.MouseClick += (o, e) => { if (e.Button == MouseButtons.Left && !scene.Observer && scene.User != null) { scene.User.PetMode = (PetMode)(((byte)scene.User.PetMode + 1) % 5); CEnvir.Enqueue(new ChangePetMode { Mode = scene.User.PetMode }); } };
            // Existing scene boxes join the panel table so Layout, edit mode and the clamp pass in
            // Process treat them like the painted panels. A null box is skipped by Register.
            Register("skills", scene.MagicBarBox); Register("belt", scene.BeltBox); Register("items2", scene.ItemHotbar2); Register("items3", scene.ItemHotbar3); Register("map", scene.MiniMapBox); Register("target", scene.MonsterBox); Register("objectives", scene.QuestTrackerBox); Register("buffs", scene.BuffBox); Register("group", scene.GroupHealthBox);
        }
        /// <summary>
        /// Every shortcut is parented to the dock and kept in creation order, because Layout spaces
        /// the buttons evenly by their index in this list.
        /// </summary>
        private ObsidianButton IconButton(string icon, string hint, Action action)
        {
            var button = new ObsidianButton { Parent = dock, Symbol = icon, Quiet = true, Size = new Size(32, 27), Hint = hint };
            // A null event argument also triggers the action, so code can raise the click without
            // a real mouse button.
            button.MouseClick += (_, e) => { if (e == null || e.Button == MouseButtons.Left) action(); };
            shortcuts.Add(button);
            return button;
        }
        private ObsidianCanvas Panel(string key, Size size, Action<Graphics, Size> paint)
        { var c = new ObsidianCanvas { Parent = scene, Size = size, Visible = false, IsControl = true, PassThrough = false, Paint = paint }; Register(key, c); return c; }
        /// <summary>
        /// The handlers are never unhooked. The check that the table still maps this key to this
        /// control therefore stops a replaced control, such as an old chat panel, from writing
        /// under a reused key.
        /// </summary>
        private void Register(string key, DXControl c)
        {
            if (c == null) return; panels[key] = c;
            // Only user drags are saved (IsMoving while not inside Layout), and the stored point
            // is clamped to the scene first. Moving the dock re-runs Layout because the bars,
            // shields and default chat positions are derived from it.
            c.LocationChanged += (_, _) => { if (active && !applying && c.IsMoving && panels.GetValueOrDefault(key) == c) { preferences?.Save(key, ClassicUiTheme.Clamp(c.Location, c.Size, scene.Size), false, c.Size); if (key == "dock") Layout(false); } };
            // A size is saved only for chat panels being resized by the user or by one of their
            // tabs. Any other size change just triggers a relayout.
            c.SizeChanged += (_, _) => { if (active && !applying && panels.GetValueOrDefault(key) == c) { if (key.StartsWith("chat") && (c.IsResizing || c.Controls.OfType<ChatTab>().Any(t => t.IsResizing))) preferences?.Save(key, c.Location, false, c.Size); Layout(false); } };
        }
        public void OpenJournal()
        { Journal.Visible = !Journal.Visible; if (Journal.Visible) { Journal.BringToFront(); Journal.SelectSection("journey"); } }
        public void ToggleEditing()
        {
            Editing = !Editing;
            // The skill bar and belt never become movable, since Layout always places them
            // directly from the dock's position.
            foreach (KeyValuePair<string, DXControl> entry in panels) entry.Value.Movable = Editing && entry.Key != "skills" && entry.Key != "belt";
            scene.ReceiveChat(Editing ? "HUD layout unlocked. Drag panels, then choose Edit HUD layout again to lock them." : "HUD layout locked.", MessageType.Hint);
        }
        public void ResetLayout()
        { preferences?.Reset(); Layout(true); scene.ReceiveChat("Obsidian layout reset for this character and resolution.", MessageType.Hint); }
        /// <summary>
        /// The default point is replaced by the saved entry unless reset is true. The result is
        /// clamped to the scene, and Movable is reapplied so edit mode holds after a relayout.
        /// </summary>
        private void Position(string key, Point p, bool reset)
        {
            if (!panels.TryGetValue(key, out DXControl c) || c.IsDisposed) return;
            if (!reset && (preferences?.Entries.TryGetValue(key, out ClassicHudPreferences.Entry e) ?? false)) p = new Point(e.X, e.Y);
            c.Location = ClassicUiTheme.Clamp(p, c.Size, scene.Size);
            c.Movable = Editing && key != "skills" && key != "belt";
        }
        /// <summary>
        /// The applying flag both stops re-entry and silences the handlers from Register while
        /// panels are moved here. It is cleared in finally so an exception cannot leave the HUD
        /// frozen.
        /// </summary>
        public void Layout(bool reset = false)
        {
            if (!active || applying) return; applying = true;
            try
            {
                screen = scene.Size;
                // A second skill row adds 42 pixels, which pushes the belt and shortcut row down
                // and makes the dock taller.
                int second = scene.MagicBarBox.HasObsidianSecondRow ? 42 : 0;
                // The dock is at most 860 wide and keeps 12 pixels each side on narrower screens.
                // By default it is centred 13 pixels above the bottom: on 1280x720 with one row it
                // is 860x154 at (210, 553).
                dock.Size = new Size(Math.Min(860, screen.Width - 24), 154 + second); Position("player", new Point(22, 22), reset); Position("dock", new Point((screen.Width - dock.Size.Width) / 2, screen.Height - dock.Size.Height - 13), reset);
                // The hotbar band is the dock width minus 135 pixels at each side for the life and
                // mana areas. For an 860-wide dock that is 590 pixels starting 135 pixels in.
                int hotbar = dock.Size.Width - 270, x = dock.Location.X + 135;
                scene.MagicBarBox.ApplyObsidianLayout(hotbar); scene.MagicBarBox.Location = new Point(x, dock.Location.Y + 12);
                scene.BeltBox.ApplyObsidianLayout(hotbar); scene.BeltBox.Location = new Point(x, dock.Location.Y + 57 + second);
                // The 11 shortcuts are spread across the band minus one button width. With a 590
                // band, button i sits at 135 + i*558/10, so the last ends exactly at the band's
                // right edge (693 + 32 = 725).
                for (int i = 0; i < shortcuts.Count; i++) shortcuts[i].Location = new Point(135 + i * (hotbar - 32) / (shortcuts.Count - 1), 93 + second);
                petRegion.Location = new Point(dock.Size.Width - 118, 132);
                // Moves the dock to just before whichever of the skill bar and belt comes first in
                // the scene's child list. The child cache is then invalidated so the new order
                // takes effect.
                int first = Math.Min(scene.Controls.IndexOf(scene.MagicBarBox), scene.Controls.IndexOf(scene.BeltBox));
                if (scene.Controls.IndexOf(dock) > first) { scene.Controls.Remove(dock); scene.Controls.Insert(first, dock); scene.InvalidateChildCache(); }
                Position("shield", new Point(dock.Location.X + (dock.Size.Width - shield.Size.Width) / 2, dock.Location.Y - 28), reset); Position("harmful", new Point(dock.Location.X + (dock.Size.Width - harmful.Size.Width) / 2, dock.Location.Y - 88), reset);
                scene.MiniMapBox.ApplyObsidianStyle(); Position("map", new Point(screen.Width - scene.MiniMapBox.Size.Width - 22, 22), reset);
                // On screens at least 1400 wide the target box sits at the top, left of the
                // minimap. Narrower screens drop it to just above the dock, bounded between 22 and
                // 200.
                scene.MonsterBox.ApplyObsidianStyle(); Position("target", new Point(scene.MiniMapBox.Location.X - scene.MonsterBox.Size.Width - 18, screen.Width >= 1400 ? 22 : Math.Max(22, Math.Min(200, dock.Location.Y - scene.MonsterBox.Size.Height - 12))), reset);
                scene.BuffBox.ApplyObsidianStyle(); Position("buffs", new Point(24, 154), reset);
                scene.GroupHealthBox.ApplyObsidianStyle(); Position("group", new Point(24, screen.Height < 700 ? 171 : 211), reset);
                scene.QuestTrackerBox.ApplyObsidianStyle(); Position("objectives", new Point(screen.Width - scene.QuestTrackerBox.Size.Width - 22, scene.MiniMapBox.Location.Y + scene.MiniMapBox.Size.Height + 18), reset);
                var hotbars = new[] { scene.ItemHotbar2, scene.ItemHotbar3 }; string[] keys = { "items2", "items3" };
                // Both extra item hotbars are 340 wide, right-aligned 10 pixels inside the dock,
                // and stacked 35 pixels apart: items2 at dock top minus 68, items3 at minus 103.
                for (int i = 0; i < 2; i++) { hotbars[i].ApplyObsidianLayout(340); Position(keys[i], new Point(dock.Location.X + dock.Size.Width - 350, dock.Location.Y - 68 - i * 35), reset); }
                AddDefaultChannels();
                // If every tab is marked hidden, all are unhidden so at least one chat channel
                // stays visible.
                if (ChatTab.Tabs.Count > 0 && ChatTab.Tabs.All(t => t.Panel.HideTabCheckBox.Checked)) foreach (var tab in ChatTab.Tabs) tab.Panel.HideTabCheckBox.Checked = false;
                // Chat panels are the distinct live parents of all tabs. Registered chat keys
                // whose control is no longer among them are removed before keys are reassigned by
                // index.
                var chats = ChatTab.Tabs.Select(t => t.Parent).Where(c => c != null && !c.IsDisposed).Distinct().ToArray();
                foreach (string key in panels.Keys.Where(k => k.StartsWith("chat", StringComparison.Ordinal) && !chats.Contains(panels[k])).ToArray()) panels.Remove(key);
                for (int i = 0; i < chats.Length; i++)
                {
                    // Keys follow the panel order, so a panel is re-registered and styled only
                    // when its index maps to a different control than before.
                    var c = chats[i]; string key = "chat" + i; if (!panels.TryGetValue(key, out var existing) || existing != c) { Register(key, c); StyleChat(c); }
                    // Moves the chrome canvas to child index 0 of the chat panel so it comes
                    // before the tabs in the child list.
                    var chrome = c.Controls.OfType<ObsidianCanvas>().FirstOrDefault(); if (chrome != null && c.Controls[0] != chrome) { c.Controls.Remove(chrome); c.Controls.Insert(0, chrome); c.InvalidateChildCache(); }
                    // The default size scales with the screen: 440, 400 or 340 wide for widths of
                    // at least 1400, 1100 to 1399, or under 1100, and 244 or 216 high depending on
                    // a 900-pixel height.
                    var saved = preferences?.Entries.GetValueOrDefault(key); Size size = new Size(screen.Width >= 1400 ? 440 : screen.Width < 1100 ? 340 : 400, screen.Height >= 900 ? 244 : 216);
                    // A saved size wins. Without one, a current size of at least 320x157 is kept,
                    // so the user's pre-HUD chat size survives.
                    if (!reset && saved?.Width > 0) size = new Size(saved.Width, saved.Height);
                    else if (!reset && c.Size.Width >= 320 && c.Size.Height > 156) size = c.Size;
                    // Panels stack upward from the dock with 10-pixel gaps: with the dock at y 553
                    // and height 216, chat0 sits at y 324 and chat1 at y 98.
                    Point location = new Point(24, dock.Location.Y - size.Height - 13 - i * (size.Height + 10));
                    var group = new Rectangle(scene.GroupHealthBox.Location, scene.GroupHealthBox.Size);
                    // Keep the group-health position untouched, but give auto-seeded
                    // chat clear room below it or at the screen's right edge.
                    if (i == 0 && saved == null && scene.GroupHealthBox.Members.Count > 0
                        && new Rectangle(location, size).IntersectsWith(group))
                    {
                        // This is the free height between the group box and the dock, keeping 23
                        // pixels of margin. If it is at least 120 the chat shrinks to fit there.
                        // Otherwise it moves to a 250-wide column at the right edge, when that
                        // much room exists.
                        int below = dock.Location.Y - group.Bottom - 23;
                        if (below >= 120)
                        {
                            size.Height = Math.Min(size.Height, below);
                            location.Y = dock.Location.Y - size.Height - 13;
                        }
                        else if (screen.Width - group.Right - 24 >= 250)
                        {
                            size.Width = 250;
                            // The right-edge column is capped by the space between the minimap's
                            // display area and the dock, but never drops below 110 high.
                            size.Height = Math.Max(110, Math.Min(size.Height, dock.Location.Y - scene.MiniMapBox.DisplayArea.Bottom - 23));
                            location = new Point(screen.Width - size.Width - 24, dock.Location.Y - size.Height - 13);
                        }
                    }
                    // Every chat panel ends up at least 250x110 and no larger than the screen
                    // minus 24 by 32 pixels.
                    size = new Size(Math.Clamp(size.Width, 250, screen.Width - 24), Math.Clamp(size.Height, 110, screen.Height - 32));
                    // Position still lets a saved location override the computed one, so the
                    // overlap adjustment only affects unsaved panels.
                    c.Size = size; Position(key, location, reset); chatChrome[(DXTabControl)c].SetEnabled(true);
                }
                // Tabs may live in separate channel panels; keep typing attached to one
                // of them, falling back to the first.
                if (chats.Length > 0 && (scene.ChatTextBox.ObsidianHost == null || scene.ChatTextBox.ObsidianHost.IsDisposed || !chats.Contains(scene.ChatTextBox.ObsidianHost))) scene.ChatTextBox.AttachTo((DXTabControl)chats[0]);
                // The inventory is reset when asked or when it sits within 100 pixels of the right
                // edge. Wide screens use a right margin of 8% of the width, so a 1600-wide screen
                // leaves 128 pixels.
                scene.InventoryBox.ApplyObsidianLayout();
                if (reset || scene.InventoryBox.Location.X > screen.Width - 100) scene.InventoryBox.Location = new Point(Math.Max(0, screen.Width - scene.InventoryBox.Size.Width - (screen.Width >= 1400 ? (int)(screen.Width * .08) : 22)), Math.Min(screen.Width >= 1400 ? 130 : 111, Math.Max(0, screen.Height - scene.InventoryBox.Size.Height - 16)));
                scene.InventoryBox.Location = ClassicUiTheme.Clamp(scene.InventoryBox.Location, scene.InventoryBox.Size, screen);
                Journal.FitToScreen(screen, reset);
            }
            finally { applying = false; }
        }
        /// <summary>
        /// The type test means a chat host that is not a tab control gets no chrome.
        /// </summary>
        private void StyleChat(DXControl c)
        {
            if (c is DXTabControl tabs && !chatChrome.ContainsKey(tabs)) chatChrome[tabs] = new ObsidianChatChrome(tabs);
            foreach (var disposed in chatChrome.Keys.Where(k => k.IsDisposed).ToArray()) chatChrome.Remove(disposed);
        }
        private void PaintPlayer(Graphics g, Size s)
        {
            // Painting needs the user. Without one the canvas draws nothing for that pass.
            var u = scene.User; if (u == null) return;
            ObsidianDrawing.Gradient(g, new Rectangle(Point.Empty, s), Color.FromArgb(238, 11, 12, 11), Color.FromArgb(0, 11, 12, 11), true);
            // The hexagonal outline frames the level number drawn inside it on the next line.
            using (var p = new Pen(Color.FromArgb(140, 117, 74))) g.DrawPolygon(p, new Point[] { new Point(10, 18), new Point(29, 12), new Point(48, 18), new Point(48, 54), new Point(29, 62), new Point(10, 54) });
            ObsidianDrawing.TextAt(g, u.Level.ToString(), new Rectangle(10, 27, 38, 30), ObsidianDrawing.Gold, 19, true, true); ObsidianDrawing.TextAt(g, u.Name, new Rectangle(61, 10, s.Width - 65, 28), ObsidianDrawing.Gold, 21, true);
            ObsidianDrawing.TextAt(g, $"{u.Class}  ·  Rebirth {u.Stats[Stat.Reincarnation]}", new Rectangle(61, 41, s.Width - 64, 18), ObsidianDrawing.Text, 11);
            ObsidianDrawing.TextAt(g, CEnvir.SeasonalRealm ? "SEASONAL REALM" : "NORMAL REALM", new Rectangle(61, 65, s.Width - 64, 16), Color.FromArgb(193, 174, 131), 10); ObsidianDrawing.TextAt(g, "DC " + u.Stats.GetFormat(Stat.MinDC) + "   AC " + u.Stats.GetFormat(Stat.MinAC), new Rectangle(12, 94, s.Width - 20, 17), ObsidianDrawing.Muted, 10);
            ObsidianDrawing.TextAt(g, $"MR {u.Stats.GetFormat(Stat.MinMR)}   CP {u.GetCurrency(CurrencyType.CharacterPoints)?.Amount ?? 0:N0}", new Rectangle(12, 110, s.Width - 20, 17), ObsidianDrawing.Muted, 10);
        }
        private void PaintDock(Graphics g, Size s)
        {
            // The frame is drawn even with no user, so the dock background shows on the selection
            // screen.
            ObsidianDrawing.Frame(g, new Rectangle(Point.Empty, s), 30); var u = scene.User; if (u == null) return;
            // Draws one resource gauge at horizontal offset x, either as an orb or as a flat bar
            // depending on config. The fill fraction is value/max, or 0 when the maximum is 0.
            void Resource(bool mana, int x)
            {
                int value = mana ? u.CurrentMP : u.CurrentHP, max = u.Stats[mana ? Stat.MaxMP : Stat.MaxHP];
                if (Config.ObsidianResourceOrbs)
                    ObsidianDrawing.Orb(g, new Rectangle(x, 7, 104, 104), max > 0 ? value / (double)max : 0, mana);
                else
                {
                    ObsidianDrawing.Gradient(g, new Rectangle(x, 47, 104, 24), Color.FromArgb(35, 25, 20), Color.FromArgb(15, 14, 13), false);
                    ObsidianDrawing.Progress(g, new Rectangle(x + 1, 48, 102, 22), max > 0 ? value / (double)max : 0, mana ? Color.FromArgb(45, 95, 155) : Color.FromArgb(163, 41, 35));
                }
                // The font starts at 13 and shrinks one point at a time until the text fits in 99
                // pixels or reaches 9, so long numbers like 1,234,567/1,234,567 shrink before they
                // overflow.
                string t = $"{value:N0}/{max:N0}"; float fs = 13; while (fs > 9 && g.MeasureString(t, ObsidianDrawing.CachedFont(fs)).Width > 99) fs--;
                var numbers = new Rectangle(x, Config.ObsidianResourceOrbs ? 63 : 49, 104, 23);
                // The black copy offset by one pixel acts as a drop shadow behind the white text.
                ObsidianDrawing.TextAt(g, t, new Rectangle(numbers.X + 1, numbers.Y + 1, numbers.Width, numbers.Height), Color.Black, fs, false, true); ObsidianDrawing.TextAt(g, t, numbers, Color.White, fs, false, true);
                ObsidianDrawing.TextAt(g, mana ? "MANA" : "LIFE", new Rectangle(x, 115, 104, 17), ObsidianDrawing.Gold, 10, false, true); ObsidianDrawing.TextAt(g, mana ? $"Pets: {u.PetMode}" : u.AttackMode.ToString(), new Rectangle(x - 2, 132, 108, 16), ObsidianDrawing.Muted, 9, false, true);
            }
            // Life is 12 pixels from the left edge and mana ends 12 pixels from the right (width -
            // 116 + 104). These offsets line up with the attack and pet click regions beneath
            // them.
            Resource(false, 12); Resource(true, s.Width - 116);
            double e = u.MaxExperience > 0 ? (double)(u.Experience / u.MaxExperience) : 0; int tw = s.Width - 270;
            // The experience bar spans the same 135-pixel-inset band as the hotbars, near the
            // dock's bottom edge.
            ObsidianDrawing.Progress(g, new Rectangle(135, s.Height - 23, tw, 3), e, Color.FromArgb(199, 172, 103));
            ObsidianDrawing.TextAt(g, $"LEVEL {u.Level}   {Math.Clamp(e, 0, 1):P0}", new Rectangle(135, s.Height - 16, tw, 13), ObsidianDrawing.Muted, 9, false, false, true);
        }
        private void PaintShield(Graphics g, Size s)
        {
            var u = scene.User; if (u == null) return;
            ObsidianDrawing.Fill(g, new Rectangle(Point.Empty, s), Color.FromArgb(238, 16, 21, 22));
            using (var pen = new Pen(Color.FromArgb(104, 119, 123))) g.DrawRectangle(pen, 0, 0, s.Width - 1, s.Height - 1);
            // The shield value comes from the first superior magic shield buff's stats, or 0 when
            // there is no such buff or it has no stats.
            ObsidianDrawing.Icon(g, "shield", new Rectangle(9, 6, 12, 12), Color.LightSteelBlue); int value = u.Buffs.FirstOrDefault(b => b.Type == BuffType.SuperiorMagicShield)?.Stats?[Stat.SuperiorMagicShield] ?? 0;
            // A positive shield value is shown in place of focus points. Otherwise the bar shows
            // focus against its maximum.
            string label = value > 0 ? $"SUPERIOR SHIELD   {value:N0} / {u.MaximumSuperiorMagicShield:N0}" : $"FOCUS  {u.CurrentFP:N0} / {u.Stats[Stat.MaximumFocusPoint]:N0}";
            ObsidianDrawing.TextAt(g, label, new Rectangle(28, 6, s.Width - 32, 17), Color.FromArgb(207, 226, 231), 10);
        }
        private void PaintHarmful(Graphics g, Size s)
        {
            var u = scene.User; if (u == null) return;
            ObsidianDrawing.Fill(g, new Rectangle(Point.Empty, s), Color.FromArgb(238, 33, 18, 16));
            using (var pen = new Pen(Color.FromArgb(121, 84, 68))) g.DrawRectangle(pen, 0, 0, s.Width - 1, s.Height - 1);
            ObsidianDrawing.Icon(g, "drop", new Rectangle(10, 9, 14, 14), Color.FromArgb(235, 172, 136));
            // Each set poison flag except None becomes an upper-case label. The Green flag is
            // shown as POISONED.
            var poisons = Enum.GetValues<PoisonType>().Where(p => p != PoisonType.None && (u.Poison & p) != 0).Select(p => p == PoisonType.Green ? "POISONED" : p.ToString().ToUpperInvariant()).ToArray();
            var debuffs = u.Buffs.Where(b => PlayerDebuffDialog.IsDebuff(b.Type)).ToArray();
            string title = string.Join(" · ", poisons.Concat(debuffs.Select(b => b.Type.ToString())));
            ObsidianDrawing.TextAt(g, title, new Rectangle(33, 8, s.Width - 44, 16), Color.FromArgb(235, 172, 136), 11);
            // Green is checked before Red, so with both set the regeneration message is shown.
            string detail = u.Poison.HasFlag(PoisonType.Green) ? "Regeneration suppressed" : u.Poison.HasFlag(PoisonType.Red) ? "Defences weakened" : "Hostile effects active";
            // Appends the shortest remaining debuff time in whole seconds.
            if (debuffs.Length > 0) detail += $" · {debuffs.Min(b => b.RemainingTime).TotalSeconds:0}s";
            ObsidianDrawing.TextAt(g, detail, new Rectangle(33, 28, s.Width - 44, 18), Color.FromArgb(198, 169, 154), 11);
            // The hint is refreshed on each repaint, so hovering shows the same text even when the
            // bar truncates it.
            harmful.Hint = title + "\n" + detail;
        }
        public override void Process()
        {
            base.Process(); if (scene.IsDisposed) return;
            // The profile key changes with character name, realm or scene size. Each change loads
            // a separate preference set, so layouts are kept per character and resolution.
            bool enabled = Config.ClassicHudEnabled; string key = scene.User?.Name + ":" + CEnvir.SeasonalRealm + ":" + scene.Size;
            if (active != enabled || profile != key)
            {
                // Pending changes for the previous profile are flushed before the new preferences
                // replace them. With no user, the name "selection" is used.
                preferences?.Flush(true); active = enabled; profile = key; preferences = new ClassicHudPreferences(scene.User?.Name ?? "selection", CEnvir.SeasonalRealm, scene.Size);
                scene.MainPanel.Visible = !enabled; dock.Visible = player.Visible = enabled;
                if (enabled)
                {
                    // Merge separate chat panels into the first one unless a saved
                    // chat layout already exists.
                    AddDefaultChannels(); var chats = ChatTab.Tabs.Select(t => t.Parent).Where(c => c != null && !c.IsDisposed).Distinct().ToArray();
                    // When several chat panels exist and no chat layout is saved, every tab moves
                    // into the first panel and the emptied panels are disposed.
                    if (chats.Length > 1 && !preferences.Entries.ContainsKey("chat0")) { foreach (var t in ChatTab.Tabs.ToArray()) { t.Parent = chats[0]; t.Panel.HideTabCheckBox.Checked = false; } foreach (var extra in chats.Skip(1)) if (!extra.IsDisposed) extra.Dispose(); }
                    var tabs = ChatTab.Tabs.ToArray();
                    if (tabs.Length > 0)
                    {
                        if (tabs.All(t => t.Panel.HideTabCheckBox.Checked)) foreach (var tab in tabs) tab.Panel.HideTabCheckBox.Checked = false;
                        // Ensures the host shows a tab, using the first one when none is selected.
                        var host = tabs[0].CurrentTabControl; if (host.SelectedTab == null) host.SelectedTab = tabs[0];
                    }
                    scene.MagicBarBox.Visible = scene.BeltBox.Visible = true; scene.MagicBarBox.Opacity = 1F;
                    // A profile with no saved entries is laid out with reset, so stale positions
                    // from the legacy HUD are not kept.
                    Layout(preferences.Entries.Count == 0);
                }
                else { foreach (var chrome in chatChrome.Values) chrome.SetEnabled(false); scene.ChatTextBox.RestoreNativeStyle(); shield.Visible = harmful.Visible = false; scene.MagicBarBox.ObsidianChrome = false; scene.MagicBarBox.ApplyFrameStyle(); scene.BeltBox.RestoreNativeStyle(); scene.MiniMapBox.RestoreNativeStyle(); scene.BuffBox.ObsidianChrome = false; scene.GroupHealthBox.ObsidianChrome = false; scene.DebuffBox.RefreshStatuses(); scene.RestoreLegacyHudLocations(); }
            }
            if (!active) return;
            // Layout re-runs on a resolution change or when a tab has moved to a parent not in the
            // panel table. The rest of this method is throttled to once per 100 ms.
            preferences?.Flush(false); if (screen != scene.Size || ChatTab.Tabs.Any(t => !panels.Values.Contains(t.Parent))) Layout(); if (CEnvir.Now < nextRefresh) return; nextRefresh = CEnvir.Now.AddMilliseconds(100);
            scene.CharacterBox.ApplyObsidianStyle(); scene.MagicBox.ApplyObsidianStyle(); scene.MenuBox.ApplyObsidianStyle(); foreach (var chrome in chatChrome.Values) chrome.Refresh(); var u = scene.User; if (u?.Stats == null) return;
            mailAlert.Visible = scene.MainPanel.NewMailIcon.Visible; questAlert.Visible = scene.MainPanel.CompletedQuestIcon.Visible || scene.MainPanel.AvailableQuestIcon.Visible;
            // Concatenates every value the canvases display. Buff remaining time is truncated to
            // whole seconds, so ticking buffs force at most one repaint per second.
            string artwork = $"{u.Name}:{u.Level}:{u.CurrentHP}:{u.CurrentMP}:{u.CurrentFP}:{u.Stats}:{u.Experience}:{u.AttackMode}:{u.PetMode}:{u.GetCurrency(CurrencyType.CharacterPoints)?.Amount}:{Config.ObsidianResourceOrbs}:{u.Poison}:" + string.Join(";", u.Buffs.Select(b => $"{b.Type}/{b.Stats?[Stat.SuperiorMagicShield]}/{(int)b.RemainingTime.TotalSeconds}"));
            if (drawKey != artwork) { drawKey = artwork; player.InvalidateArtwork(); dock.InvalidateArtwork(); shield.InvalidateArtwork(); harmful.InvalidateArtwork(); }
            // The shield bar shows when either a superior shield buff is active or the character
            // has any focus capacity. The harmful bar shows for any poison or debuff.
            bool shieldBuff = u.Buffs.Any(b => b.Type == BuffType.SuperiorMagicShield); shield.Visible = shieldBuff || u.Stats[Stat.MaximumFocusPoint] > 0; harmful.Visible = u.Poison != PoisonType.None || u.Buffs.Any(b => PlayerDebuffDialog.IsDebuff(b.Type));
            scene.DebuffBox.Visible = false; scene.BuffBox.Visible = scene.BuffBox.IconCount > 0; scene.GroupHealthBox.Visible = scene.GroupHealthBox.Members.Count > 0;
            // Panels are re-clamped each tick so a scene resize or size change cannot leave them
            // off-screen. A panel being dragged is skipped so the drag is not fought.
            foreach (var c in panels.Values) if (!c.IsDisposed && c.Visible && !c.IsMoving) c.Location = ClassicUiTheme.Clamp(c.Location, c.Size, scene.Size);
        }
        public void RefreshTextSize()
        {
            // Clearing drawKey means the next Process tick sees a changed value string even if no
            // player value changed.
            drawKey = ""; player.InvalidateArtwork(); dock.InvalidateArtwork(); shield.InvalidateArtwork(); harmful.InvalidateArtwork();
            Journal.RefreshTextSize(); foreach (var tab in ChatTab.Tabs) tab.UpdateColours(); foreach (var chrome in chatChrome.Values) chrome.Layout();
        }
        private void AddDefaultChannels()
        {
            // Only acts on the untouched default pair, a tab starting "Chat " followed by
            // "System". Renaming the first tab to "Local" then stops it from running again on the
            // same tabs.
            var tabs = ChatTab.Tabs.ToArray(); if (tabs.Length != 2 || !tabs[0].Panel.Text.StartsWith("Chat ", StringComparison.Ordinal) || tabs[1].Panel.Text != "System") return;
            var host = tabs[0].CurrentTabControl; tabs[0].Panel.Text = "Local"; tabs[0].Panel.GuildCheckBox.Checked = tabs[0].Panel.GroupCheckBox.Checked = tabs[0].Panel.FadeOutCheckBox.Checked = tabs[1].Panel.CleanUpCheckBox.Checked = tabs[1].Panel.FadeOutCheckBox.Checked = tabs[1].Panel.ReverseListCheckBox.Checked = false;
            foreach (string name in new[] { "Guild", "Group" })
            {
                // AddNewTab creates the tab inside its own new panel. The tab is moved into the
                // existing host and that panel is disposed.
                var added = scene.ChatOptionsBox.AddNewTab(null); var panel = added.Parent; added.Parent = host; panel.Dispose();
                // All channel filters are cleared so each new tab shows only its own channel,
                // enabled just below.
                foreach (var box in new[] { added.Panel.LocalCheckBox, added.Panel.WhisperCheckBox, added.Panel.GroupCheckBox, added.Panel.GuildCheckBox, added.Panel.ShoutCheckBox, added.Panel.GlobalCheckBox, added.Panel.ObserverCheckBox, added.Panel.HintCheckBox, added.Panel.SystemCheckBox, added.Panel.GainsCheckBox }) box.Checked = false;
                if (name == "Guild") added.Panel.GuildCheckBox.Checked = true; else added.Panel.GroupCheckBox.Checked = true; added.Panel.Text = name; added.Panel.HideTabCheckBox.Checked = false;
            }
            // Buttons are sorted by the fixed order Local, Guild, Group, System. A label not in
            // that list gets index -1 and sorts first.
            host.TabButtons.Sort((a, b) => Array.IndexOf(new[] { "Local", "Guild", "Group", "System" }, a.Label.Text).CompareTo(Array.IndexOf(new[] { "Local", "Guild", "Group", "System" }, b.Label.Text))); host.TabsChanged();
        }
        protected override void Dispose(bool disposing)
        {
            // Only controls this class created are disposed. The registered scene boxes are
            // dropped from the table but left to the scene.
            if (disposing) { preferences?.Flush(true); foreach (var c in new DXControl[] { player, dock, shield, harmful, Journal }) if (!c.IsDisposed) c.Dispose(); panels.Clear(); }
            base.Dispose(disposing);
        }
    }
}
