/*
 * Draws the world around the user: placeholder ground, weather layers, and a coloured box with a
 * name for each visible, living object. Tiles convert to screen pixels relative to the user's tile
 * through static offsets set from the control size, so every MapControl shares them. AddObject
 * replaces any object with the same ObjectID, and moves are reported to the weather renderer
 * before the location changes so it sees old and new tiles. Drawing goes floor, ground weather,
 * objects, then sky, all at the weather time latched in Process.
 */
using System.Drawing;
using System.Windows.Forms;
using Client.Controls;
using Client.Envir;
using Client.Models;
using Library;
using Library.SystemModels;
using Shared.Rendering;

namespace Client.Scenes.Views;

public sealed class Cell
{
    public int BackImage { get; set; }
    public int MiddleImage { get; set; }
    public int FrontImage { get; set; }
    public bool Flag { get; set; }
}

public sealed class MapControl : DXControl
{
    /// <summary>
    /// Static, so ScreenPoint and drawing share one user across the class.
    /// </summary>
    public static UserObject User;
    /// <summary>
    /// OffSetX and OffSetY are half the control in whole tiles, placing the user's tile at that
    /// column and row; the pixel offsets are added after tile conversion.
    /// </summary>
    public static int OffSetX, OffSetY, PixelOffsetX, PixelOffsetY;
    public Cell[,] Cells { get; private set; }
    public int Width { get; private set; }
    public int Height { get; private set; }
    public MapInfo MapInfo { get; private set; }
    public List<MapObject> Objects { get; } = new();
    public WorldWeatherRenderer Weather { get; } = new();
    RenderTexture floor;
    /// <summary>
    /// Clock reading passed to every weather draw call.
    /// </summary>
    double weatherTime;

    public MapControl(GameScene scene)
    {
        Parent = scene; Size = scene.Size; IsControl = false;
        OffSetX = Size.Width / 2 / Globals.CellWidth; OffSetY = Size.Height / 2 / Globals.CellHeight;
    }

    // No map files ship with this client: a map is a blank placeholder of MapInfo's size, all open ground.
    public void LoadMap(MapInfo info)
    {
        // A null info gives a 100 x 100 map, and each side is at least 1.
        MapInfo = info; Width = Math.Max(1, info?.Width ?? 100); Height = Math.Max(1, info?.Height ?? 100);
        Cells = new Cell[Width, Height];
        for (int x = 0; x < Width; x++) for (int y = 0; y < Height; y++) Cells[x, y] = new Cell { BackImage = 1 };
        Weather.Reset(info);
    }

    public void MoveObject(uint id, Point location)
    {
        var o = Objects.FirstOrDefault(x => x.ObjectID == id); if (o == null) return;
        // The old location goes to the renderer before it is overwritten.
        Weather.TrackMove(o, o.CurrentLocation, location, WorldWeatherClock.Seconds); o.CurrentLocation = location;
    }

    // Weather animates at the renderer's own refresh rate; its sounds follow the clock every frame.
    public override void Process()
    {
        base.Process();
        double seconds = WorldWeatherClock.Seconds;
        Weather.Update(this, seconds);
        if (Weather.ShouldRefresh(seconds)) weatherTime = seconds;
    }

    // The floor layer is a screen-sized placeholder texture of plain ground, filled once.
    static RenderTexture GroundTexture(Size size)
    {
        var texture = RenderingPipelineManager.CreateTexture(size);
        using var bits = RenderingPipelineManager.LockTexture(texture, TextureLockMode.WriteOnly);
        // One row of ARGB pixels is built and copied into each texture row; rows start Pitch bytes
        // apart, which can be more than the width times four.
        int[] row = Enumerable.Repeat(Color.FromArgb(46, 58, 38).ToArgb(), size.Width).ToArray();
        for (int y = 0; y < size.Height; y++) System.Runtime.InteropServices.Marshal.Copy(row, 0, bits.DataPointer + y * bits.Pitch, row.Length);
        return texture;
    }

    public void AddObject(MapObject o) { RemoveObject(o.ObjectID); Objects.Add(o); }
    public void RemoveObject(uint id) => Objects.RemoveAll(x => x.ObjectID == id);

    /// <summary>
    /// A tile two columns right of the user lands at (OffSetX + 2) * CellWidth + PixelOffsetX.
    /// </summary>
    public Point ScreenPoint(Point tile) => new((tile.X - User.CurrentLocation.X + OffSetX) * Globals.CellWidth + PixelOffsetX, (tile.Y - User.CurrentLocation.Y + OffSetY) * Globals.CellHeight + PixelOffsetY);

    protected override void DrawControl()
    {
        if (User == null) return;
        // Created on first draw at the control's size.
        if (!floor.IsValid) floor = GroundTexture(Size);
        Weather.DrawTerrainFloor(this, floor, new Rectangle(Point.Empty, Size), DisplayArea, weatherTime);
        Weather.DrawGround(this, weatherTime);
        using var font = new Font(Client.Envir.Config.FontName, 8F);
        // The user is appended, so it is drawn after all other objects.
        foreach (var o in Objects.Concat(new[] { User }).Where(o => o.Visible && !o.Dead))
        {
            var p = ScreenPoint(o.CurrentLocation);
            // The user is steel blue and every other object red.
            RenderingPipelineManager.FillRectangle(new Rectangle(p.X + 12, p.Y - 16, 24, 40), o == User ? Color.SteelBlue : Color.IndianRed);
            TextRenderer.DrawText(RenderingPipelineManager.Graphics, o.Name, font, new Rectangle(p.X - 26, p.Y - 32, 100, 14), Color.White, TextFormatFlags.HorizontalCenter);
        }
        Weather.DrawSky(this, weatherTime);
    }

    protected override void Dispose(bool disposing)
    {
        Weather.Dispose();
        // The texture is reset after release so it isn't released again.
        if (floor.IsValid) { RenderingPipelineManager.ReleaseTexture(floor); floor = default; }
        base.Dispose(disposing);
    }
}
