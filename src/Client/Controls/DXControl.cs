/*
 * Provides the retained control tree that every screen is built from. Each control keeps its
 * children in a list whose order is both the draw order (first drawn first) and the hit-test order
 * (last checked first), and places itself relative to its parent's display area. DXScene is the
 * root: the window feeds raw mouse and key events into it, and it turns them into hover, press,
 * click, drag-move, edge-resize, wheel and focus behaviour by walking the tree and the parent
 * chain. Three static fields tie these together: the active scene, the focused control and the
 * control under the mouse. Disposal clears those references when they point at the control being
 * disposed.
 */
using System.Drawing;
using System.Windows.Forms;
using Client.Envir;
using Library;
using Shared.Rendering;

namespace Client.Controls;

public enum ButtonType { Default, SmallButton, TabSelected, TabUnselected }
public enum ButtonLabelStyle { Default, Gold }
public enum DXMessageBoxButtons { None, OK, YesNo }
public enum DialogAction { None }
/// <summary>
/// Gold accent used for gold-styled button labels and titles; DXControl's default BorderColour uses
/// the same components.
/// </summary>
public static class Constants { public static readonly Color PrimaryColour = Color.FromArgb(198, 166, 99); }

public class DXControl
{
    /// <summary>
    /// IsVisible falls back to this root, so a control with no parent counts as visible only if it
    /// is this scene.
    /// </summary>
    public static DXScene ActiveScene { get; set; }
    /// <summary>
    /// FocusControl is where DXScene sends keyboard input; MouseControl is the topmost control
    /// under the cursor, refreshed on mouse moves.
    /// </summary>
    public static DXControl FocusControl, MouseControl;
    public static int DefaultHeight = 18, SmallButtonHeight = 16;

    DXControl parent; Point location; Size size; bool visible = true;
    public List<DXControl> Controls { get; } = new();
    /// <summary>
    /// The old parent's list drops the control before the new one adds it, so a control is never
    /// listed under two parents. Adding appends, which puts it on top for both drawing and hit
    /// tests.
    /// </summary>
    public DXControl Parent { get => parent; set { if (parent == value) return; var old = parent; old?.Controls.Remove(this); parent = value; parent?.Controls.Add(this); OnParentChanged(old, value); } }
    public Point Location { get => location; set { if (location == value) return; location = value; LocationChanged?.Invoke(this, EventArgs.Empty); } }
    public Size Size { get => size; set { if (size == value) return; var old = size; size = value; OnSizeChanged(old, value); } }
    /// <summary>
    /// Passing !value as the old value is exact because the setter returns early when nothing
    /// changes.
    /// </summary>
    public bool Visible { get => visible; set { if (visible == value) return; visible = value; OnVisibleChanged(!value, value); } }
    /// <summary>
    /// True only if every ancestor is visible and the chain ends at the active scene; a detached
    /// tree, or one rooted in a replaced scene, reports false.
    /// </summary>
    public bool IsVisible => Visible && !IsDisposed && (parent?.IsVisible ?? this == ActiveScene);
    public bool Enabled { get; set; } = true;
    public bool IsEnabled => Enabled && (parent?.IsEnabled ?? true);
    public bool IsDisposed { get; private set; }
    public bool IsControl { get; set; } = true;
    public bool PassThrough { get; set; }
    public bool DrawTexture { get; set; }
    public Color BackColour { get; set; } = Color.Empty;
    public Color ForeColour { get; set; } = Color.White;
    public bool Border { get; set; }
    public Color BorderColour { get; set; } = Color.FromArgb(198, 166, 99);
    public float Opacity { get; set; } = 1F;
    public string Hint { get; set; }
    public HintPosition HintPosition { get; set; }
    public bool Movable { get; set; }
    public bool Sort { get; set; }
    public bool AllowResize { get; set; }
    public object Tag { get; set; }
    public bool TextureValid { get; set; }
    public bool IsMoving { get; internal set; }
    public bool IsResizing { get; internal set; }
    /// <summary>
    /// Absolute screen rectangle, built by adding ancestor locations recursively; e.g. a control at
    /// (10,5) inside a window at (100,50) in a scene at (0,0) has its DisplayArea start at
    /// (110,55).
    /// </summary>
    public Rectangle DisplayArea => new(parent == null ? location : new Point(parent.DisplayArea.X + location.X, parent.DisplayArea.Y + location.Y), size);

