/*
 * Provides the client's basic widgets on top of DXControl. Rectangles are drawn through
 * RenderingPipelineManager and text through TextRenderer on its Graphics. Composite widgets build
 * their child DX controls in the constructor and join them with events: buttons and mouse wheels
 * feed clamped Value setters, a combo box opens a child list box and copies its selection, and
 * tabs enrol their buttons in the parent tab control whenever they are reparented. List rows and
 * tab pages get no fixed places: list rows are laid out again on every draw, and tab pages on each
 * tab or size change. Item grid cells share one item array with their grid and write back into it
 * as they change.
 */
using System.Drawing;
using System.Windows.Forms;
using Library;
using Shared.Rendering;

namespace Client.Controls;

/// <summary>
/// Draws an 11 px dark square at the left, with a 7 px fill while checked; the caption is the child
/// Label placed 16 px to the right.
/// </summary>
public class DXCheckBox : DXControl
{
    bool check;
    public DXLabel Label { get; }
    /// <summary>
    /// CheckedChanged fires only when the value actually flips, so assigning the current state is
    /// silent.
    /// </summary>
    public bool Checked { get => check; set { if (check == value) return; check = value; CheckedChanged?.Invoke(this, EventArgs.Empty); } }
    public event EventHandler<EventArgs> CheckedChanged;
    /// <summary>
    /// A click anywhere on the control toggles Checked through the property, which raises
    /// CheckedChanged once per click.
    /// </summary>
    public DXCheckBox() { Label = new DXLabel { Parent = this, Location = new Point(16, 0), IsControl = false }; Size = new Size(160, 16); MouseClick += (_, _) => Checked = !Checked; }
    protected override void DrawControl()
    {
        // The box sits 1 px in and 2 px down; the 7 px fill at 3,4 leaves a 2 px margin on every
        // side of the 11 px box.
        var r = DisplayArea; RenderingPipelineManager.FillRectangle(new Rectangle(r.X + 1, r.Y + 2, 11, 11), Color.FromArgb(40, 36, 30));
        if (check) RenderingPipelineManager.FillRectangle(new Rectangle(r.X + 3, r.Y + 4, 7, 7), Constants.PrimaryColour);
    }
}

/// <summary>
/// Single-line box that edits only at the end: typed characters are appended and Backspace removes
/// the last one, with no caret position.
/// </summary>
public class DXTextBox : DXControl
{
    /// <summary>
    /// Kept non-null, because the Text setter stores "" in place of null.
    /// </summary>
    string text = "";
    /// <summary>
    /// Null when nothing has focus or when the focused control is not a text box.
    /// </summary>
    public static DXTextBox ActiveTextBox => FocusControl as DXTextBox;
    /// <summary>
    /// ValueChanged is raised after the new text is stored, so handlers read the updated Text.
    /// </summary>
    public string Text { get => text; set { if (text == value) return; text = value ?? ""; ValueChanged?.Invoke(this, EventArgs.Empty); } }
    public bool Password { get; set; }
    /// <summary>
    /// Limits only typed input in OnKeyPress; assigning Text directly can go past it.
    /// </summary>
    public int MaxLength { get; set; } = 90;
    public Font Font { get; set; } = new(Envir.Config.FontName, Envir.CEnvir.FontSize(9F));
    public event EventHandler<EventArgs> ValueChanged;
    public event EventHandler<KeyEventArgs> KeyDown;
    public DXTextBox() { DrawTexture = true; BackColour = Color.FromArgb(16, 16, 14); Border = true; BorderColour = Color.FromArgb(100, 90, 70); Size = new Size(150, 20); }
    public void SetFocus() => FocusControl = this;
    /// <summary>
    /// Outside KeyDown handlers run first and can set Handled to suppress the built-in Backspace
    /// and Escape handling.
    /// </summary>
    public override void OnKeyDown(KeyEventArgs e)
    {
        KeyDown?.Invoke(this, e); if (e.Handled || FocusControl != this) return; // only the focused box takes Backspace and Escape
        // Deleting goes through Text, so ValueChanged fires; Backspace on an empty box does
        // nothing.
        if (e.KeyCode == Keys.Back && text.Length > 0) Text = text.Substring(0, text.Length - 1);
        else if (e.KeyCode == Keys.Escape) FocusControl = null;
    }
    /// <summary>
    /// Control characters such as Enter or the Backspace character are skipped, so deletion comes
    /// only from OnKeyDown. With MaxLength 90, a box holding 89 characters takes one more and then
    /// stops.
    /// </summary>
    public void OnKeyPress(KeyPressEventArgs e) { if (!char.IsControl(e.KeyChar) && text.Length < MaxLength) Text += e.KeyChar; }
    protected override void DrawControl()
    {
        // When the pipeline has no Graphics, nothing beyond the base background is drawn.
        base.DrawControl(); var g = RenderingPipelineManager.Graphics; if (g == null) return;
        // Password mode shows one asterisk per character. While the box is focused, a bar is
        // appended during the first 500 ms of each second, so the caret blinks once a second.
        string shown = (Password ? new string('*', text.Length) : text) + (FocusControl == this && DateTime.Now.Millisecond < 500 ? "|" : "");
        // Text is inset 3 px on both sides and centred vertically on a single line.
        TextRenderer.DrawText(g, shown, Font, new Rectangle(DisplayArea.X + 3, DisplayArea.Y, Size.Width - 6, Size.Height), Color.White, TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine);
    }
}

