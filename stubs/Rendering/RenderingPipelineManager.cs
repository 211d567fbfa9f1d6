// Stand-in for the client's DirectX rendering pipeline: textures are GDI+ bitmaps and every draw
// goes straight onto a back-buffer bitmap that TargetForm paints. Nothing is batched.
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Numerics;

namespace Shared.Rendering;

public enum TextureLockMode { WriteOnly, Discard }
public enum TextureFilterMode { Point, Linear }
public enum BlendMode { Normal }
public enum RenderTextureFormat { ARGB }
public enum RenderTextureUsage { Dynamic }
public enum RenderTexturePool { Managed }

public struct RenderTexture
{
    internal Bitmap Image;
    public RenderTexture(Bitmap image) => Image = image;
    public bool IsValid => Image != null;
}

public interface ITextureCacheItem { DateTime ExpireTime { get; set; } void DisposeTexture(); }

public sealed class TextureLock : IDisposable
{
    readonly Bitmap image; readonly BitmapData data;
    internal TextureLock(Bitmap image) { this.image = image; data = image.LockBits(new Rectangle(Point.Empty, image.Size), ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb); }
    public IntPtr DataPointer => data.Scan0;
    public int Pitch => data.Stride;
    public void Dispose() => image.UnlockBits(data);
}

public static class RenderingPipelineManager
{
    static readonly List<ITextureCacheItem> cache = new();
    static bool blending; static float blendRate = 1F; static BlendMode blendMode; static TextureFilterMode filter = TextureFilterMode.Point;
    public static Bitmap Frame { get; private set; }
    public static Graphics Graphics { get; private set; }

    public static Graphics BeginFrame(Size size)
    {
        if (Frame == null || Frame.Size != size) { Graphics?.Dispose(); Frame?.Dispose(); Frame = new Bitmap(Math.Max(1, size.Width), Math.Max(1, size.Height), PixelFormat.Format32bppArgb); Graphics = Graphics.FromImage(Frame); }
        Graphics.ResetClip(); Graphics.Clear(Color.Black); return Graphics;
    }
    public static RenderTexture CreateTexture(Size size) => new(new Bitmap(Math.Max(1, size.Width), Math.Max(1, size.Height), PixelFormat.Format32bppArgb));
    public static RenderTexture CreateTexture(Size size, RenderTextureFormat format, RenderTextureUsage usage, RenderTexturePool pool) => CreateTexture(size);
    public static TextureLock LockTexture(RenderTexture texture, TextureLockMode mode) => new(texture.Image);
    public static void ReleaseTexture(RenderTexture texture) => texture.Image?.Dispose();
    public static void RegisterTextureCache(ITextureCacheItem item) { if (!cache.Contains(item)) cache.Add(item); }
    public static void UnregisterTextureCache(ITextureCacheItem item) => cache.Remove(item);
    public static void ExpireTextures(DateTime now) { foreach (var item in cache.Where(i => i.ExpireTime < now).ToArray()) item.DisposeTexture(); }
    public static bool IsBlending() => blending;
    public static float GetBlendRate() => blendRate;
    public static BlendMode GetBlendMode() => blendMode;
    public static void SetBlend(bool enabled, float rate = 1F, BlendMode mode = BlendMode.Normal) { blending = enabled; blendRate = rate; blendMode = mode; }
    public static TextureFilterMode GetTextureFilter() => filter;
    public static void SetTextureFilter(TextureFilterMode mode) { filter = mode; if (Graphics != null) Graphics.InterpolationMode = mode == TextureFilterMode.Linear ? InterpolationMode.Bilinear : InterpolationMode.NearestNeighbor; }
    public static void FlushSprite() { }
    public static void FillRectangle(Rectangle rect, Color colour) { using var b = new SolidBrush(Alpha(colour)); Graphics?.FillRectangle(b, rect); }

    public static void DrawTexture(RenderTexture texture, Rectangle source, RectangleF destination, Color colour)
    {
        if (Graphics == null || !texture.IsValid) return;
        colour = Alpha(colour);
        if (colour.ToArgb() == Color.White.ToArgb()) { Graphics.DrawImage(texture.Image, destination, source, GraphicsUnit.Pixel); return; }
        using var attributes = new ImageAttributes();
        attributes.SetColorMatrix(new ColorMatrix { Matrix00 = colour.R / 255F, Matrix11 = colour.G / 255F, Matrix22 = colour.B / 255F, Matrix33 = colour.A / 255F });
        // libgdiplus recolours the whole image for every tinted draw: tint only the part drawn (atlas sprites).
        bool part = source.Size != texture.Image.Size && source.Width > 0 && source.Height > 0 && new Rectangle(Point.Empty, texture.Image.Size).Contains(source);
        using var image = part ? texture.Image.Clone(source, PixelFormat.Format32bppArgb) : null;
        Graphics.DrawImage(image ?? texture.Image, Rectangle.Round(destination), part ? 0 : source.X, part ? 0 : source.Y, source.Width, source.Height, GraphicsUnit.Pixel, attributes);
    }

    public static void DrawWeatherTerrain(RenderTexture texture, Rectangle source, RectangleF destination, Color colour, Vector4 weather, Vector4 field, float sand)
    {
        DrawTexture(texture, source, destination, colour);
        void Tint(float amount, Color c) { if (amount > 0.01F) FillRectangle(Rectangle.Round(destination), Color.FromArgb((int)(Math.Min(1F, amount) * c.A), c)); }
        Tint(weather.X, Color.FromArgb(200, 235, 240, 248)); Tint(weather.Y, Color.FromArgb(110, 20, 30, 45)); Tint(Math.Max(weather.Z, sand), Color.FromArgb(120, 190, 160, 100)); Tint(weather.W, Color.FromArgb(120, 200, 200, 205));
    }

    static Color Alpha(Color colour) => blending ? Color.FromArgb((int)(colour.A * Math.Min(1F, blendRate)), colour) : colour;
}
