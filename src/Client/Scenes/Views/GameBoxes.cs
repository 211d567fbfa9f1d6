/*
 * Defines the game's windows and HUD pieces. GameWindow is their base: it parents to the game
 * scene, sizes the client area, starts hidden and centred horizontally at y 120, and can swap its
 * native title bar for an Obsidian frame, moving its own controls and growing by the header
 * height. Most boxes build labels or buttons in their constructors and refresh them from the
 * current user either every Process tick or when their visibility changes. MenuBox toggles the
 * scene's windows, and ConfigBox writes each option straight to Config as it changes.
 */
using System.Drawing;
using System.Windows.Forms;
using Client.Controls;
using Client.Envir;
using Library;

namespace Client.Scenes.Views;

public class GameWindow : DXWindow
{
    /// <summary>
    /// Pixels added above the content while the Obsidian frame is shown.
    /// </summary>
    const int ObsidianHeader = 52;
    ObsidianCanvas art; ObsidianButton close;
    /// <summary>
    /// The window is centred on its parent; a parent 1024 wide and a window 300 wide give x = 362,
    /// and Math.Max keeps x at 0 when the window is wider.
    /// </summary>
    public GameWindow(string title, Size client) { Parent = GameScene.Game; TitleLabel.Text = title; SetClientSize(client); Visible = false; Location = new Point(Math.Max(0, (Parent.Size.Width - Size.Width) / 2), 120); }
    /// <summary>
    /// Creates a fixed-size label at an offset inside the client area.
    /// </summary>
    protected DXLabel Text(int x, int y, int w, int h) => new() { Parent = this, AutoSize = false, Location = new Point(ClientArea.X + x, ClientArea.Y + y), Size = new Size(w, h), IsControl = false };
    public void ApplyObsidianStyle()
    {
        // Already applied: returning here stops a second call from shifting the content twice.
        if (ObsidianChrome && art != null && art.Visible) return;
        // Content moves down only when the frame isn't already showing, so each switch shifts
        // exactly once.
        if (art?.Visible != true) Shift(ObsidianHeader);
        ObsidianChrome = true; TitleLabel.Visible = false;
        // The frame and close button are built on first use and reused afterwards.
        art ??= ObsidianWindowSkin.Frame(this, TitleLabel.Text, "ADVENTURER");
        close ??= ObsidianWindowSkin.Close(this, CloseButton);
        art.Visible = close.Visible = true; CloseButton.Visible = false;
        // The window has grown, so it is clamped back inside its parent.
        if (Parent != null) Location = ClassicUiTheme.Clamp(Location, Size, Parent.Size);
    }
    public virtual void RestoreNativeStyle()
    {
        // The flag is always cleared, but the shift and native chrome are undone only if the frame
        // was showing, so calling this first does nothing harmful.
        ObsidianChrome = false; if (art?.Visible != true) return;
        TitleLabel.Visible = CloseButton.Visible = DrawTexture = Border = true; art.Visible = close.Visible = false; Shift(-ObsidianHeader);
    }
    // The Obsidian header is taller than the native title bar: the box's own controls move below it.
    void Shift(int dy)
    {
        // Frame and title controls are skipped so only content moves; a negative dy moves it back
        // up and shrinks the window.
        foreach (var c in Controls.Where(c => c != art && c != close && c != TitleLabel && c != CloseButton)) c.Location = new Point(c.Location.X, c.Location.Y + dy);
        Size = new Size(Size.Width, Size.Height + dy);
    }
}

public sealed class MainPanel : DXControl
{
    readonly GameScene scene; readonly DXLabel status;
    public DXControl NewMailIcon { get; } = new() { Visible = false }; public DXControl CompletedQuestIcon { get; } = new() { Visible = false }; public DXControl AvailableQuestIcon { get; } = new() { Visible = false };
    public MainPanel(GameScene scene)
    {
        // The panel is 600 px wide and its height is DefaultHeight.
        this.scene = scene; Parent = scene; Size = new Size(600, DefaultHeight); DrawTexture = true; BackColour = Color.FromArgb(220, 24, 21, 17); Border = true;
        status = new DXLabel { Parent = this, Location = new Point(10, 1), IsControl = false, ForeColour = Color.Wheat };
        // The Menu button toggles the scene's MenuBox.
        var menu = new DXButton { Parent = this, Location = new Point(510, 0), Label = { Text = "Menu" } }; menu.MouseClick += (_, _) => scene.MenuBox.Visible = !scene.MenuBox.Visible;
    }
    /// <summary>
    /// Status text is rebuilt every tick from scene.User, with gold shown with thousands
    /// separators.
    /// </summary>
    public override void Process() { base.Process(); var u = scene.User; status.Text = $"{u.Name}  Lv {u.Level}   HP {u.CurrentHP}/{u.Stats[Stat.MaxHP]}   MP {u.CurrentMP}/{u.Stats[Stat.MaxMP]}   Gold {u.Gold.Amount:N0}"; }
}