/// <summary>
/// Lays out a minus button at the left, the text box from x 20 to 80, and a plus button at x 82,
/// all in a 100 px row.
/// </summary>
public class DXNumberBox : DXControl
{
    long value;
    /// <summary>
    /// Changing MinValue or MaxValue does not re-clamp the current value; only the next assignment
    /// does.
    /// </summary>
    public long MinValue { get; set; }
    public long MaxValue { get; set; } = 100;
    public long Change { get; set; } = 1;
    public DXTextBox ValueTextBox { get; }
    /// <summary>
    /// Clamps into MinValue..MaxValue before mirroring into the text box: with MaxValue 100,
    /// assigning 130 stores 100 and shows "100". That text change re-enters the handler below,
    /// which parses the text and stores the same number.
    /// </summary>
    public long Value { get => value; set { this.value = Math.Max(MinValue, Math.Min(MaxValue, value)); ValueTextBox.Text = this.value.ToString(); } }
    public DXNumberBox()
    {
        Size = new Size(100, 20);
        ValueTextBox = new DXTextBox { Parent = this, Location = new Point(20, 0), Size = new Size(60, 20) };
        // Typed text is parsed and clamped straight into the field without rewriting the text box.
        // Typing 250 with MaxValue 100 stores 100 while "250" stays shown, and text that does not
        // parse leaves the value as it was.
        ValueTextBox.ValueChanged += (_, _) => { if (long.TryParse(ValueTextBox.Text, out long v)) value = Math.Max(MinValue, Math.Min(MaxValue, v)); };
        // Both buttons step by Change through the Value setter, so the clamp holds: at MinValue 0,
        // Value 0 and Change 1, minus yields -1 and stores 0.
        new DXButton { Parent = this, Size = new Size(18, 20), Label = { Text = "-" } }.MouseClick += (_, _) => Value -= Change;
        new DXButton { Parent = this, Size = new Size(18, 20), Location = new Point(82, 0), Label = { Text = "+" } }.MouseClick += (_, _) => Value += Change;
    }
}

