/*
 * Holds the client's global settings and runtime state, the placeholder image library, the packet
 * dispatcher for the server connection, and the window and entry point that drive everything. A
 * WinForms timer ticks about every 16 ms and runs GameLoop. Each tick processes network packets,
 * updates the active scene and expires textures. It then renders the scene into an off-screen
 * frame and invalidates the form, whose OnPaint copies that frame to the screen. The form passes
 * its mouse and key events straight to the active scene. A StartGame packet replaces the login
 * scene with a game scene.
 */
using System.Drawing;
using System.Windows.Forms;
using Client.Controls;
using Library;
using Library.Network;
using Client.Scenes;
using Client.Scenes.Views;
using S = Library.Network.ServerPackets;
using Shared.Envir;
using Shared.Rendering;

namespace Client.Envir;

public static class Config
{
    public static string IPAddress = "127.0.0.1", FontName = "DejaVu Sans", LoginServiceUrl = "";
    public static int Port = 7000;
    public static bool DrawWeather = true, DrawWeatherGround = true, DrawWeatherTracks = true, DrawWeatherPrecipitation = true, DrawWeatherDebris = true, WeatherReducedDensity, WeatherLightningFlashes = true, WeatherVolumeMuted;
    public static int WeatherVolume = 100;
    public static bool ClassicHudEnabled, ClassicHudLargeText, ObsidianResourceOrbs = true, EscapeCloseAll;
    public static TimeSpan CacheDuration = TimeSpan.FromMinutes(30);
}

public sealed class UserSession { public string UserDataRoot { get; set; } }
public sealed class StringMessages { public string CommonControlClose { get; set; } = "Close"; }

public static class CEnvir
{
    public static DateTime Now = DateTime.Now;
    public static TargetForm Target;
    public static CConnection Connection;
    public static UserSession Session = new() { UserDataRoot = Path.Combine(AppContext.BaseDirectory, "UserData") };
    public static StringMessages Language = new();
    /// <summary>
    /// Built once with one library for each LibraryFile value except None, so a lookup with any
    /// other value finds an entry.
    /// </summary>
    public static readonly Dictionary<LibraryFile, MirLibrary> LibraryList = Enum.GetValues<LibraryFile>().Where(f => f != LibraryFile.None).ToDictionary(f => f, f => new MirLibrary());
    public static bool Loaded, DatabaseVersionAccepted, UseSeasonalDatabase;
    public static bool SeasonalRealm => UseSeasonalDatabase;
    public static string SeasonTransferHost, PendingSeasonTransferToken;
    public static int SeasonTransferPort;

    /// <summary>
    /// Returns the size unchanged.
    /// </summary>
    public static float FontSize(float size) => size;
    public static void Log(string message, string category) => Console.WriteLine($"[{category}] {message}");
    public static void SaveException(Exception ex) => Console.Error.WriteLine(ex);

    public static void Enqueue(Packet packet)
    {
        // Packets that RealmLoginClient claims are not sent on the socket; others are dropped when
        // there is no Connection.
        if (RealmLoginClient.AccountRequest(packet)) return;
        Connection?.Enqueue(packet);
    }

    public static void GameLoop()
    {
        // Sampled once per tick so every step of the frame sees the same time.
        Now = DateTime.Now;
        Connection?.Process();
        // Packets are handled before the scene updates, so controls react to server changes in the
        // same tick.
        DXControl.ActiveScene?.Process();
        AntiBotInputObservation.Process();
        RenderingPipelineManager.ExpireTextures(Now);
        if (DXControl.ActiveScene == null) return;
        // Starts a fresh frame at the scene's size, draws the tree and the hint, then invalidates
        // the form so its OnPaint shows the result.
        RenderingPipelineManager.BeginFrame(DXControl.ActiveScene.Size);
        DXControl.ActiveScene.DrawScene();
        Target?.Invalidate();
    }
}

public sealed class MirImage
{
    public int Width => 32; public int Height => 32; public int OffSetX => 0; public int OffSetY => 0; public int OverlayWidth => 32; public int OverlayHeight => 32;
    public DateTime ExpireTime { get; set; }
    internal RenderTexture Texture = RenderingPipelineManager.CreateTexture(new Size(32, 32));
}

// No game art ships with this client: every library hands out the same blank placeholder image.
public sealed class MirLibrary
{
    readonly Dictionary<int, MirImage> images = new();
    /// <summary>
    /// Negative indices give null. Other indices create and cache an image on first request, so
    /// each index always returns the same instance.
    /// </summary>
    public MirImage GetImage(int index) => index < 0 ? null : images.TryGetValue(index, out var image) ? image : images[index] = new MirImage();
    public bool TryGetTexture(int index, ImageType type, out MirImage image, out RenderTexture texture, out Rectangle? source)
    {
        // Returns false only for a negative index; a null source means the whole texture.
        image = GetImage(index); texture = image?.Texture ?? default; source = null;
        return image != null;
    }
}