public sealed class CharacterBox : GameWindow
{
    /// <summary>
    /// 25 equipment cells in a 5 by 5 grid, one per slot index.
    /// </summary>
    public DXItemCell[] Grid { get; } = new DXItemCell[25];
    public CharacterBox() : base("Character", new Size(260, 260))
    {
        var equipment = new DXItemGrid { GridType = GridType.Equipment, ItemGrid = GameScene.Game.Equipment };
        // Cell i sits at column i % 5 and row i / 5, 40 px apart; i = 7 gives x offset 88 and y
        // offset 90, with its hint named after EquipmentSlot 7.
        for (int i = 0; i < Grid.Length; i++) Grid[i] = new DXItemCell { Parent = this, Grid = equipment, Slot = i, Location = new Point(ClientArea.X + 8 + i % 5 * 40, ClientArea.Y + 50 + i / 5 * 40), Item = GameScene.Game.Equipment[i], Hint = ((EquipmentSlot)i).ToString() };
        // Stats are refreshed whenever visibility changes, not when they change while the box is
        // open.
        var stats = Text(8, 4, 240, 40); VisibleChanged += (_, _) => stats.Text = $"{GameScene.Game.User.Class}  Level {GameScene.Game.User.Level}\nDC {GameScene.Game.User.Stats.GetFormat(Stat.MinDC)}  AC {GameScene.Game.User.Stats.GetFormat(Stat.MinAC)}";
    }
}

public sealed class InventoryBox : GameWindow
{
    public DXItemGrid Grid { get; }
    QuestItemsDialog questItems;
    public InventoryBox() : base("Inventory", new Size(303, 330))
    {
        Grid = new DXItemGrid { Parent = this, Location = new Point(ClientArea.X + 2, ClientArea.Y + 2), GridSize = new Size(8, 8), GridType = GridType.Inventory, ItemGrid = GameScene.Game.Inventory };
        var quests = new DXButton { Parent = this, Location = new Point(ClientArea.X + 2, ClientArea.Bottom - DefaultHeight), Size = new Size(100, DefaultHeight), Label = { Text = "Quest Items" } };
        // The quest items dialog is created on first use or after disposal; otherwise the button
        // toggles it, and it is brought to the front either way.
        quests.MouseClick += (_, _) => { if (questItems == null || questItems.IsDisposed) questItems = new QuestItemsDialog(); else questItems.Visible = !questItems.Visible; questItems.BringToFront(); };
        // Placed 10 px in from the right edge of the game scene.
        Location = new Point(GameScene.Game.Size.Width - Size.Width - 10, 80);
    }
    public void ApplyObsidianLayout() => ApplyObsidianStyle();
}

public sealed class MagicBox : GameWindow
{
    /// <summary>
    /// The spell list, with each spell's level and key, is rebuilt whenever visibility changes.
    /// </summary>
    public MagicBox() : base("Magic", new Size(260, 240)) { var list = Text(6, 4, 248, 230); VisibleChanged += (_, _) => list.Text = string.Join("\n", GameScene.Game.User.Magics.Values.Select(m => $"{m.Info.Name}  Lv {m.Level}  [{m.Set1Key}]")); }
}

public sealed class MagicBarBox : GameWindow
{
    readonly DXLabel[] slots = new DXLabel[8];
    public bool HasObsidianSecondRow => false;
    public MagicBarBox() : base("Skills", new Size(400, 24))
    {
        // Starts visible with no title or close button, and its size is overridden to 412 x 40.
        Visible = true; HasTitle = false; TitleLabel.Visible = CloseButton.Visible = false; Size = new Size(412, 40);
        for (int i = 0; i < slots.Length; i++) slots[i] = new DXLabel { Parent = this, AutoSize = false, Size = new Size(48, 30), Border = true, DrawFormat = TextFormatFlags.WordBreak | TextFormatFlags.HorizontalCenter, IsControl = false };
        ApplyFrameStyle(); UpdateIcons();
    }
    /// <summary>
    /// Each slot gets (width - 12) / 8 px but at least 50; width 412 gives 50 and width 812 gives
    /// 100.
    /// </summary>
    void Arrange(int width) { for (int i = 0; i < slots.Length; i++) slots[i].Location = new Point(6 + i * Math.Max(50, (width - 12) / slots.Length), 5); }
    public void ApplyObsidianLayout(int width) { ObsidianChrome = true; Size = new Size(width, 40); Arrange(width); }
    public void ApplyFrameStyle() { ObsidianChrome = false; Size = new Size(412, 40); Arrange(412); }
    public void UpdateIcons()
    {
        var magics = GameScene.Game.User.Magics.Values.ToArray();
        // Slot i shows the first magic whose Set1Key equals i + 1, leaving the name blank when
        // none matches.
        for (int i = 0; i < slots.Length; i++) { var magic = magics.FirstOrDefault(m => (int)m.Set1Key == i + 1); slots[i].Text = $"F{i + 1}\n{magic?.Info.Name}"; }
    }
}