/// <summary>
/// Scrolls over 0..MaxValue - VisibleSize, with arrow buttons at both ends and a thumb drawn
/// between them.
/// </summary>
public class DXVScrollBar : DXControl
{
    int value, maxValue;
    /// <summary>
    /// Clamps to 0..max(0, MaxValue - VisibleSize): with MaxValue 30 and VisibleSize 10, assigning
    /// 25 stores 20. ValueChanged fires only when the stored value changes.
    /// </summary>
    public int Value { get => value; set { int v = Math.Max(0, Math.Min(Math.Max(0, maxValue - VisibleSize), value)); if (this.value == v) return; this.value = v; ValueChanged?.Invoke(this, EventArgs.Empty); } }
    /// <summary>
    /// Reassigning the current value re-clamps it after the range changes. Dropping MaxValue from
    /// 30 to 15 with VisibleSize 10 moves Value from 20 to 5 and raises ValueChanged. Setting
    /// VisibleSize does not re-clamp.
    /// </summary>
    public int MaxValue { get => maxValue; set { maxValue = value; Value = this.value; } }
    public int VisibleSize { get; set; } = 1;
    public int Change { get; set; } = 1;
    public event EventHandler<EventArgs> ValueChanged;
    public DXVScrollBar()
    {
        Size = new Size(14, 100);
        var up = new DXButton { Parent = this, Size = new Size(14, 14), Label = { Text = "▲" } }; up.MouseClick += (_, _) => Value -= Change;
        // Placed from the 100 px height set above, so it starts at y 86.
        var down = new DXButton { Parent = this, Size = new Size(14, 14), Location = new Point(0, Size.Height - 14), Label = { Text = "▼" } }; down.MouseClick += (_, _) => Value += Change;
        // On resize, both buttons take the full width and the down button stays flush with the
        // bottom.
        SizeChanged += (_, _) => { up.Size = down.Size = new Size(Size.Width, 14); down.Location = new Point(0, Size.Height - 14); };
        MouseWheel += DoMouseWheel;
    }
    /// <summary>
    /// Each wheel event moves one Change regardless of the delta's size; a positive delta (wheel
    /// up) lowers Value toward the top.
    /// </summary>
    public void DoMouseWheel(object sender, MouseEventArgs e) => Value -= Math.Sign(e.Delta) * Change;
    protected override void DrawControl()
    {
        var r = DisplayArea; RenderingPipelineManager.FillRectangle(r, Color.FromArgb(120, 10, 10, 10));
        // The track is the height minus the two 14 px buttons, and the 16 px thumb travels track -
        // 16; range is at least 1, so the division never hits zero. At height 100, MaxValue 30,
        // VisibleSize 10 and Value 10: track 72, range 20, offset 56 * 10 / 20 = 28, so the thumb
        // top sits at 14 + 28 = 42.
        int track = Size.Height - 28, range = Math.Max(1, maxValue - VisibleSize);
        // No thumb is drawn when everything fits in view.
        if (maxValue > VisibleSize) RenderingPipelineManager.FillRectangle(new Rectangle(r.X + 2, r.Y + 14 + (track - 16) * value / range, Size.Width - 4, 16), Color.FromArgb(150, 130, 90));
    }
}

/// <summary>
/// Shows its DXListBoxItem children as 16 px rows, scrolled by a child scroll bar on the right
/// edge.
/// </summary>
public class DXListBox : DXControl
{
    public const int ItemHeight = 16;
    readonly DXVScrollBar scroll;
    public DXListBoxItem SelectedItem { get; private set; }
    public event EventHandler<EventArgs> SelectedItemChanged;
    /// <summary>
    /// Wheel events over the list are forwarded to the scroll bar, which is kept 14 px wide against
    /// the right edge at full height.
    /// </summary>
    public DXListBox() { DrawTexture = true; BackColour = Color.FromArgb(245, 16, 16, 14); Border = true; scroll = new DXVScrollBar { Parent = this }; SizeChanged += (_, _) => { scroll.Location = new Point(Size.Width - 14, 0); scroll.Size = new Size(14, Size.Height); }; MouseWheel += scroll.DoMouseWheel; }
    /// <summary>
    /// Raises SelectedItemChanged even when the item is already selected.
    /// </summary>
    public void Select(DXListBoxItem item) { SelectedItem = item; SelectedItemChanged?.Invoke(this, EventArgs.Empty); }
    /// <summary>
    /// VisibleSize is the number of whole rows that fit, at least 1. Height 100 gives 6 rows, so 10
    /// items set MaxValue 10, allow scroll values 0..4 and show the bar.
    /// </summary>
    public void UpdateScrollBar() { int count = Controls.OfType<DXListBoxItem>().Count(); scroll.VisibleSize = Math.Max(1, Size.Height / ItemHeight); scroll.MaxValue = count; scroll.Visible = count > scroll.VisibleSize; }
    protected override void DrawControl()
    {
        // The scroll range is refreshed on every draw, so added or removed items take effect
        // without an outside call.
        UpdateScrollBar(); base.DrawControl(); int i = 0;
        // Each item's row is its index minus the scroll value, inset 1 px; rows above the top, or
        // whose bottom passes the lower edge, are hidden. With Value 2 and height 100, item 2
        // lands at y 1, and item 7 (row 5, bottom 96) is the last one shown. Width leaves 16 px
        // for the bar when it shows, else 1 px on each side.
        foreach (var item in Controls.OfType<DXListBoxItem>()) { int row = i++ - scroll.Value; item.Location = new Point(1, row * ItemHeight + 1); item.Size = new Size(Size.Width - (scroll.Visible ? 16 : 2), ItemHeight); item.Visible = row >= 0 && (row + 1) * ItemHeight <= Size.Height; }
    }
}

