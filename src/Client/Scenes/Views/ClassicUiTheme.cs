/*
 * Shared helpers give controls the obsidian look. Frame replaces a control's own texture and
 * border with a painted canvas child. Label and Button build preset children at given positions.
 * Clamp keeps a point inside the screen in the same way as the HUD layout.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Client.Controls;

namespace Client.Scenes.Views;

internal static class ClassicUiTheme
{
    internal static readonly Color Gold = ObsidianDrawing.Gold;
    internal static readonly Color Muted = ObsidianDrawing.Muted;

    internal static void Frame(DXControl control)
    {
        control.DrawTexture = false;
        control.Border = false;
        // The frame is painted over the canvas's current size, starting at its origin.
        var art = new ObsidianCanvas { Parent = control, Size = control.Size, Paint = (g, s) => ObsidianDrawing.Frame(g, new Rectangle(Point.Empty, s), 45) };
        control.Controls.Remove(art);
        // Removing and then inserting puts the canvas at index 0 of the child list, with no
        // duplicate entry.
        control.Controls.Insert(0, art);
        // The canvas is sized only once at creation, so this keeps it matching the control when
        // the control is resized.
        control.SizeChanged += (_, _) => art.Size = control.Size;
    }
    /// <summary>
    /// Title labels use size 21 and the bold flag, while other labels use 11; long text is cut with
    /// an ellipsis.
    /// </summary>
    internal static DXLabel Label(DXControl parent, string text, int x, int y, int w, int h, Color colour, bool title = false) =>
        new() { Parent = parent, Text = text, Location = new Point(x, y), Size = new Size(w, h), AutoSize = false, ForeColour = colour, IsControl = false, Outline = false, Font = ObsidianDrawing.Font(title ? 21 : 11, title, false), DrawFormat = TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter };
    internal static DXButton Button(DXControl parent, string text, int x, int y, int w, Action action)
    {
        var b = new ObsidianButton { Parent = parent, Location = new Point(x, y), Size = new Size(w, 29), Label = { Text = text } };
        // The action runs on every mouse click on the button.
        b.MouseClick += (_, _) => action(); return b;
    }
    internal static Point Clamp(Point p, Size s, Size screen) => new(Math.Clamp(p.X, 0, Math.Max(0, screen.Width - s.Width)), Math.Clamp(p.Y, 0, Math.Max(0, screen.Height - s.Height)));
}
