/*
 * Builds framed windows, and two dialogs, on top of DXControl. A window reserves a title strip,
 * side and bottom margins and an optional footer. ClientArea and SetClientSize convert between
 * that inner area and the outer Size, so children are laid out against ClientArea. Windows can be
 * dragged, come to the front when pressed or shown, and keep the close button pinned top-right as
 * they resize. The message box and input window attach to the active scene, centre themselves and
 * are disposed when a button is clicked.
 */
using System.Drawing;
using System.Windows.Forms;
using Client.UserModels;
using Shared.Rendering;

namespace Client.Controls;

public class DXWindow : DXControl
{
    /// <summary>
    /// Frame margins in pixels; Top is the height of the title strip.
    /// </summary>
    const int Side = 6, Top = 30, Bottom = 6, Footer = 24;
    public DXLabel TitleLabel { get; }
    public DXButton CloseButton { get; protected set; }
    public bool HasFooter { get; set; }
    public bool HasTopBorder { get; set; } = true;
    public bool HasTitle { get; set; } = true;
    public bool ObsidianChrome { get; set; }
    public bool DropShadow { get; set; }
    public virtual WindowType Type => WindowType.None;
    public virtual bool CustomSize => false;
    public virtual bool AutomaticVisibility => false;
    /// <summary>
    /// Relative to the window's own origin; a 300x200 window without a footer has client area
    /// (6,30,288,164).
    /// </summary>
    public Rectangle ClientArea => new(Side, Top, Size.Width - Side * 2, Size.Height - Top - Bottom - (HasFooter ? Footer : 0));

    public DXWindow()
    {
        DrawTexture = true; BackColour = Color.FromArgb(255, 22, 20, 17); Border = true; Movable = true; Sort = true;
        TitleLabel = new DXLabel { Parent = this, Location = new Point(10, 7), ForeColour = Color.FromArgb(222, 194, 128), IsControl = false };
        CloseButton = new DXButton { Parent = this, Size = new Size(20, 18), Label = { Text = "X" } };
        // Closing only hides the window; it stays in the tree and can be shown again.
        CloseButton.MouseClick += (_, _) => Visible = false;
        // Subscribed before the initial Size is set so the button is placed at once; width 300
        // puts it at x 274.
        SizeChanged += (_, _) => CloseButton.Location = new Point(Size.Width - 26, 6);
        Size = new Size(300, 200);
    }
    /// <summary>
    /// Showing a sortable window brings it above its siblings.
    /// </summary>
    public override void OnVisibleChanged(bool oValue, bool nValue) { base.OnVisibleChanged(oValue, nValue); if (nValue && Sort) BringToFront(); }
    /// <summary>
    /// Inverse of ClientArea: a 348x100 client area without a footer gives a 360x136 window.
    /// </summary>
    public void SetClientSize(Size clientSize) => Size = new Size(clientSize.Width + Side * 2, clientSize.Height + Top + Bottom + (HasFooter ? Footer : 0));
    protected override void DrawControl()
    {
        if (ObsidianChrome) return;
        // The shadow is drawn first, shifted 5 pixels down and right, so the body covers all of it
        // except strips on the right and bottom.
        if (DropShadow) RenderingPipelineManager.FillRectangle(new Rectangle(DisplayArea.X + 5, DisplayArea.Y + 5, Size.Width, Size.Height), Color.FromArgb(90, 0, 0, 0));
        base.DrawControl();
        if (HasTitle) RenderingPipelineManager.FillRectangle(new Rectangle(DisplayArea.X, DisplayArea.Y, Size.Width, Top - 2), Color.FromArgb(255, 38, 33, 25));
    }
    protected override void DrawBorder() { if (!ObsidianChrome) base.DrawBorder(); }
    /// <summary>
    /// Clamped at 0, so a window larger than its parent sits at the top-left. With no parent it
    /// centres against a zero size and lands at (0,0).
    /// </summary>
    internal void Centre() => Location = new Point(Math.Max(0, ((Parent?.Size.Width ?? 0) - Size.Width) / 2), Math.Max(0, ((Parent?.Size.Height ?? 0) - Size.Height) / 2));
}

public class DXMessageBox : DXWindow
{
    public DXButton YesButton { get; }
    public DXButton NoButton { get; }
    public DXMessageBox(string message, string caption, DXMessageBoxButtons buttons)
    {
        Parent = ActiveScene; TitleLabel.Text = caption; Movable = false; CloseButton.Visible = false;
        var label = new DXLabel { Parent = this, Text = message, AutoSize = false, Location = new Point(12, 36), Size = new Size(336, 0) };
        // Measured with word wrap at the fixed 336 width, plus 6 pixels, and the window is sized
        // to that height plus 50 for the buttons.
        label.Size = new Size(336, TextRenderer.MeasureText(message ?? "", label.Font, new Size(336, 2000), TextFormatFlags.WordBreak).Height + 6);
        SetClientSize(new Size(348, label.Size.Height + 50));
        // Buttons sit 43 pixels above the window's bottom, so they must be created after
        // SetClientSize; each one disposes the box when clicked.
        DXButton Button(string text, int x) { var b = new DXButton { Parent = this, Label = { Text = text }, Size = new Size(100, DefaultHeight), Location = new Point(x, Size.Height - 43) }; b.MouseClick += (_, _) => Dispose(); return b; }
        if (buttons == DXMessageBoxButtons.YesNo) { YesButton = Button("Yes", 70); NoButton = Button("No", 190); }
        else if (buttons == DXMessageBoxButtons.OK) YesButton = Button("OK", 130);
        // Focusing the box means key presses go to the tree rather than to a text box that had
        // focus before.
        Centre(); BringToFront(); FocusControl = this;
    }
    /// <summary>
    /// Builds a box with a single OK button.
    /// </summary>
    public static DXMessageBox Show(string message, string caption, DialogAction action = DialogAction.None) => new(message, caption, DXMessageBoxButtons.OK);
}

public class DXInputWindow : DXWindow
{
    readonly DXTextBox box;
    public DXButton ConfirmButton { get; }
    public string Value => box.Text;
    public DXInputWindow(string message, string caption)
    {
        Parent = ActiveScene; TitleLabel.Text = caption; CloseButton.Visible = false; SetClientSize(new Size(348, 100));
        new DXLabel { Parent = this, Text = message, AutoSize = false, Location = new Point(12, 36), Size = new Size(336, 36) };
        box = new DXTextBox { Parent = this, Location = new Point(12, 76), Size = new Size(336, 20) };
        // Positioned from the final height set by SetClientSize. Both buttons only dispose the
        // window; reading Value is left to handlers the caller adds to ConfirmButton.
        ConfirmButton = new DXButton { Parent = this, Label = { Text = "OK" }, Location = new Point(70, Size.Height - 33) };
        var cancel = new DXButton { Parent = this, Label = { Text = "Cancel" }, Location = new Point(200, Size.Height - 33) };
        ConfirmButton.MouseClick += (_, _) => Dispose(); cancel.MouseClick += (_, _) => Dispose();
        Centre(); BringToFront(); box.SetFocus();
    }
}