/// <summary>
/// A row that carries any object in Item and shows the child Label. Clicking selects it on the
/// parent, and does nothing if the parent is not a DXListBox.
/// </summary>
public class DXListBoxItem : DXControl
{
    public object Item { get; set; }
    public DXLabel Label { get; }
    public DXListBoxItem() { DrawTexture = true; Label = new DXLabel { Parent = this, IsControl = false, Location = new Point(3, 1) }; Size = new Size(100, DXListBox.ItemHeight); MouseClick += (_, _) => (Parent as DXListBox)?.Select(this); }
    /// <summary>
    /// Hover highlight; leaving sets Color.Empty rather than an earlier colour.
    /// </summary>
    public override void OnMouseEnter() { BackColour = Color.FromArgb(70, 60, 40); base.OnMouseEnter(); }
    public override void OnMouseLeave() { BackColour = Color.Empty; base.OnMouseLeave(); }
}

public class DXComboBox : DXControl
{
    object selected;
    public DXListBox ListBox { get; }
    public DXLabel SelectedLabel { get; }
    public int DropDownHeight { get; set; } = 100;
    public int NormalHeight { get; set; }
    /// <summary>
    /// Setting looks up the first list item whose Item equals the value; with no match, the
    /// selection becomes null and the label empty. SelectedItemChanged fires on every assignment.
    /// </summary>
    public object SelectedItem
    {
        get => selected;
        set
        {
            var item = ListBox.Controls.OfType<DXListBoxItem>().FirstOrDefault(i => Equals(i.Item, value));
            selected = item?.Item; SelectedLabel.Text = item?.Label.Text ?? ""; SelectedItemChanged?.Invoke(this, EventArgs.Empty);
        }
    }
    public event EventHandler<EventArgs> SelectedItemChanged;
    public DXComboBox()
    {
        DrawTexture = true; BackColour = Color.FromArgb(16, 16, 14); Border = true; BorderColour = Color.FromArgb(100, 90, 70);
        SelectedLabel = new DXLabel { Parent = this, IsControl = false, Location = new Point(3, 1) };
        ListBox = new DXListBox { Parent = this, Visible = false };
        // Choosing in the list hides it and hands the chosen object to SelectedItem, which finds
        // it again by equality; of two equal items, the first one's label is shown.
        ListBox.SelectedItemChanged += (_, _) => { ListBox.Visible = false; SelectedItem = ListBox.SelectedItem?.Item; };
        // Each click toggles the list, placed just below the box at the box's current width and
        // DropDownHeight tall, then brings the combo box to the front.
        MouseClick += (_, _) => { ListBox.Location = new Point(0, Size.Height); ListBox.Size = new Size(Size.Width, DropDownHeight); ListBox.Visible = !ListBox.Visible; BringToFront(); };
        Size = new Size(150, 16);
    }
    /// <summary>
    /// The arrow is drawn after the border, 14 px from the right edge, in the label's font.
    /// </summary>
    protected override void DrawBorder() { base.DrawBorder(); TextRenderer.DrawText(RenderingPipelineManager.Graphics, "▼", SelectedLabel.Font, new Point(DisplayArea.Right - 14, DisplayArea.Y + 1), Color.Gray); }
}