public sealed class BeltBox : GameWindow
{
    readonly DXItemGrid grid;
    public BeltBox(string title) : base(title, new Size(6 * 37 + 1, 38))
    {
        // Only the box titled "Belt" starts visible; the window is 235 x 50 around a six-slot row.
        Visible = title == "Belt"; HasTitle = false; TitleLabel.Visible = CloseButton.Visible = false; Size = new Size(6 * 37 + 13, 50);
        grid = new DXItemGrid { Parent = this, Location = new Point(6, 6), GridSize = new Size(6, 1), GridPadding = 1, ReadOnly = true };
    }
    /// <summary>
    /// The window is no wider than the grid.
    /// </summary>
    public void ApplyObsidianLayout(int width) { ObsidianChrome = true; grid.Location = Point.Empty; Size = new Size(Math.Min(width, grid.Size.Width), 36); } // the dock's belt row is 36 px high
    /// <summary>
    /// The base call shows the title and close button again, so they are hidden afterwards and the
    /// grid inset and size restored.
    /// </summary>
    public override void RestoreNativeStyle() { base.RestoreNativeStyle(); TitleLabel.Visible = CloseButton.Visible = false; grid.Location = new Point(6, 6); Size = new Size(6 * 37 + 13, 50); }
}

public sealed class BuffBox : GameWindow
{
    readonly DXLabel list;
    /// <summary>
    /// Counts buffs that are not debuffs, using the same test as the debuff dialog.
    /// </summary>
    public int IconCount => GameScene.Game.User.Buffs.Count(b => !PlayerDebuffDialog.IsDebuff(b.Type));
    public BuffBox() : base("Buffs", new Size(200, 40)) { Visible = true; list = Text(4, 2, 190, 36); }
    /// <summary>
    /// Rebuilt every tick, listing non-debuff buff types.
    /// </summary>
    public override void Process() { base.Process(); list.Text = string.Join(", ", GameScene.Game.User.Buffs.Where(b => !PlayerDebuffDialog.IsDebuff(b.Type)).Select(b => b.Type)); }
}

public sealed class PlayerDebuffDialog : GameWindow
{
    readonly DXLabel list;
    /// <summary>
    /// Only PvPCurse is a debuff; this test decides which buffs BuffBox shows and which this dialog
    /// shows.
    /// </summary>
    public static bool IsDebuff(BuffType type) => type == BuffType.PvPCurse;
    public PlayerDebuffDialog() : base("Debuffs", new Size(200, 40)) { list = Text(4, 2, 190, 36); }
    public void RefreshStatuses()
    {
        var u = GameScene.Game.User; var debuffs = u.Buffs.Where(b => IsDebuff(b.Type)).Select(b => b.Type.ToString()).ToArray();
        // Shown only when a debuff or poison is present; the poison name is appended when set and
        // null entries are dropped before joining.
        Visible = debuffs.Length > 0 || u.Poison != PoisonType.None; list.Text = string.Join(", ", debuffs.Append(u.Poison == PoisonType.None ? null : u.Poison.ToString()).Where(s => s != null));
    }
}

public sealed class GroupHealthBox : GameWindow
{
    public List<string> Members { get; } = new();
    public GroupHealthBox() : base("Group", new Size(180, 120)) { }
}

public sealed class CompanionBox : GameWindow
{
    readonly DXLabel info;
    public CompanionBox() : base("Companion", new Size(240, 160)) { info = Text(6, 4, 228, 150); Refresh(); }
    public void Refresh()
    {
        var c = GameScene.Game.Companion;
        // For each milestone level from 3 to 15, shows the display text of the first stat key, or
        // "-" when that stat set is null or empty.
        info.Text = c == null ? "No companion." : $"{c.Name}  Level {c.Level}\n" + string.Join("\n", new[] { (3, c.Level3), (5, c.Level5), (7, c.Level7), (10, c.Level10), (11, c.Level11), (13, c.Level13), (15, c.Level15) }.Select(s => $"Lv {s.Item1}: {(s.Item2?.Count > 0 ? s.Item2.GetDisplay(s.Item2.Values.Keys.First()) : "-")}"));
    }
}

