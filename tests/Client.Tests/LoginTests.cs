/*
 * Builds the sign-in service and the two game listeners once per process, through the static Url
 * initializer, and gives each test a fresh LoginScene as the active scene. Dispose disconnects and
 * resets the static connection and config that the next test would otherwise inherit. Every step
 * waits through Until, which pumps the server and the client's game loop until the scene shows the
 * expected box or state. Passing server: false holds the game server so that the client can be
 * inspected half-connected.
 */
using System.Drawing;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using Client.Controls;
using Client.Envir;
using Client.Scenes;
using Xunit;

namespace Client.Tests;

// J2, J3: the login scene against the stand-in sign-in service and game ports, started in this process on loopback.
public class LoginTests : IDisposable
{
    static readonly string Url = StartServer();
    static string StartServer()
    {
        // Port 0 lets the operating system choose a port; the ports returned for the normal and
        // seasonal listeners are given to SignIn.
        Server.SignIn.NormalPort = Server.Game.Listen(0, false); Server.SignIn.SeasonalPort = Server.Game.Listen(0, true);
        // Binding a listener to port 0 and stopping it at once finds a free loopback port for the
        // HTTP service.
        var probe = new TcpListener(IPAddress.Loopback, 0); probe.Start(); int port = ((IPEndPoint)probe.LocalEndpoint).Port; probe.Stop();
        Server.SignIn.Start($"http://127.0.0.1:{port}/"); return $"http://127.0.0.1:{port}";
    }

    readonly LoginScene scene;
    public LoginTests()
    {
        Config.LoginServiceUrl = Url; Server.SignIn.SeasonalOffline = false;
        // The previous scene is disposed before it is replaced, so its message boxes cannot match
        // in Box.
        DXControl.ActiveScene?.Dispose(); DXControl.ActiveScene = scene = new LoginScene(new Size(1024, 768));
    }
    public void Dispose() { Config.LoginServiceUrl = ""; CEnvir.Connection?.Disconnect(); CEnvir.Connection = null; CEnvir.UseSeasonalDatabase = false; }

    // Runs the client's game loop (and the stand-in game server's, unless held) until found() gives something.
    static T Until<T>(Func<T> found, bool server = true) where T : class
    {
        // Polls every 10 ms for up to 10 s and throws TimeoutException if found never returns a
        // non-null value.
        for (var until = DateTime.Now.AddSeconds(10); DateTime.Now < until; Thread.Sleep(10))
        {
            if (server) Server.Game.Pump();
            CEnvir.GameLoop();
            if (found() is T result) return result;
        }
        throw new TimeoutException();
    }
    /// <summary>
    /// Gives the last undisposed message box with this caption that has a label containing the
    /// text, or null, so that Until keeps polling.
    /// </summary>
    DXMessageBox Box(string caption, string text) => scene.Controls.OfType<DXMessageBox>().LastOrDefault(b => !b.IsDisposed && b.TitleLabel.Text == caption && b.Controls.OfType<DXLabel>().Any(l => l.Text.Contains(text)));
    /// <summary>
    /// Fills the text boxes in control order; giving more values than there are boxes throws.
    /// </summary>
    static void Fill(DXWindow box, params string[] values) { var fields = box.Controls.OfType<DXTextBox>().ToArray(); for (int i = 0; i < values.Length; i++) fields[i].Text = values[i]; }
    static void Click(DXWindow box, string label) => box.Controls.OfType<DXButton>().First(b => b.Label.Text == label).InvokeMouseClick();
    /// <summary>
    /// Adds or replaces an activated account with the password "secret" directly in the service's
    /// store.
    /// </summary>
    static void Account(string email) { lock (Server.SignIn.Accounts) Server.SignIn.Accounts[email] = new Server.Account { Email = email, Password = "secret", Activated = true }; }
    /// <summary>
    /// A successful login ends at the realm choice box, whose text mentions the seasonal realm.
    /// </summary>
    DXMessageBox LogIn(string email, string password) { Fill(scene.LoginBox, email, password); Click(scene.LoginBox, "Log In"); return Until(() => Box("Choose Realm", "Seasonal")); }

