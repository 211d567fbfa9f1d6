/*
 * Drives the pre-game screen: a title, the login window, six account dialogs built from one
 * generic field-list form, and a connection status label. On each Process tick, RealmLoginClient
 * acts first. If it doesn't claim the tick, the scene tries a direct connection at most every two
 * seconds. During a season transfer it instead connects to the transfer host and sends the pending
 * ticket once. Dialog fields become packets through per-dialog Send delegates, queued via
 * CEnvir.Enqueue.
 */
using System.Drawing;
using Client.Controls;
using Client.Envir;
using Library;
using Library.Network.ClientPackets;
using S = Library.Network.ServerPackets;

namespace Client.Scenes;

public sealed class LoginScene : DXScene
{
    public bool RealmChoicePending { get; set; }
    public DXControl ConnectionBox { get; set; }
    public LoginDialog LoginBox { get; }
    public AccountDialog AccountBox { get; }
    public AccountDialog ChangeBox { get; }
    public AccountDialog ResetBox { get; }
    public AccountDialog RequestPasswordBox { get; }
    public AccountDialog ActivationBox { get; }
    public AccountDialog RequestActivationBox { get; }
    DateTime nextConnect;
    string sentTicket;

    public LoginScene(Size size) : base(size)
    {
        new DXLabel { Parent = this, Text = "Legend of Mir", Font = new Font(Config.FontName, 28F, FontStyle.Bold), ForeColour = Constants.PrimaryColour, Location = new Point(size.Width / 2 - 150, 120) };
        // The direct login window starts hidden when realm login is enabled.
        LoginBox = new LoginDialog(this) { Visible = !RealmLoginClient.Enabled };
        // Each Send maps field values in the order listed to its packet; for New Account, v[0] is
        // the e-mail and v[1] the password.
        AccountBox = new AccountDialog(this, "New Account", ("E-Mail", false), ("Password", true)) { Send = v => new NewAccount { EMailAddress = v[0], Password = v[1] } };
        ChangeBox = new AccountDialog(this, "Change Password", ("E-Mail", false), ("Current Password", true), ("New Password", true)) { Send = v => new ChangePassword { EMailAddress = v[0], CurrentPassword = v[1], NewPassword = v[2] } };
        RequestPasswordBox = new AccountDialog(this, "Request Password Reset", ("E-Mail", false)) { Send = v => new RequestPasswordReset { EMailAddress = v[0] } };
        ResetBox = new AccountDialog(this, "Reset Password", ("Reset Key", false), ("New Password", true)) { Send = v => new ResetPassword { ResetKey = v[0], NewPassword = v[1] } };
        ActivationBox = new AccountDialog(this, "Activate Account", ("Activation Key", false)) { Send = v => new Activation { ActivationKey = v[0] } };
        RequestActivationBox = new AccountDialog(this, "Request Activation Key", ("E-Mail", false)) { Send = v => new RequestActivationKey { EMailAddress = v[0] } };
        // The status label exists only for direct connections; Process changes its text when a
        // connection opens.
        if (!RealmLoginClient.Enabled) ConnectionBox = new DXLabel { Parent = this, Text = $"Connecting to {Config.IPAddress}:{Config.Port}…", Location = new Point(size.Width / 2 - 100, 200) };
    }

    public void ShowActivationBox(DXWindow window) { window.Visible = false; ActivationBox.Visible = true; }

    public override void Process()
    {
        base.Process();
        bool handled = RealmLoginClient.Process(this);
        // While a realm choice is pending, the login window is hidden again on every tick.
        if (RealmChoicePending) LoginBox.Visible = false;
        if (handled || CEnvir.Now < nextConnect) return;
        // Limits connection attempts to one every two seconds.
        nextConnect = CEnvir.Now.AddSeconds(2);
        bool transfer = !string.IsNullOrEmpty(CEnvir.SeasonTransferHost);
        // In transfer mode, skips once this token has been sent. Otherwise, skips when realm login
        // is enabled or a connection is already up.
        if (transfer ? sentTicket == CEnvir.PendingSeasonTransferToken : RealmLoginClient.Enabled || CEnvir.Connection?.Connected == true) return;
        try
        {
            // Any old connection is dropped first. A failed connect throws into the catch, which
            // clears Connection so the next attempt two seconds later starts fresh.
            CEnvir.Connection?.Disconnect();
            CEnvir.Connection = transfer ? new CConnection(CEnvir.SeasonTransferHost, CEnvir.SeasonTransferPort) : new CConnection(Config.IPAddress, Config.Port);
            if (ConnectionBox is DXLabel label) label.Text = "Connected.";
            // Storing the token in sentTicket makes the check above skip resending the same
            // ticket.
            if (transfer) CEnvir.Enqueue(new Login { Ticket = sentTicket = CEnvir.PendingSeasonTransferToken });
        }
        catch (Exception ex) { CEnvir.Connection = null; CEnvir.Log("Connection failed: " + ex.Message, "Network"); }
    }