public sealed class CConnection : Connection
{
    public CConnection(string host, int port) : base(new System.Net.Sockets.TcpClient(host, port)) { }
    protected override void ProcessPacket(Packet p)
    {
        // Registered extension handlers see every packet first, and a true result skips the switch
        // below.
        if (PacketExtensionRegistry.Dispatch(this, p)) return;
        switch (p)
        {
            case S.LoginReply r: (DXControl.ActiveScene as LoginScene)?.LoginReply(r); break;
            // Receiving the database marks the client as loaded and its data version as accepted.
            case S.Database d: Globals.MapInfoList.Binding = d.MapInfoList; CEnvir.Loaded = CEnvir.DatabaseVersionAccepted = true; break;
            case S.StartGame g:
                CEnvir.SeasonTransferHost = null; WorldWeatherClock.Sync(g.ServerUtcMilliseconds);
                // Makes a game scene of the same size active before disposing the old scene, so
                // the old controls are torn down after the switch.
                var old = DXControl.ActiveScene; DXControl.ActiveScene = new GameScene(old.Size, g); old.Dispose(); break;
            case S.GoldChanged g when GameScene.Game != null: GameScene.Game.User.Gold.Amount = g.Gold; break;
            case S.ChatMessage c: GameScene.Game?.ReceiveChat(c.Text, c.Type); break;
            // Case order matters: this guarded case takes companion-skill responses before the
            // general NPCResponse case below.
            case S.NPCResponse n when n.DialogType == "companion-skills": GameScene.Game?.CompanionSkillDialog.Open(GameScene.Game.Companion); break;
            case S.NPCResponse n:
                // The three forge types map to orb, class weapon and accessory; any other NPC
                // response hides the forge.
                if (n.DialogType is "forge-orb" or "forge-masterwork" or "forge-accessory") ForgeDialog.Show(n.DialogType == "forge-orb" ? ForgeOperation.Orb : n.DialogType == "forge-masterwork" ? ForgeOperation.ClassWeapon : ForgeOperation.Accessory);
                else ForgeDialog.HideForge(); break;
            case S.CompanionSkillShop c: GameScene.Game?.CompanionSkillDialog.Apply(c); break;
            case S.SeasonLegacyPage l when GameScene.Game != null: SeasonLegacyDialog.ShowPage(l); break;
            case S.ObjectMonster m: GameScene.Game?.MapControl.AddObject(new Client.Models.MonsterObject { ObjectID = m.ObjectID, Name = m.Name, CurrentLocation = m.Location }); break;
            case S.ObjectMove m: GameScene.Game?.MapControl.MoveObject(m.ObjectID, m.Location); break;
            case S.ObjectRemove r: GameScene.Game?.MapControl.RemoveObject(r.ObjectID); break;
            // The clock resyncs even with no game scene; the override applies only when a game
            // scene exists.
            case S.WorldWeather w: WorldWeatherClock.Sync(w.ServerUtcMilliseconds); GameScene.Game?.MapControl.Weather.SetOverride(w.Override, w.OverrideUntilUtcMilliseconds); break;
        }
    }
}

public sealed class TargetForm : Form
{
    public TargetForm()
    {
        Text = "Legend of Mir"; ClientSize = new Size(1024, 768); FormBorderStyle = FormBorderStyle.FixedSingle; MaximizeBox = false; KeyPreview = true;
        // Painting is fully user-drawn and double-buffered, and OnPaintBackground below is empty,
        // so the form doesn't erase before each frame copy.
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint | ControlStyles.OptimizedDoubleBuffer, true);
        DXControl.ActiveScene = new LoginScene(ClientSize);
    }
    static DXScene Scene => DXControl.ActiveScene;
    protected override void OnPaint(PaintEventArgs e) { if (RenderingPipelineManager.Frame != null) e.Graphics.DrawImageUnscaled(RenderingPipelineManager.Frame, 0, 0); }
    protected override void OnPaintBackground(PaintEventArgs e) { }
    protected override void OnMouseMove(MouseEventArgs e) => Scene?.MouseMove(e.Location);
    protected override void OnMouseDown(MouseEventArgs e) => Scene?.MouseDownAt(e);
    protected override void OnMouseUp(MouseEventArgs e) => Scene?.MouseUpAt(e);
    protected override void OnMouseWheel(MouseEventArgs e) => Scene?.MouseWheelAt(e);
    protected override void OnKeyDown(KeyEventArgs e) => Scene?.KeyDown(e);
    protected override void OnKeyPress(KeyPressEventArgs e) => Scene?.KeyPress(e);
}

static class Program
{
    [STAThread]
    static void Main()
    {
        Application.EnableVisualStyles();
        CEnvir.Target = new TargetForm();
        // A failing tick is logged and the exception caught, so the timer keeps firing.
        var timer = new System.Windows.Forms.Timer { Interval = 16 }; timer.Tick += (_, _) => { try { CEnvir.GameLoop(); } catch (Exception ex) { CEnvir.SaveException(ex); } }; timer.Start();
        Application.Run(CEnvir.Target);
    }
}
