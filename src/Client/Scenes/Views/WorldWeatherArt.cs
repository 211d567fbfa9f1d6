/*
 * Builds one 512x320 premultiplied-ARGB sprite sheet of 35 weather tiles with GDI+, filling
 * indices 0–34 in row-major order through Source. CreateAtlas draws vector shapes straight onto
 * the sheet and blits per-pixel tiles from SnowCover, MistCloud and DustCloud. Those three shade
 * from Noise, a smoothstep-interpolated value noise built on WorldWeatherRules.Hash. Every Random
 * and noise seed is a fixed constant, and disposing the returned bitmap is left to the caller.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using Library;
namespace Client.Scenes.Views;
/// <summary>Handcrafted 64px climate/wind/condition atlas.</summary>
public static class WorldWeatherArt
{
    public const int Tile = 64;
    public const int Width = Tile * 8;
    public const int Height = Tile * 5;
    /// <summary>
    /// The 8x5 grid has 40 cells, but only indices 0–34 are drawn, so the last five cells of the
    /// bottom row stay transparent.
    /// </summary>
    public const int SpriteCount = 35;

    /// <summary>
    /// Row-major with 8 columns: index 13 gives column 13 % 8 = 5 and row 13 / 8 = 1, so x 320 and
    /// y 64. Out-of-range indices are not checked.
    /// </summary>
    public static Rectangle Source(int index) => new(index % 8 * Tile, index / 8 * Tile, Tile, Tile);
    public static Bitmap CreateAtlas()
    {
        var bitmap = new Bitmap(Width, Height, PixelFormat.Format32bppPArgb);
        using var graphics = Graphics.FromImage(bitmap);
        graphics.SmoothingMode = SmoothingMode.AntiAlias;
        // Tiles 0–7 are ground patches: 0–3 get a noise snow cover, and 4–7 get a dark gradient
        // pool with a crack and glare strokes.
        for (var index = 0; index < 8; index++)
        {
            // Drawing inside the translated state lets the tile code use local 0–63 coordinates.
            // The matching Restore undoes the offset so it does not add up across tiles.
            var tile = Source(index); var state = graphics.Save(); graphics.TranslateTransform(tile.X, tile.Y);
            // Each tile gets its own seed, for example index 2 gives 793 + 234 = 1027.
            var jitter = new Random(793 + index * 117);
            var points = new PointF[16];
            for (var point = 0; point < points.Length; point++)
            {
                var angle = point * Math.PI * 2 / points.Length;
                var scale = 0.77f + (float)jitter.NextDouble() * 0.20f;
                // Points lie on a 29x18 ellipse around the tile center, each radius scaled by a
                // random 0.77–0.97, so the outline is a wobbly blob.
                points[point] = new(32 + (float)Math.Cos(angle) * 29 * scale, 32 + (float)Math.Sin(angle) * 18 * scale);
            }
            using var path = new GraphicsPath();
            path.AddClosedCurve(points, .65f);
            if (index < 4)
            {
                // Uses the same per-tile seed as the jitter, so each of tiles 0–3 has a different
                // snow pattern.
                using var cover = SnowCover(793 + index * 117);
                graphics.DrawImageUnscaled(cover, 0, 0);
            }
            else
            {
                // The path gradient is darkest at the blob center and fades to fully transparent
                // at its rim.
                using var brush = new PathGradientBrush(path) { CenterColor = Color.FromArgb(170, 26, 51, 68), SurroundColors = [Color.FromArgb(0, 49, 71, 83)] };
                graphics.FillPath(brush, path);
                using var crack = new Pen(Color.FromArgb(110, 176, 206, 219), 1.5f);
                graphics.DrawArc(crack, 12, 23, 37, 15, 12, 135);
                using var glare = new Pen(Color.FromArgb(100, 208, 230, 239), 1.5f);
                graphics.DrawLine(glare, 23, 28, 39, 28); graphics.DrawLine(glare, 17, 32, 28, 32);
            }
            graphics.Restore(state);
        }
        for (var ring = 8; ring < 12; ring++)
        {
            // Tiles 8–11 are single flattened ripple rings with radius 6, 13, 20, 27. Height is
            // 0.76 of the radius, and alpha drops 155, 125, 95, 65.
            var tile = Source(ring); var radius = 6 + (ring - 8) * 7;
            using var pen = new Pen(Color.FromArgb(155 - (ring - 8) * 30, 188, 219, 235), 1.2f);
            graphics.DrawEllipse(pen, tile.X + 32 - radius, tile.Y + 32 - radius * .38f, radius * 2, radius * .76f);
        }
        // Tile 12 is a radial glow of radius 15 around the tile center with a brighter 10px core
        // on top.
        var flake = Source(12);
        using (var path = new GraphicsPath())
        {
            path.AddEllipse(flake.X + 17, flake.Y + 17, 30, 30);
            using var glow = new PathGradientBrush(path) { CenterColor = Color.FromArgb(255, 250, 253, 255), SurroundColors = [Color.Transparent] };
            graphics.FillPath(glow, path);
        }
        using (var core = new SolidBrush(Color.FromArgb(230, 250, 253, 255))) graphics.FillEllipse(core, flake.X + 27, flake.Y + 27, 10, 10);
        var rain = Source(13);
        // Tile 13 is written pixel by pixel as a vertical streak in columns 28–35 and rows 6–57.
        for (var row = 6; row < 58; row++)
            for (var column = 28; column <= 35; column++)
            {
                // The Gaussian across columns is centered at 31.5. Columns 31 and 32 get
                // exp(-0.16) ≈ 0.85 and column 28 about 0.0004.
                var mask = Math.Exp(-Math.Pow((column - 31.5) / 1.25, 2));
                // The sine fades the ends: row 6 gives 0 and row 32 gives 1, so peak alpha is
                // about 190 * 0.85 ≈ 161.
                var faint = Math.Sin((row - 6) / 52d * Math.PI);
                bitmap.SetPixel(rain.X + column, rain.Y + row, Color.FromArgb((int)(190 * mask * faint), 202, 220, 233));
            }
        using (var soft = MistCloud(4187)) graphics.DrawImageUnscaled(soft, Source(14).Location);
        var halo = Source(15);
        // Tile 15 is a plain 16px plus sign.
        using (var pen = new Pen(Color.FromArgb(220, 241, 251, 255), 2f))
        { graphics.DrawLine(pen, halo.X + 24, halo.Y + 32, halo.X + 40, halo.Y + 32); graphics.DrawLine(pen, halo.X + 32, halo.Y + 25, halo.X + 32, halo.Y + 39); }
        for (var gust = 16; gust < 20; gust++)
        {
            var tile = Source(gust); var state = graphics.Save(); graphics.TranslateTransform(tile.X, tile.Y);
            // Tiles 16–19 share one streak shape. Only the second point's y varies with gust % 3:
            // 24, 23, 25, 24.
            using var streak = new GraphicsPath(); streak.AddClosedCurve(new PointF[] { new(2, 35), new(15, 25 - gust % 3), new(39, 26), new(62, 33), new(44, 40), new(18, 41) }, .5f);
            using var brush = new PathGradientBrush(streak) { CenterColor = Color.FromArgb(225, 171, 119, 53), SurroundColors = [Color.FromArgb(0, 166, 127, 69)] };
            graphics.FillPath(brush, streak);
            using var hush = new SolidBrush(Color.FromArgb(32, 242, 197, 111));
            graphics.FillEllipse(hush, 16, 29, 29, 7);
            graphics.Restore(state);
        }
        // Tile 20 scatters twelve dots. Random.Next excludes its upper bound, so offsets are 8–53,
        // alpha 130–224, and sizes 3–5 by 3–4.
        var mud = Source(20); var random = new Random(8817);
        for (var pebble = 0; pebble < 12; pebble++)
        {
            var color = Color.FromArgb(random.Next(130, 225), 133, 92, 43);
            using var brush = new SolidBrush(color);
            graphics.FillEllipse(brush, mud.X + random.Next(8, 54), mud.Y + random.Next(8, 54), 3 + pebble % 3, 3 + pebble % 2);
        }
        foreach (var phenomenon in (int[])[21, 22])
        {
            // Tiles 21 and 22 get dust clouds seeded 4137 and 4334.
            using var cloud = DustCloud(phenomenon * 197); graphics.DrawImageUnscaled(cloud, Source(phenomenon).Location);
        }
        var sand = Source(23);
        using (var body = new SolidBrush(Color.FromArgb(225, 250, 210, 132)))
        { graphics.FillEllipse(body, sand.X + 24, sand.Y + 25, 14, 10); graphics.FillEllipse(body, sand.X + 42, sand.Y + 35, 8, 5); }
        // Tiles 24–31 are footprint pairs rotated about the tile center by 0, 45, 90 or 135
        // degrees (footprint % 4 * 45). 24–27 are elongated prints, and 28–31 are pads with three
        // toes each.
        for (var footprint = 24; footprint < 32; footprint++)
        {
            var tile = Source(footprint); var state = graphics.Save(); graphics.TranslateTransform(tile.X + 32, tile.Y + 32);
            graphics.RotateTransform(footprint % 4 * 45);
            using var dust = new SolidBrush(Color.FromArgb(195, 77, 100, 119));
            using var edge = new Pen(Color.FromArgb(115, 248, 251, 254), 1.5f);
            if (footprint < 28)
            { graphics.FillEllipse(dust, -14, -16, 9, 20); graphics.FillEllipse(dust, 5, -6, 9, 20); graphics.DrawArc(edge, -14, -16, 9, 20, 20, 150); graphics.DrawArc(edge, 5, -6, 9, 20, 20, 150); }
            else
            {
                foreach (var offset in (int[])[-13, 8])
                {
                    graphics.FillEllipse(dust, offset, -1, 9, 10);
                    graphics.FillEllipse(dust, offset - 2, -9, 5, 6);
                    graphics.FillEllipse(dust, offset + 3, -12, 5, 6);
                    graphics.FillEllipse(dust, offset + 8, -8, 5, 6);
                }
            }
            graphics.Restore(state);
        }
        // Tile 32 is a filled curved shape crossed by one dark line.
        var leaf = Source(32);
        using (var cloth = new SolidBrush(Color.FromArgb(245, 171, 111, 43)))
        { graphics.FillClosedCurve(cloth, new Point[] { new(leaf.X + 9, leaf.Y + 40), new(leaf.X + 24, leaf.Y + 17), new(leaf.X + 53, leaf.Y + 22), new(leaf.X + 40, leaf.Y + 43) }); }
        using (var crack = new Pen(Color.FromArgb(240, 87, 69, 26), 2f))
            graphics.DrawLine(crack, leaf.X + 10, leaf.Y + 43, leaf.X + 46, leaf.Y + 25);
        var flame = Source(33);
        // Tile 33 draws 42 three-point polylines from a fixed-seed Random, bending between two
        // points around the center.
        var ash = new Random(9271);
        using (var ember = new Pen(Color.FromArgb(230, 125, 91, 43), 1.7f))
            for (var spark = 0; spark < 42; spark++)
            {
                var angle = ash.NextDouble() * Math.PI * 2;
                var center = new PointF(flame.X + 32 + (float)Math.Cos(angle) * ash.Next(5, 24), flame.Y + 32 + (float)Math.Sin(angle) * ash.Next(5, 22));
                var side = new PointF(flame.X + 32 + (float)Math.Cos(angle + .8) * ash.Next(12, 26), flame.Y + 32 + (float)Math.Sin(angle + .8) * ash.Next(12, 25));
                graphics.DrawLines(ember, new PointF[] { center, new(flame.X + ash.Next(22, 42), flame.Y + ash.Next(22, 42)), side });
            }
        // Tile 34 is three stacked lines that shorten downward.
        var pressure = Source(34);
        using (var sonic = new Pen(Color.FromArgb(190, 229, 239, 246), 2f))
        { graphics.DrawLine(sonic, pressure.X + 15, pressure.Y + 28, pressure.X + 48, pressure.Y + 28); graphics.DrawLine(sonic, pressure.X + 21, pressure.Y + 33, pressure.X + 43, pressure.Y + 33); graphics.DrawLine(sonic, pressure.X + 28, pressure.Y + 37, pressure.X + 39, pressure.Y + 37); }
        return bitmap;
    }
    private static Bitmap SnowCover(int seed)
    {
        var bitmap = new Bitmap(Tile, Tile, PixelFormat.Format32bppPArgb);
        for (var y = 0; y < Tile; y++) for (var x = 0; x < Tile; x++)
        {
            // Dividing by 63 makes u and v reach exactly 0 and 1 at the edge pixels, and cx, cy
            // span -1..1.
            var u = x / 63d; var v = y / 63d; var cx = (u - .5) * 2; var cy = (v - .5) * 2;
            // Radial falloff 1.05 - r² is jittered by noise, then multiplied by 2.8 and clamped.
            // The middle saturates at 1 and the fade happens near the rim.
            var body = Math.Clamp((1.05 - cx * cx - cy * cy + (Noise(seed + 2, u * 5, v * 5) - .5) * .5) * 2.8, 0, 1);
            // Distance to the nearest border times 10 fades the outer tenth of the tile (about
            // 6px) to zero, so alpha is 0 on the edge pixels.
            body *= Math.Clamp(Math.Min(Math.Min(u, 1 - u), Math.Min(v, 1 - v)) * 10, 0, 1);
            // Sine warping of u gives the relief wavy streaks, and the weights .65 and .35 sum to
            // 1.
            var relief = Noise(seed, u * 4 + Math.Sin(v * 9) * .5, v * 4) * .65 + Noise(seed + 1, u * 11, v * 11) * .35;
            // Only relief above 0.3 shows, reaching full at about 0.59, so the snow breaks into
            // patches.
            var crest = Math.Clamp((relief - .3) * 3.5, 0, 1) * body;
            // With relief within 0..1, shadow is 0–14, which keeps 241 + 14 at 255.
            var shadow = (int)(relief * 14);
            bitmap.SetPixel(x, y, Color.FromArgb((int)(crest * 225), 230 + shadow, 237 + shadow, 241 + shadow));
        }
        return bitmap;
    }
    private static Bitmap MistCloud(int seed)
    {
        var bitmap = new Bitmap(Tile, Tile, PixelFormat.Format32bppPArgb);
        for (var y = 0; y < Tile; y++) for (var x = 0; x < Tile; x++)
        {
            // Sampling at pixel centers keeps u and v symmetric about 0.5.
            var u = (x + .5) / Tile; var v = (y + .5) / Tile;
            // The parabolic body is 1 at the center and 0 on and outside the inscribed circle.
            var body = Math.Max(0, 1 - Math.Pow((u - .5) * 2, 2) - Math.Pow((v - .5) * 2, 2));
            var noise = Noise(seed, u * 4 + Math.Sin(v * 8) * .6, v * 3) * .7 + Noise(seed + 1, u * 9, v * 7) * .3;
            // Example: at the center with noise 0.7, (0.55 * 1.8 = 0.99) * 1 * 220 gives alpha
            // 217. The exponent 0.65 widens the opaque core.
            var alpha = (int)(Math.Clamp((noise - .15) * 1.8, 0, 1) * Math.Pow(body, .65) * 220);
            bitmap.SetPixel(x, y, Color.FromArgb(alpha, 199, 211, 216));
        }
        return bitmap;
    }
    private static Bitmap DustCloud(int seed)
    {
        var bitmap = new Bitmap(Tile, Tile, PixelFormat.Format32bppPArgb);
        for (var y = 0; y < Tile; y++) for (var x = 0; x < Tile; x++)
        {
            var u = (x + .5) / Tile; var v = (y + .5) / Tile;
            var body = Math.Max(0, 1 - Math.Pow((u - .5) * 2, 2) - Math.Pow((v - .5) * 2, 2));
            // The seed also shifts the sine phase, so the two dust tiles warp differently, not
            // just sample different noise.
            var a = u * 5 + Math.Sin(v * 8 + seed) * .65;
            var b = v * 5 + Math.Sin(u * 7 - seed) * .55;
            // Three octaves weighted 1, .55 and .25 are divided by their sum of 1.8.
            var noise = (Noise(seed, a, b) + Noise(seed + 1, a * 2, b * 2) * .55 + Noise(seed + 2, a * 4, b * 4) * .25) / 1.8;
            // Noise below 0.23 is transparent, and full strength needs about 0.66 before the body
            // falloff and the 235 cap.
            var alpha = (int)(Math.Clamp((noise - .23) * 2.3, 0, 1) * Math.Pow(body, .85) * 235);
            // Denser spots also get lighter and warmer, since each channel rises with noise.
            bitmap.SetPixel(x, y, Color.FromArgb(alpha, 142 + (int)(noise * 42), 98 + (int)(noise * 36), 46 + (int)(noise * 27)));
        }
        return bitmap;
    }
    private static double Noise(int seed, double x, double y)
    {
        // Floor, not truncation, so negative inputs use the lower lattice cell: -0.3 gives ix -1
        // and fx 0.7.
        var ix = (int)Math.Floor(x); var iy = (int)Math.Floor(y);
        var fx = x - ix; var fy = y - iy;
        // Smoothstep 3t² - 2t³ gives zero slope at cell corners, so the noise shows no creases
        // along lattice lines.
        fx = fx * fx * (3 - 2 * fx); fy = fy * fy * (3 - 2 * fy);
        var a = WorldWeatherRules.Hash(seed, ix, iy) / (double)uint.MaxValue;
        var b = WorldWeatherRules.Hash(seed, ix + 1, iy) / (double)uint.MaxValue;
        var c = WorldWeatherRules.Hash(seed, ix, iy + 1) / (double)uint.MaxValue;
        var d = WorldWeatherRules.Hash(seed, ix + 1, iy + 1) / (double)uint.MaxValue;
        // Bilinear blend of the four corner hashes using the eased fractions.
        return (a + (b - a) * fx) * (1 - fy) + (c + (d - c) * fx) * fy;
    }
}