    [Fact]
    public void J2_SignInThroughTheServiceEntersTheChosenRealm()
    {
        Account("j2@mir.test");
        LogIn("j2@mir.test", "secret").YesButton.InvokeMouseClick();
        // With the server held, the client stays with the realm choice pending and a transfer host
        // set.
        Until(() => scene.RealmChoicePending ? CEnvir.SeasonTransferHost : null, server: false);
        Assert.False(scene.LoginBox.Visible);
        Server.SignIn.SeasonalOffline = true; // the realm closes before it takes the ticket: sign in again
        // Once the server is pumped again, the closed realm refuses the ticket and the user gets a
        // sign-in message.
        Until(() => Box("Sign In", "not accepting sign-ins"));
        Server.SignIn.SeasonalOffline = false;
        LogIn("j2@mir.test", "secret").YesButton.InvokeMouseClick();
        var game = Until(() => DXControl.ActiveScene as GameScene);
        // The expected name is the part of the address before the @.
        Assert.Equal("j2", game.User.Name);
        Assert.True(CEnvir.SeasonalRealm);
        // Exactly one seasonal session exists for this account, even though a first attempt was
        // made.
        lock (Server.Session.All) Assert.Single(Server.Session.All, s => s.Seasonal && s.Account == "j2@mir.test");
    }

    [Fact]
    public void J2_SignInFailuresReachTheLoginScene()
    {
        Account("fail@mir.test");
        Fill(scene.LoginBox, "fail@mir.test", "wrong"); Click(scene.LoginBox, "Log In");
        Until(() => Box("Sign In", "Wrong password for fail@mir.test"));
        // A wrong password shows a message naming the account and leaves the login box open.
        Assert.True(scene.LoginBox.Visible);

        Server.SignIn.SeasonalOffline = true;
        var choice = LogIn("fail@mir.test", "secret");
        // With the seasonal realm offline, only No (the normal realm) can be chosen, and the same
        // box says "Seasonal: Offline".
        Assert.False(choice.YesButton.Enabled); Assert.True(choice.NoButton.Enabled);
        Assert.Same(choice, Box("Choose Realm", "Seasonal: Offline"));

        choice.NoButton.InvokeMouseClick();
        Until(() => CEnvir.Connection?.Connected == true && scene.RealmChoicePending ? CEnvir.SeasonTransferHost : null, server: false);
        // Moving the private admission deadline into the past ends the wait at once, because the
        // held server never completes admission.
        typeof(RealmLoginClient).GetField("admissionDeadline", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, DateTime.UtcNow.AddSeconds(-1));
        Until(() => Box("Sign In", "did not finish connecting"), server: false);
        // After that failure the transfer host is cleared.
        Assert.Null(CEnvir.SeasonTransferHost);

        // A login URL at port 1 on loopback is expected to fail to connect.
        Config.LoginServiceUrl = "http://127.0.0.1:1";
        Fill(scene.LoginBox, "fail@mir.test", "secret"); Click(scene.LoginBox, "Log In");
        Until(() => Box("Sign In", "could not be reached"));
    }

    [Fact]
    public void J3_AccountRequestsAreAnsweredByTheServiceAndShowTheNextBox()
    {
        Click(scene.LoginBox, "New Account");
        Fill(scene.AccountBox, "new@mir.test", "pw"); Click(scene.AccountBox, "Submit");
        Until(() => scene.ActivationBox.Visible ? Box("Account", "Account new@mir.test created") : null);
        Assert.False(scene.AccountBox.Visible);

        // The activation key is read straight from the service's store.
        Fill(scene.ActivationBox, Server.SignIn.Accounts["new@mir.test"].ActivationKey); Click(scene.ActivationBox, "Submit");
        Until(() => scene.LoginBox.Visible ? Box("Account", "activated") : null);

        Click(scene.LoginBox, "Forgot Password");
        Fill(scene.RequestPasswordBox, "nobody@mir.test"); Click(scene.RequestPasswordBox, "Submit");
        Until(() => Box("Account", "No account is registered for 'nobody@mir.test'"));
        // An unknown address gives a message, and the password request box stays open so the user
        // can try again.
        Assert.True(scene.RequestPasswordBox.Visible);
        Fill(scene.RequestPasswordBox, "new@mir.test"); Click(scene.RequestPasswordBox, "Submit");
        // A known address moves on to the reset box.
        Until(() => scene.ResetBox.Visible ? Box("Account", "reset key") : null);
    }
}