/// <summary>
/// Lays tab buttons in a row along the top and stacks DXTab pages below them, showing only the
/// selected page.
/// </summary>
public class DXTabControl : DXControl
{
    DXTab selected; DXControl background;
    public const int TabHeight = 20;
    public List<DXButton> TabButtons { get; } = new();
    /// <summary>
    /// Setting or clearing a background layer re-lays the tabs, since it changes the page bands.
    /// </summary>
    public DXControl BackgroundLayer { get => background; set { background = value; TabsChanged(); } }
    /// <summary>
    /// Layout is redone before SelectedTabChanged fires, so handlers already see the new page
    /// visible.
    /// </summary>
    public DXTab SelectedTab { get => selected; set { if (selected == value) return; selected = value; TabsChanged(); SelectedTabChanged?.Invoke(this, EventArgs.Empty); } }
    public event EventHandler<EventArgs> SelectedTabChanged;
    public DXTabControl() { SizeChanged += (_, _) => TabsChanged(); }
    public void TabsChanged()
    {
        int x = 0;
        // Buttons go left to right with a 1 px gap, e.g. two 70 px buttons at x 0 and 71;
        // ObsidianFlat buttons keep their own height.
        foreach (var button in TabButtons) { button.Location = new Point(x, 0); if (!button.ObsidianFlat) button.Size = new Size(button.Size.Width, TabHeight); x += button.Size.Width + 1; }
        int top = background == null ? TabHeight : 30, bottom = background == null ? 0 : 36; // the Obsidian layer has a 30 px tab band and a 36 px input bar
        // Every page fills the width and the height between the bands, never below 0. At height
        // 200, a page sits at y 20 and is 180 tall without a background, or at y 30 and 134 tall
        // with one. ObsidianFlat buttons keep their ButtonType.
        foreach (var tab in Controls.OfType<DXTab>()) { tab.Location = new Point(0, top); tab.Size = new Size(Size.Width, Math.Max(0, Size.Height - top - bottom)); tab.Visible = tab == selected; if (!tab.TabButton.ObsidianFlat) tab.TabButton.ButtonType = tab == selected ? ButtonType.TabSelected : ButtonType.TabUnselected; }
    }
}

/// <summary>
/// A page whose TabButton is created without a parent and moved into whichever DXTabControl hosts
/// the page.
/// </summary>
public class DXTab : DXControl
{
    public DXButton TabButton { get; }
    public bool DrawOtherBorder { get; set; }
    public DXTabControl CurrentTabControl => Parent as DXTabControl;
    public bool Selected => CurrentTabControl?.SelectedTab == this;
    /// <summary>
    /// The button selects this page only while the page is parented to a tab control.
    /// </summary>
    public DXTab() { TabButton = new DXButton { Size = new Size(70, DXTabControl.TabHeight), ButtonType = ButtonType.TabUnselected }; TabButton.MouseClick += (_, _) => { if (CurrentTabControl != null) CurrentTabControl.SelectedTab = this; }; }
    protected override void OnParentChanged(DXControl oValue, DXControl nValue)
    {
        // On leaving a tab control, the button is removed there. If this page was selected, the
        // first DXTab found among the old control's children becomes selected, and then the tabs
        // are re-laid.
        if (oValue is DXTabControl old) { old.TabButtons.Remove(TabButton); if (old.SelectedTab == this) old.SelectedTab = old.Controls.OfType<DXTab>().FirstOrDefault(); old.TabsChanged(); }
        TabButton.Parent = nValue as DXTabControl;
        // The first page added to an empty tab control becomes its selection.
        if (nValue is DXTabControl host) { host.TabButtons.Add(TabButton); if (host.SelectedTab == null) host.SelectedTab = this; host.TabsChanged(); }
    }
    /// <summary>
    /// Detaching before disposal runs OnParentChanged, so the old tab control drops the button and
    /// picks a new selection; the button is then disposed too.
    /// </summary>
    protected override void Dispose(bool disposing) { if (Parent is DXTabControl host) { Parent = null; TabButton.Dispose(); } base.Dispose(disposing); }
}