    public event EventHandler<MouseEventArgs> MouseClick, MouseWheel;
    public event EventHandler<EventArgs> MouseEnter, MouseLeave, SizeChanged, LocationChanged, VisibleChanged, BeforeChildrenDraw, Disposing;

    protected virtual void OnParentChanged(DXControl oValue, DXControl nValue) { }
    public virtual void OnSizeChanged(Size oValue, Size nValue) => SizeChanged?.Invoke(this, EventArgs.Empty);
    /// <summary>
    /// Hiding a control also drops keyboard focus if the focused control is this control or lies
    /// inside it.
    /// </summary>
    public virtual void OnVisibleChanged(bool oValue, bool nValue) { VisibleChanged?.Invoke(this, EventArgs.Empty); if (!nValue && FocusControl != null && FocusControl.HasAncestor(this)) FocusControl = null; }
    /// <summary>
    /// Keys go to visible children topmost first and stop once one marks the event handled. The
    /// array copy lets handlers reparent or dispose controls during the loop.
    /// </summary>
    public virtual void OnKeyDown(KeyEventArgs e) { foreach (var c in Enumerable.Reverse(Controls.ToArray())) { if (e.Handled) return; if (c.IsVisible) c.OnKeyDown(e); } }
    /// <summary>
    /// A control that is disabled, or has a disabled ancestor, swallows clicks without raising
    /// MouseClick.
    /// </summary>
    public virtual void OnMouseClick(MouseEventArgs e) { if (IsEnabled) MouseClick?.Invoke(this, e); }
    public virtual void OnMouseDown(MouseEventArgs e) { }
    public virtual void OnMouseEnter() => MouseEnter?.Invoke(this, EventArgs.Empty);
    public virtual void OnMouseLeave() => MouseLeave?.Invoke(this, EventArgs.Empty);
    /// <summary>
    /// Programmatic click: the event args are null, so handlers reached this way get no mouse data.
    /// </summary>
    public void InvokeMouseClick() => OnMouseClick(null);
    /// <summary>
    /// The false result tells DXScene that nobody subscribed, so it passes the wheel event on to
    /// the parent.
    /// </summary>
    internal bool OnMouseWheel(MouseEventArgs e) { if (MouseWheel == null) return false; MouseWheel(this, e); return true; }
    /// <summary>
    /// Marks controls that take clicks. DXScene stops its search for a movable ancestor at the
    /// first such control, so pressing a button inside a window does not drag the window.
    /// </summary>
    internal bool HandlesClick => MouseClick != null || this is DXTextBox;
    /// <summary>
    /// A control counts as its own ancestor.
    /// </summary>
    public bool HasAncestor(DXControl control) { for (var c = this; c != null; c = c.parent) if (c == control) return true; return false; }

    /// <summary>
    /// Iterates a copy so children added or removed during processing don't disturb the loop, and
    /// skips disposed children.
    /// </summary>
    public virtual void Process() { foreach (var c in Controls.ToArray()) if (!c.IsDisposed) c.Process(); }
    /// <summary>
    /// Re-appending moves the control to the end of its parent's list, so it is drawn last and
    /// hit-tested first.
    /// </summary>
    public void BringToFront() { if (parent == null) return; parent.Controls.Remove(this); parent.Controls.Add(this); }
    public void InvalidateChildCache() { }

    public virtual DXControl MouseOverControl(Point p)
    {
        // Hidden, disposed and IsControl-false controls are skipped together with all their
        // children.
        if (!Visible || IsDisposed || !IsControl) return null;
        // Children are checked topmost first, and a hit anywhere in a child's subtree wins over
        // this control.
        for (int i = Controls.Count - 1; i >= 0; i--) { var c = Controls[i].MouseOverControl(p); if (c != null) return c; }
        // With PassThrough set, a control exposes its children but not its own area, so the search
        // continues with earlier siblings and then the parent.
        return !PassThrough && DisplayArea.Contains(p) ? this : null;
    }

