/*
 * Defines the text, image and button controls built on DXControl. A label resizes itself to its
 * measured text whenever its text, font or AutoSize changes. It draws an outline by stamping the
 * text four times around its position before the main pass. An image control looks up a texture by
 * index in the shared library table. A button adds a flat shaded face and a centred label that
 * takes no mouse input, and tracks hover and press state from the mouse callbacks the scene
 * delivers.
 */
using System.Drawing;
using System.Windows.Forms;
using Client.Envir;
using Library;
using Shared.Envir;
using Shared.Rendering;

namespace Client.Controls;

public class DXLabel : DXControl
{
    string text = ""; Font font = new(Config.FontName, CEnvir.FontSize(8F)); bool autoSize = true;
    /// <summary>
    /// Null is stored as an empty string; an identical value returns early with no event and no
    /// resize.
    /// </summary>
    public string Text { get => text; set { if (text == value) return; text = value ?? ""; TextChanged?.Invoke(this, EventArgs.Empty); Fit(); } }
    public Font Font { get => font; set { font = value; Fit(); } }
    public bool AutoSize { get => autoSize; set { autoSize = value; Fit(); } }
    public TextFormatFlags DrawFormat { get; set; } = TextFormatFlags.WordBreak;
    public bool Outline { get; set; } = true;
    public Color OutlineColour { get; set; } = Color.Black;
    public bool Gradient { get; set; }
    public event EventHandler<EventArgs> TextChanged;
    public DXLabel() { BackColour = Color.Empty; }
    /// <summary>
    /// With AutoSize off, the caller's Size is kept, so the wrap and ellipsis flags work within it.
    /// </summary>
    void Fit() { if (autoSize) Size = GetSize(text, font, Outline); }
    public static Size GetSize(string text, Font font, bool outline)
    {
        if (string.IsNullOrEmpty(text)) return Size.Empty;
        // The outline adds 2 pixels to each dimension for a one-pixel halo on every side; text
        // measuring 40x13 gives 42x15.
        var s = TextRenderer.MeasureText(text, font); return outline ? new Size(s.Width + 2, s.Height + 2) : s;
    }
    protected override void DrawControl()
    {
        base.DrawControl();
        var g = RenderingPipelineManager.Graphics; if (g == null || text.Length == 0) return;
        // Disabled labels draw in gray whatever their ForeColour.
        var r = DisplayArea; var colour = IsEnabled ? ForeColour : Color.Gray;
        if (Opacity < 1F) colour = Color.FromArgb((int)(colour.A * Opacity), colour);
        // Four copies shifted one pixel left, right, up and down form the outline. Every pass is
        // offset by (1,1) to leave room for the halo inside the padded size.
        if (Outline) foreach (var (x, y) in new[] { (-1, 0), (1, 0), (0, -1), (0, 1) }) TextRenderer.DrawText(g, text, font, new Rectangle(r.X + 1 + x, r.Y + 1 + y, r.Width, r.Height), OutlineColour, DrawFormat);
        TextRenderer.DrawText(g, text, font, Outline ? new Rectangle(r.X + 1, r.Y + 1, r.Width, r.Height) : r, colour, DrawFormat);
    }
}

public class DXImageControl : DXControl
{
    public LibraryFile LibraryFile { get; set; }
    public int Index { get; set; } = -1;
    public bool FixedSize { get; set; }
    public bool PixelDetect { get; set; }
    /// <summary>
    /// Null when the table has no entry for the file; the table holds one library for each
    /// LibraryFile value except None.
    /// </summary>
    public MirLibrary Library => CEnvir.LibraryList.TryGetValue(LibraryFile, out MirLibrary library) ? library : null;
    protected override void DrawControl() { base.DrawControl(); DrawMirTexture(); }
    protected virtual void DrawMirTexture()
    {
        // A negative Index means no image is drawn.
        if (Index < 0 || Library == null || !Library.TryGetTexture(Index, ImageType.Image, out MirImage image, out RenderTexture texture, out Rectangle? source)) return;
        PresentTexture(texture, source, Parent, DisplayArea, IsEnabled ? Color.White : Color.Gray, this);
    }
}

public class DXButton : DXImageControl
{
    bool pressed, hover;
    public DXLabel Label { get; }
    public ButtonLabelStyle LabelStyle { get; set; }
    public ButtonType ButtonType { get; set; }
    public bool ObsidianFlat { get; set; }
    /// <summary>
    /// Raises PressedChanged only on a real change. Mouse-down sets it; a click or the cursor
    /// leaving clears it.
    /// </summary>
    public bool Pressed { get => pressed; private set { if (pressed == value) return; pressed = value; PressedChanged?.Invoke(this, EventArgs.Empty); } }
    public event EventHandler<EventArgs> PressedChanged;
    public DXButton()
    {
        DrawTexture = true;
        // With IsControl false, hit testing skips the label so clicks reach the button. The
        // SizeChanged handler below keeps the label the size of the button, so the centring flags
        // centre the text on the button.
        Label = new DXLabel { Parent = this, AutoSize = false, IsControl = false, DrawFormat = TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis, ForeColour = Color.FromArgb(234, 221, 190) };
        SizeChanged += (_, _) => Label.Size = Size;
        // Set after subscribing so the label also gets the initial size.
        Size = new Size(80, DefaultHeight);
    }
    public override void OnMouseDown(MouseEventArgs e) { base.OnMouseDown(e); Pressed = true; }
    public override void OnMouseClick(MouseEventArgs e) { Pressed = false; base.OnMouseClick(e); }
    public override void OnMouseEnter() { hover = true; base.OnMouseEnter(); }
    public override void OnMouseLeave() { hover = false; Pressed = false; base.OnMouseLeave(); }
    protected override void DrawMirTexture()
    {
        if (!DrawTexture && !ObsidianFlat) return;
        var r = DisplayArea; var g = RenderingPipelineManager.Graphics; if (g == null) return;
        bool selected = ButtonType == ButtonType.TabSelected || ObsidianFlat && Pressed;
        // Shade priority: disabled 35, then pressed 70, then hover or selected 60, otherwise 45.
        // Green and blue are the shade minus 6 and minus 14, so 45 gives (45,39,31).
        int shade = !IsEnabled ? 35 : pressed ? 70 : hover || selected ? 60 : 45;
        RenderingPipelineManager.FillRectangle(r, ObsidianFlat ? Color.FromArgb(selected ? 255 : 180, 24, 24, 20) : Color.FromArgb((int)(255 * Opacity), shade, shade - 6, shade - 14));
        using var pen = new Pen(ObsidianFlat ? Color.FromArgb(90, 104, 88, 59) : Color.FromArgb(hover ? 198 : 130, 166, 120, 70)); g.DrawRectangle(pen, r.X, r.Y, r.Width - 1, r.Height - 1);
        // Gold style overwrites the label colour on every draw, so any other ForeColour set on a
        // gold button's label is replaced.
        if (LabelStyle == ButtonLabelStyle.Gold) Label.ForeColour = Constants.PrimaryColour;
    }
}