/// <summary>
/// Grid of DXItemCell controls bound slot by slot to a ClientUserItem array.
/// </summary>
public class DXItemGrid : DXControl
{
    Size gridSize; ClientUserItem[] items;
    public int GridPadding { get; set; }
    public int VisibleHeight { get; set; }
    public GridType GridType { get; set; }
    public bool ReadOnly { get; set; }
    public bool AllowLink { get; set; }
    public DXItemCell[] Grid { get; private set; } = new DXItemCell[0];
    /// <summary>
    /// Pushes each item into the cell with the same index; cells past the end of the array, or all
    /// cells when it is null, are emptied. Only cells that exist now are filled, so set GridSize
    /// before ItemGrid.
    /// </summary>
    public ClientUserItem[] ItemGrid { get => items; set { items = value; for (int i = 0; i < Grid.Length; i++) Grid[i].Item = items != null && i < items.Length ? items[i] : null; } }
    public Size GridSize
    {
        get => gridSize;
        set
        {
            // Old cells are disposed and replaced. Set GridPadding before GridSize, because later
            // padding changes do not move the cells.
            gridSize = value; foreach (var c in Grid) c.Dispose();
            Grid = new DXItemCell[value.Width * value.Height];
            // Slot i sits at column i % width and row i / width, each step being CellWidth or
            // CellHeight plus padding, after a leading pad. Width 8, padding 1, slot 10 gives
            // column 2, row 1, so the cell sits at (75, 38).
            for (int i = 0; i < Grid.Length; i++) Grid[i] = new DXItemCell { Parent = this, Grid = this, Slot = i, Location = new Point(i % value.Width * (DXItemCell.CellWidth + GridPadding) + GridPadding, i / value.Width * (DXItemCell.CellHeight + GridPadding) + GridPadding) };
            // The grid is sized to fit with one trailing pad: 8 columns at padding 1 give 8 * 37 +
            // 1 = 297 px.
            Size = new Size(value.Width * (DXItemCell.CellWidth + GridPadding) + GridPadding, value.Height * (DXItemCell.CellHeight + GridPadding) + GridPadding);
        }
    }
}

public class DXItemCell : DXControl
{
    public const int CellWidth = 36, CellHeight = 36;
    ClientUserItem item;
    public DXItemGrid Grid { get; set; }
    public int Slot { get; set; }
    public bool ObsidianCell { get; set; }
    /// <summary>
    /// Also writes the item into the grid's array at Slot when in range, keeping the array and the
    /// cell in step.
    /// </summary>
    public ClientUserItem Item { get => item; set { item = value; if (Grid?.ItemGrid != null && Slot < Grid.ItemGrid.Length) Grid.ItemGrid[Slot] = value; } }
    public DXItemCell() { DrawTexture = true; BackColour = Color.FromArgb(200, 26, 24, 20); Border = true; BorderColour = Color.FromArgb(70, 62, 48); Size = new Size(CellWidth, CellHeight); }
    protected override void DrawControl()
    {
        // Obsidian cells use a translucent fill in place of the base drawing.
        if (ObsidianCell) RenderingPipelineManager.FillRectangle(DisplayArea, Color.FromArgb(60, 200, 170, 110)); else base.DrawControl();
        // An empty cell, or an item with no Info, draws nothing more.
        if (item?.Info == null) return;
        // A 7 pt font is created and disposed on every draw.
        var g = RenderingPipelineManager.Graphics; using var font = new Font(Envir.Config.FontName, 7F);
        TextRenderer.DrawText(g, item.Info.ItemName, font, new Rectangle(DisplayArea.X + 1, DisplayArea.Y + 1, Size.Width - 2, Size.Height - 2), Color.FromArgb(222, 200, 150), TextFormatFlags.WordBreak | TextFormatFlags.HorizontalCenter);
        // The stack count shows bottom-right in a 12 px strip, and only for counts above 1.
        if (item.Count > 1) TextRenderer.DrawText(g, item.Count.ToString(), font, new Rectangle(DisplayArea.X, DisplayArea.Bottom - 12, Size.Width - 2, 12), Color.Yellow, TextFormatFlags.Right);
    }
}