    public void Draw()
    {
        // A zero or negative size skips the control and all its children.
        if (!Visible || IsDisposed || size.Width <= 0 || size.Height <= 0) return;
        DrawControl();
        // Runs after the control's own background but before its children, so subscribers can draw
        // between those two layers.
        BeforeChildrenDraw?.Invoke(this, EventArgs.Empty);
        for (int i = 0; i < Controls.Count; i++) Controls[i].Draw();
        // Drawn after the children so they cannot cover it.
        if (Border) DrawBorder();
    }
    /// <summary>
    /// Drawn only when DrawTexture is set and the colour is not fully transparent. Opacity scales
    /// alpha: alpha 200 at opacity 0.5 gives 100.
    /// </summary>
    protected virtual void DrawControl() { if (DrawTexture && BackColour.A > 0) RenderingPipelineManager.FillRectangle(DisplayArea, Color.FromArgb((int)(BackColour.A * Opacity), BackColour)); }
    /// <summary>
    /// Width and height minus one keep the right and bottom edges inside the area, because
    /// DrawRectangle covers one pixel beyond the given size.
    /// </summary>
    protected virtual void DrawBorder() { using var pen = new Pen(BorderColour); RenderingPipelineManager.Graphics?.DrawRectangle(pen, DisplayArea.X, DisplayArea.Y, size.Width - 1, size.Height - 1); }

    /// <summary>
    /// The tint's alpha is scaled by the given control's Opacity unless no control is given or its
    /// Opacity is 1 or more. A null source draws the whole image.
    /// </summary>
    public static void PresentTexture(RenderTexture texture, Rectangle? source, DXControl parent, Rectangle displayArea, Color colour, DXControl control)
    {
        if (!texture.IsValid) return;
        RenderingPipelineManager.DrawTexture(texture, source ?? new Rectangle(Point.Empty, texture.Image.Size), displayArea, control == null || control.Opacity >= 1F ? colour : Color.FromArgb((int)(colour.A * control.Opacity), colour));
    }
    public static void PresentTexture(RenderTexture texture, DXControl parent, Rectangle displayArea, Color colour, DXControl control) => PresentTexture(texture, null, parent, displayArea, colour, control);

    public void Dispose() => Dispose(true);
    protected virtual void Dispose(bool disposing)
    {
        // A second Dispose does nothing. The flag is set before the event and before the children
        // are disposed, so IsVisible and MouseOverControl already treat the control as gone.
        if (IsDisposed) return;
        IsDisposed = true; Disposing?.Invoke(this, EventArgs.Empty);
        // Disposes the children from a copy, because each child's Parent = null removes it from
        // this list.
        foreach (var c in Controls.ToArray()) c.Dispose();
        Parent = null;
        if (MouseControl == this) MouseControl = null;
        if (FocusControl == this) FocusControl = null;
    }
}

public class DXScene : DXControl
{
    /// <summary>
    /// Press-to-release state: the pressed control, the control being dragged or resized, and the
    /// cursor offsets used for each.
    /// </summary>
    DXControl pressed, moving, resizing; Point moveOffset, mouse, resizeOffset;
    public DXScene(Size size) { Size = size; DrawTexture = true; BackColour = Color.Black; }