public sealed class MenuBox : GameWindow
{
    /// <summary>
    /// Height fits ten buttons at 22 px each.
    /// </summary>
    public MenuBox() : base("Menu", new Size(130, 10 * 22))
    {
        var scene = GameScene.Game; int y = 0;
        // Buttons are stacked 22 px apart; the window is fetched when clicked, so the scene
        // property is read at that moment, and clicking toggles it and brings it forward.
        void Add(string text, Func<DXControl> window) { var b = new DXButton { Parent = this, Location = new Point(ClientArea.X + 5, ClientArea.Y + y), Size = new Size(120, 20), Label = { Text = text } }; b.MouseClick += (_, _) => { var w = window(); w.Visible = !w.Visible; w.BringToFront(); }; y += 22; }
        Add("Character", () => scene.CharacterBox); Add("Inventory", () => scene.InventoryBox); Add("Magic", () => scene.MagicBox); Add("Quests", () => scene.QuestBox); Add("Mail", () => scene.CommunicationBox);
        Add("Group", () => scene.GroupBox); Add("Companion", () => scene.CompanionBox); Add("Game Store", () => scene.GameStoreBox); Add("Dungeon Finder", () => scene.DungeonFinderBox); Add("Options", () => scene.ConfigBox);
    }
}

public sealed class ConfigBox : GameWindow
{
    public ConfigBox() : base("Options", new Size(260, 330))
    {
        int y = 0;
        // Each check box writes Config as soon as it changes, and rows advance 20 px.
        void Check(string text, bool value, Action<bool> set) { var c = new DXCheckBox { Parent = this, Location = new Point(ClientArea.X + 6, ClientArea.Y + y), Checked = value, Label = { Text = text } }; c.CheckedChanged += (_, _) => set(c.Checked); y += 20; }
        // Buttons advance 22 px.
        void Button(string text, Action action) { var b = new DXButton { Parent = this, Location = new Point(ClientArea.X + 6, ClientArea.Y + y), Size = new Size(160, DefaultHeight), Label = { Text = text } }; b.MouseClick += (_, _) => action(); y += 22; }
        Check("Classic HUD", Config.ClassicHudEnabled, v => Config.ClassicHudEnabled = v);
        Check("Resource orbs", Config.ObsidianResourceOrbs, v => Config.ObsidianResourceOrbs = v);
        // Changing text size also tells the classic HUD to resize its text.
        Check("Large HUD text", Config.ClassicHudLargeText, v => { Config.ClassicHudLargeText = v; GameScene.Game.ClassicHud.RefreshTextSize(); });
        Button("Edit HUD layout", () => GameScene.Game.ClassicHud.ToggleEditing());
        Button("Reset HUD layout", () => GameScene.Game.ClassicHud.ResetLayout());
        Check("Weather", Config.DrawWeather, v => Config.DrawWeather = v);
        Check("Weather on the ground", Config.DrawWeatherGround, v => Config.DrawWeatherGround = v);
        Check("Weather tracks", Config.DrawWeatherTracks, v => Config.DrawWeatherTracks = v);
        Check("Rain and snow", Config.DrawWeatherPrecipitation, v => Config.DrawWeatherPrecipitation = v);
        Check("Wind debris", Config.DrawWeatherDebris, v => Config.DrawWeatherDebris = v);
        Check("Reduced weather density", Config.WeatherReducedDensity, v => Config.WeatherReducedDensity = v);
        Check("Lightning flashes", Config.WeatherLightningFlashes, v => Config.WeatherLightningFlashes = v);
        Check("Mute weather sounds", Config.WeatherVolumeMuted, v => Config.WeatherVolumeMuted = v);
        // Weather volume runs from 0 to 100 in steps of 10.
        var volume = new DXNumberBox { Parent = this, Location = new Point(ClientArea.X + 6, ClientArea.Y + y), MinValue = 0, MaxValue = 100, Change = 10, Value = Config.WeatherVolume };
        volume.ValueTextBox.ValueChanged += (_, _) => Config.WeatherVolume = (int)volume.Value;
        // y isn't advanced after the number box, so this label sits beside it on the same row.
        new DXLabel { Parent = this, Location = new Point(ClientArea.X + 110, ClientArea.Y + y + 2), Text = "Weather volume", IsControl = false };
    }
}