    public void LoginReply(S.LoginReply p)
    {
        if (p.Result == LoginResult.Success) return;
        // Realm failures go to RealmLoginClient. Direct failures clear LoginAttempted so the user
        // can retry, and show the reason in a message box.
        if (RealmLoginClient.Enabled) RealmLoginClient.Failed(this, RealmLoginClient.FailureMessage(p.Result, p.Message));
        else { LoginBox.LoginAttempted = false; DXMessageBox.Show(RealmLoginClient.FailureMessage(p.Result, p.Message), "Log In"); }
    }
}

public sealed class LoginDialog : DXWindow
{
    readonly DXTextBox email, password;
    public bool LoginAttempted { get; set; }
    public LoginDialog(LoginScene scene)
    {
        Parent = scene; TitleLabel.Text = "Log In"; CloseButton.Visible = false; Movable = false; SetClientSize(new Size(410, 150)); Centre();
        new DXLabel { Parent = this, Text = "E-Mail", Location = new Point(ClientArea.X + 10, ClientArea.Y + 12) };
        email = new DXTextBox { Parent = this, Location = new Point(ClientArea.X + 90, ClientArea.Y + 10), Size = new Size(310, 20) };
        new DXLabel { Parent = this, Text = "Password", Location = new Point(ClientArea.X + 10, ClientArea.Y + 42) };
        password = new DXTextBox { Parent = this, Location = new Point(ClientArea.X + 90, ClientArea.Y + 40), Size = new Size(310, 20), Password = true };
        // Enter in the password box logs in and marks the key handled so no other control reacts
        // to it.
        password.KeyDown += (_, e) => { if (e.KeyCode == System.Windows.Forms.Keys.Enter) { e.Handled = true; Login(scene); } };
        var login = new DXButton { Parent = this, Location = new Point(ClientArea.X + 90, ClientArea.Y + 70), Size = new Size(310, DefaultHeight + 4), Label = { Text = "Log In" } };
        login.MouseClick += (_, _) => Login(scene);
        int x = ClientArea.X + 5;
        // Each dialog is fetched through a delegate when the link is clicked, because the scene
        // assigns those properties only after this constructor returns.
        foreach (var (text, box) in new[] { ("New Account", (Func<DXWindow>)(() => scene.AccountBox)), ("Change Password", () => scene.ChangeBox), ("Forgot Password", () => scene.RequestPasswordBox), ("Activation", () => scene.RequestActivationBox) })
        {
            // Links are laid out left to right, 102 pixels apart.
            var link = new DXButton { Parent = this, Location = new Point(x, ClientArea.Y + 110), Size = new Size(100, DefaultHeight), Label = { Text = text } }; x += 102;
            link.MouseClick += (_, _) => { Visible = false; box().Visible = true; };
        }
    }
    void Login(LoginScene scene)
    {
        // Ignores an empty e-mail, and any repeat attempt until a failed reply clears the flag.
        if (LoginAttempted || email.Text.Length == 0) return;
        LoginAttempted = true;
        if (RealmLoginClient.Enabled) RealmLoginClient.Login(scene, email.Text, password.Text);
        else CEnvir.Enqueue(new Login { EMailAddress = email.Text, Password = password.Text });
    }
}

public sealed class AccountDialog : DXWindow
{
    readonly DXTextBox[] fields;
    public Func<string[], Library.Network.Packet> Send;
    public bool CreateAttempted { get; set; }
    public bool ChangeAttempted { get; set; }
    public bool ResetAttempted { get; set; }
    public bool RequestAttempted { get; set; }
    public bool ActivationAttempted { get; set; }
    public AccountDialog(LoginScene scene, string title, params (string Label, bool Password)[] inputs)
    {
        // Height is 30 pixels per field plus 40 for the buttons; three fields give a 130-high
        // client area.
        Parent = scene; TitleLabel.Text = title; Visible = false; Movable = false; SetClientSize(new Size(300, inputs.Length * 30 + 40)); Centre();
        // One label and one text box per input, 30 pixels apart; fields keeps them in input order,
        // so Send receives values in that order.
        fields = inputs.Select((f, i) =>
        {
            new DXLabel { Parent = this, Text = f.Label, Location = new Point(ClientArea.X + 10, ClientArea.Y + 12 + i * 30) };
            return new DXTextBox { Parent = this, Location = new Point(ClientArea.X + 120, ClientArea.Y + 10 + i * 30), Size = new Size(170, 20), Password = f.Password };
        }).ToArray();
        var submit = new DXButton { Parent = this, Location = new Point(ClientArea.X + 120, ClientArea.Bottom - 26), Label = { Text = "Submit" } };
        // Submit passes the current field texts to Send and queues the resulting packet.
        submit.MouseClick += (_, _) => { CreateAttempted = ChangeAttempted = ResetAttempted = RequestAttempted = ActivationAttempted = true; CEnvir.Enqueue(Send(fields.Select(f => f.Text).ToArray())); };
        var cancel = new DXButton { Parent = this, Location = new Point(ClientArea.X + 210, ClientArea.Bottom - 26), Label = { Text = "Cancel" } };
        // Cancel hides this dialog and brings back the login window.
        cancel.MouseClick += (_, _) => { Visible = false; scene.LoginBox.Visible = true; };
    }
}
