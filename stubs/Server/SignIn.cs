// Stand-in for the realm sign-in service (HTTP on loopback): accounts in memory, activation and reset keys
// printed on the console instead of mailed, tickets for the game ports issued at /v1/select. Not the real service.
using System.Net;
using System.Text;
using System.Text.Json;
using Library.Network;

namespace Server;

public sealed class Account { public string Email, Password, ActivationKey, ResetKey; public bool Activated; public Player Player; }

public static class SignIn
{
    public static readonly Dictionary<string, Account> Accounts = new(StringComparer.OrdinalIgnoreCase);
    public static readonly Dictionary<string, (Account Account, bool Seasonal)> Tickets = new();
    static readonly Dictionary<string, Account> Sessions = new();
    static readonly JsonSerializerOptions Web = new(JsonSerializerDefaults.Web);
    public static bool SeasonalOffline;
    public static int NormalPort = 7000, SeasonalPort = 7001;

    public static void Start(string prefix)
    {
        var listener = new HttpListener(); listener.Prefixes.Add(prefix); listener.Start();
        new Thread(() => { while (true) { var context = listener.GetContext(); try { Serve(context); } catch (Exception ex) { Console.WriteLine("Sign-in: " + ex.Message); } } }) { IsBackground = true }.Start();
    }

    static void Serve(HttpListenerContext context)
    {
        object reply;
        try
        {
            string body = new StreamReader(context.Request.InputStream, Encoding.UTF8).ReadToEnd();
            lock (Accounts) reply = context.Request.Url.AbsolutePath switch
            {
                "/v1/login" => Login(JsonSerializer.Deserialize<RealmLoginRequest>(body, Web)),
                "/v1/select" => Select(JsonSerializer.Deserialize<RealmChoiceRequest>(body, Web)),
                "/v1/account" => AccountAction(JsonSerializer.Deserialize<RealmAccountRequest>(body, Web)),
                _ => null
            };
            context.Response.StatusCode = reply == null ? 404 : 200;
        }
        catch (Exception ex) when (ex is JsonException || ex is NullReferenceException) { reply = null; context.Response.StatusCode = 400; }
        byte[] data = Encoding.UTF8.GetBytes(reply == null ? "" : JsonSerializer.Serialize(reply, reply.GetType(), Web));
        context.Response.ContentType = "application/json";
        context.Response.OutputStream.Write(data, 0, data.Length); context.Response.Close();
    }

    static string Key() => Guid.NewGuid().ToString("N").Substring(0, 8).ToUpperInvariant();
    static Account Find(string email) => email != null && Accounts.TryGetValue(email, out var a) ? a : null;

    static RealmLoginResult Login(RealmLoginRequest r)
    {
        var account = Find(r.Email);
        if (account == null) return new() { Error = $"No account is registered for '{r.Email}'." };
        if (account.Password != r.Password) return new() { Error = $"Wrong password for {account.Email}." };
        if (!account.Activated) return new() { Error = $"{account.Email} is not activated yet: enter the activation key (Activation requests a new one)." };
        string session = Key(); Sessions[session] = account;
        return new() { Session = session, Realms = new() { new() { Id = "normal", Name = "Normal", Online = true }, new() { Id = "seasonal", Name = "Seasonal", Online = !SeasonalOffline, Seasonal = true } } };
    }

    static RealmAdmission Select(RealmChoiceRequest r)
    {
        if (r.Session == null || !Sessions.TryGetValue(r.Session, out var account)) return new() { Error = "Your sign-in session is unknown. Please sign in again." };
        if (r.Realm != "normal" && r.Realm != "seasonal") return new() { Error = $"There is no realm '{r.Realm}'." };
        bool seasonal = r.Realm == "seasonal";
        if (seasonal && SeasonalOffline) return new() { Error = "The Seasonal realm is offline." };
        Sessions.Remove(r.Session);
        string ticket = Key(); lock (Tickets) Tickets[ticket] = (account, seasonal);
        Console.WriteLine($"Ticket {ticket} for {account.Email} on the {r.Realm} realm");
        return new() { Seasonal = seasonal, Host = "127.0.0.1", Port = seasonal ? SeasonalPort : NormalPort, Ticket = ticket };
    }

    static RealmAccountResult AccountAction(RealmAccountRequest r)
    {
        var account = Find(r.Email);
        RealmAccountResult Fail(string message) => new() { Message = message, Next = "" };
        RealmAccountResult Done(string next, string message) => new() { Success = true, Next = next, Message = message };
        string Mail(string what, string key) { Console.WriteLine($"{what} key for {account.Email}: {key}"); return key; }
        switch (r.Action)
        {
            case "register":
                if (string.IsNullOrWhiteSpace(r.Email) || string.IsNullOrEmpty(r.Password)) return Fail("Enter an e-mail address and a password.");
                if (account != null) return Fail($"{account.Email} is already registered.");
                Accounts[r.Email] = account = new Account { Email = r.Email, Password = r.Password };
                account.ActivationKey = Mail("Activation", Key());
                return Done("activate", $"Account {r.Email} created. Enter the activation key (shown on the server console).");
            case "activate":
                account = Accounts.Values.FirstOrDefault(a => a.ActivationKey != null && a.ActivationKey == r.Token?.Trim().ToUpperInvariant());
                if (account == null) return Fail($"The activation key '{r.Token}' is not valid.");
                account.Activated = true; account.ActivationKey = null;
                return Done("", $"Account {account.Email} activated. You can log in now.");
            case "activation-request":
                if (account == null) return Fail($"No account is registered for '{r.Email}'.");
                if (account.Activated) return Fail($"{account.Email} is already activated.");
                account.ActivationKey = Mail("Activation", Key());
                return Done("activate", $"A new activation key for {account.Email} was sent (see the server console).");
            case "change":
                if (account == null || account.Password != r.Password) return Fail($"Wrong e-mail or current password for '{r.Email}'.");
                if (string.IsNullOrEmpty(r.NewPassword)) return Fail("Enter a new password.");
                account.Password = r.NewPassword;
                return Done("", $"Password changed for {account.Email}.");
            case "reset-request":
                if (account == null) return Fail($"No account is registered for '{r.Email}'.");
                account.ResetKey = Mail("Reset", Key());
                return Done("reset", $"A reset key for {account.Email} was sent (see the server console).");
            case "reset":
                account = Accounts.Values.FirstOrDefault(a => a.ResetKey != null && a.ResetKey == r.Token?.Trim().ToUpperInvariant());
                if (account == null) return Fail($"The reset key '{r.Token}' is not valid.");
                if (string.IsNullOrEmpty(r.NewPassword)) return Fail("Enter a new password.");
                account.Password = r.NewPassword; account.ResetKey = null;
                return Done("", $"Password reset for {account.Email}. You can log in now.");
            default: return Fail($"Unknown account action '{r.Action}'.");
        }
    }
}