    public void MouseMove(Point p)
    {
        mouse = p;
        // While dragging, hover tracking pauses and the grab offset is kept. E.g. grabbing a
        // window at (100,50) at point (130,60) gives an offset of (30,10), so moving the cursor to
        // (200,100) puts the window at (170,90).
        if (moving != null) { moving.IsMoving = true; moving.Location = new Point(p.X - moveOffset.X, p.Y - moveOffset.Y); return; }
        if (resizing != null)
        {
            var r = resizing.DisplayArea; var c = resizing is DXTab { CurrentTabControl: { } host } ? host : resizing; // a tab takes its size from its tab control
            // A negative offset component means that edge wasn't grabbed, so that dimension stays
            // the same. Otherwise the new size keeps the grab gap, with at least 100 width and 50
            // height. E.g. area x=100, grabbed 3px inside the right edge, cursor at x=350: width =
            // max(100, 350-100+3) = 253.
            int width = resizeOffset.X < 0 ? r.Width : Math.Max(100, p.X - r.X + resizeOffset.X), height = resizeOffset.Y < 0 ? r.Height : Math.Max(50, p.Y - r.Y + resizeOffset.Y);
            // The change is applied as a delta, so when the target is a tab's host, the host grows
            // by the amount the tab would.
            c.Size = new Size(c.Size.Width + width - r.Width, c.Size.Height + height - r.Height); return;
        }
        var over = MouseOverControl(p);
        if (over == MouseControl) return;
        // Leave fires on the old control before Enter fires on the new one; nothing fires while
        // the cursor stays over the same control.
        var old = MouseControl; MouseControl = over; old?.OnMouseLeave(); over?.OnMouseEnter();
    }
    public void MouseDownAt(MouseEventArgs e)
    {
        // Refreshes MouseControl for the press point, because a move event may not have come
        // before the press.
        MouseMove(e.Location);
        // Focus moves to the pressed control, or clears when empty space is pressed.
        pressed = MouseControl; FocusControl = pressed;
        // Only the nearest sortable control, starting with the pressed one itself, is raised.
        for (var c = pressed; c != null && c != this; c = c.Parent) if (c.Sort) { c.BringToFront(); break; }
        if (pressed == null) return;
        for (var c = pressed; c != null && c != this; c = c.Parent)
        {
            var r = c.DisplayArea; int right = r.Right - e.X, bottom = r.Bottom - e.Y;
            // A press within 5 pixels of the right or bottom edge of a resizable control or
            // ancestor starts a resize. Clearing pressed skips OnMouseDown and the click on
            // release.
            if (c.AllowResize && r.Contains(e.Location) && (right <= 5 || bottom <= 5)) { resizing = c; c.IsResizing = true; resizeOffset = new Point(right <= 5 ? right : -1, bottom <= 5 ? bottom : -1); pressed = null; return; }
        }
        pressed.OnMouseDown(e);
        for (var c = pressed; c != null && c != this; c = c.Parent)
        {
            // Movable is checked before HandlesClick, so a movable control that handles clicks can
            // still be dragged, while a clickable child stops the search.
            if (c.Movable) { moving = c; moveOffset = new Point(e.X - c.Location.X, e.Y - c.Location.Y); break; }
            if (c.HandlesClick) break;
        }
    }
    public void MouseUpAt(MouseEventArgs e)
    {
        // Drag and resize end before the hover refresh so that MouseMove goes back to normal hit
        // testing.
        if (moving != null) { moving.IsMoving = false; moving = null; }
        if (resizing != null) { resizing.IsResizing = false; resizing = null; }
        MouseMove(e.Location);
        // A click fires only when the release lands on the same control that was pressed.
        if (pressed != null && pressed == MouseControl) pressed.OnMouseClick(e);
        pressed = null;
    }
    /// <summary>
    /// The wheel event bubbles from the control under the cursor up through its ancestors until one
    /// has a MouseWheel subscriber.
    /// </summary>
    public void MouseWheelAt(MouseEventArgs e) { for (var c = MouseOverControl(e.Location); c != null; c = c.Parent) if (c.OnMouseWheel(e)) return; }
    /// <summary>
    /// A visible focused text box gets key-downs exclusively; otherwise the whole tree gets them,
    /// topmost first.
    /// </summary>
    public void KeyDown(KeyEventArgs e) { if (FocusControl is DXTextBox box && box.IsVisible) box.OnKeyDown(e); else OnKeyDown(e); }
    public void KeyPress(KeyPressEventArgs e) { if (FocusControl is DXTextBox box && box.IsVisible) box.OnKeyPress(e); }

    public void DrawScene()
    {
        Draw();
        // Shows only the first non-empty hint found going up from the hovered control.
        for (var c = MouseControl; c != null; c = c.Parent)
        {
            if (string.IsNullOrEmpty(c.Hint)) continue;
            var g = RenderingPipelineManager.Graphics; var font = new Font(Config.FontName, CEnvir.FontSize(8F));
            // Placed offset from the cursor but pulled back to stay at least 8 pixels inside the
            // scene's right and bottom edges.
            var s = TextRenderer.MeasureText(c.Hint, font); var r = new Rectangle(Math.Min(mouse.X + 12, Size.Width - s.Width - 8), Math.Min(mouse.Y + 18, Size.Height - s.Height - 8), s.Width + 6, s.Height + 4);
            RenderingPipelineManager.FillRectangle(r, Color.FromArgb(230, 20, 18, 16)); g.DrawRectangle(Pens.DarkGoldenrod, r);
            TextRenderer.DrawText(g, c.Hint, font, new Point(r.X + 3, r.Y + 2), Color.White); font.Dispose(); break;
        }
    }
}
