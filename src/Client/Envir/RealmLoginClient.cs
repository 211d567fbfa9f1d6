/*
 * Runs web-based sign-in for the login scene: it posts JSON to an external login service, lets the
 * player pick a normal or seasonal realm, and stores the admission details the game connection
 * then uses. Login and AccountRequest only start HTTP tasks and remember the owning scene.
 * Process, called with the scene, collects finished tasks in a fixed order: account results, then
 * the login result with its realm-choice box, then the admission. Login refuses to start while a
 * login or admission task is stored. Failed clears the shared transfer settings on CEnvir when
 * sign-in, realm selection or the realm connection fails.
 */
using System.Linq;
using System;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using Client.Controls;
using Client.Scenes;
using Library;
using Library.Network;
using Library.Network.ClientPackets;
using System.Net.Http.Json;

namespace Client.Envir
{
    public static class RealmLoginClient
    {
        private static Task<RealmLoginResult> loginTask;
        private static Task<RealmAdmission> admissionTask;
        private static Task<RealmAccountResult> accountTask;
        private static LoginScene owner;
        /// <summary>
        /// True from when the realm list arrives until an admission finishes or the choice box
        /// closes without a selection; while it is set the login box stays hidden.
        /// </summary>
        private static bool choosing;
        /// <summary>
        /// The time by which the admitted realm connection must finish. It is checked only while
        /// CEnvir.SeasonTransferHost is set.
        /// </summary>
        private static DateTime admissionDeadline;

        /// <summary>
        /// Shared by every request; a call taking longer than 12 seconds fails its task.
        /// </summary>
        private static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(12) };
        /// <summary>
        /// Read once, on first use, from RealmLogin.json beside the executable. A missing or
        /// unreadable file yields null for the rest of the process.
        /// </summary>
        private static readonly Lazy<EndpointFile> PublishedEndpoint = new Lazy<EndpointFile>(() =>
        {
            try { return JsonSerializer.Deserialize<EndpointFile>(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "RealmLogin.json"))); }
            catch { return null; }
        });
        public sealed class EndpointFile
        {
            public string Url { get; set; }
            public int[] Ports { get; set; } = Array.Empty<int>();
        }
        /// <summary>
        /// A configured LoginServiceUrl always wins. Otherwise the published URL is used only when
        /// Config.Port is one of its listed ports, and an empty result turns web sign-in off.
        /// </summary>
        public static string ServiceUrl
            => string.IsNullOrWhiteSpace(Config.LoginServiceUrl) ? PublishedEndpoint.Value?.Ports?.Contains(Config.Port) == true ? PublishedEndpoint.Value.Url : string.Empty : Config.LoginServiceUrl;
        public static bool Enabled => !string.IsNullOrWhiteSpace(ServiceUrl);

        public static bool AccountRequest(Packet packet)
        {
            // Returns false, leaving the packet unhandled here, when the service is off, the
            // active scene is not the login screen, or the packet type is not mapped below.
            if (!Enabled || !(DXControl.ActiveScene is LoginScene scene)) return false;
            RealmAccountRequest request = packet switch
            {
                NewAccount p => new RealmAccountRequest { Action = "register", Email = p.EMailAddress, Password = p.Password },
                ChangePassword p => new RealmAccountRequest { Action = "change", Email = p.EMailAddress, Password = p.CurrentPassword, NewPassword = p.NewPassword },
                RequestPasswordReset p => new RealmAccountRequest { Action = "reset-request", Email = p.EMailAddress },
                ResetPassword p => new RealmAccountRequest { Action = "reset", Token = p.ResetKey, NewPassword = p.NewPassword },
                Activation p => new RealmAccountRequest { Action = "activate", Token = p.ActivationKey },
                RequestActivationKey p => new RealmAccountRequest { Action = "activation-request", Email = p.EMailAddress },
                _ => null
            };
            if (request == null) return false;
            owner = scene;
            // Only one account request runs at a time. While one is pending, a new request is
            // dropped but still reported as handled.
            accountTask ??= Post<RealmAccountResult>("/v1/account", request);
            return true;
        }

        /// <summary>
        /// Because the method is async, the HTTPS check, an invalid or empty URI and a non-success
        /// status all end up as a faulted task that Process reports, not as an exception at the
        /// call site.
        /// </summary>
        private static async Task<T> Post<T>(string path, object data)
        {
            var uri = new Uri(ServiceUrl.TrimEnd('/') + path);
            // Plain HTTP is allowed only to loopback addresses, such as a service on the same
            // machine.
            if (uri.Scheme != Uri.UriSchemeHttps && !(uri.Scheme == Uri.UriSchemeHttp && uri.IsLoopback)) throw new InvalidOperationException("Sign-in requires HTTPS.");
            using var response = await Http.PostAsJsonAsync(uri, data);
            response.EnsureSuccessStatusCode();
            return await response.Content.ReadFromJsonAsync<T>();
        }

        public static void Login(LoginScene scene, string email, string password)
        {
            // A second attempt while a login or realm admission is still pending is ignored.
            if (scene == null || loginTask != null || admissionTask != null) return;
            owner = scene;
            loginTask = Post<RealmLoginResult>("/v1/login", new RealmLoginRequest { Email = email, Password = password });
        }

        /// <summary>
        /// Clears every seasonal transfer setting so the next connection cannot reuse a
        /// half-finished admission, then brings back the login box.
        /// </summary>
        public static void Failed(LoginScene scene, string message)
        {
            if (string.IsNullOrWhiteSpace(message))
                message = "Sign-in failed. Please sign in again, or contact an administrator if this continues.";
            CEnvir.SeasonTransferHost = null;
            CEnvir.SeasonTransferPort = 0;
            CEnvir.PendingSeasonTransferToken = null;
            CEnvir.UseSeasonalDatabase = false;
            choosing = false;
            scene.RealmChoicePending = false;
            scene.LoginBox.LoginAttempted = false;
            scene.LoginBox.Visible = true;
            DXMessageBox.Show(message, "Sign In", DialogAction.None);
        }

        /// <summary>
        /// A message from the server is shown as is; the enum value only picks the default text.
        /// </summary>
        public static string FailureMessage(LoginResult result, string message)
        {
            if (!string.IsNullOrWhiteSpace(message)) return message;
            return result switch
            {
                LoginResult.ServerClosed => "This realm is not accepting sign-ins. It may be under maintenance or outside its active season dates.",
                LoginResult.BadVersion => "Your account could not be linked to the Seasonal realm. Please contact an administrator.",
                LoginResult.Busy or LoginResult.StillLoggedIn => "Your account is already connected. Close the other game client and try again shortly.",
                LoginResult.NotActivated => "Your account has not been activated.",
                LoginResult.WrongPassword => "Your account could not be found on this realm.",
                _ => $"Sign-in failed: {result}. Please sign in again."
            };
        }

        public static bool Process(LoginScene scene)
        {
            if (!Enabled) return false;
            // Tasks started for a different scene instance are abandoned so their results never
            // touch this scene.
            if (owner != null && !ReferenceEquals(owner, scene)) { owner = null; loginTask = null; admissionTask = null; accountTask = null; choosing = false; }
            // Once an admission is stored, only the 45-second deadline is watched, and false is
            // returned while it has not passed.
            if (!string.IsNullOrEmpty(CEnvir.SeasonTransferHost))
            {
                if (DateTime.UtcNow > admissionDeadline) { CEnvir.Connection?.Disconnect(); Failed(scene, "The realm did not finish connecting. Please sign in again."); return true; }
                return false;
            }
            scene.ConnectionBox?.Dispose(); scene.ConnectionBox = null;
            // The login box shows only when no realm choice is open and no account box is visible.
            scene.LoginBox.Visible = !choosing && !scene.AccountBox.Visible && !scene.ChangeBox.Visible && !scene.ResetBox.Visible && !scene.RequestPasswordBox.Visible && !scene.ActivationBox.Visible && !scene.RequestActivationBox.Visible;
            if (accountTask?.IsCompleted == true)
            {
                var task = accountTask; accountTask = null;
                // Every attempted flag is cleared, whatever the outcome, so any account box can
                // submit again.
                scene.AccountBox.CreateAttempted = false; scene.ChangeBox.ChangeAttempted = false; scene.RequestPasswordBox.RequestAttempted = false;
                scene.ResetBox.ResetAttempted = false; scene.ActivationBox.ActivationAttempted = false; scene.RequestActivationBox.RequestAttempted = false;
                var result = task.IsCompletedSuccessfully ? task.Result : null;
                // On success the account boxes close and the service's Next value picks the
                // following screen: activate opens the activation box, reset opens the reset box,
                // and anything else returns to login.
                if (result?.Success == true)
                {
                    scene.AccountBox.Visible = scene.ChangeBox.Visible = scene.RequestPasswordBox.Visible = scene.ResetBox.Visible = scene.ActivationBox.Visible = scene.RequestActivationBox.Visible = false;
                    if (result.Next == "activate") scene.ShowActivationBox(scene.LoginBox);
                    else if (result.Next == "reset") { scene.LoginBox.Visible = false; scene.ResetBox.Visible = true; }
                    else scene.LoginBox.Visible = true;
                }
                // A faulted task or null body shows the fallback text; an unsuccessful result
                // still shows its own message.
                DXMessageBox.Show(result?.Message ?? "The account service is unavailable. Try again shortly.", "Account");
            }
            if (loginTask?.IsCompleted == true)
            {
                var task = loginTask; loginTask = null;
                // A faulted login task, such as a timeout or the HTTPS check, ends here.
                if (!task.IsCompletedSuccessfully || task.Result == null) { Failed(scene, "The login service could not be reached. Please try again shortly."); return true; }
                var result = task.Result;
                if (!string.IsNullOrEmpty(result.Error)) { Failed(scene, result.Error); return true; }
                // choosing hides the login box from the next Process call onward.
                choosing = true;
                // Only the first realm of each kind is offered.
                var normal = result.Realms.FirstOrDefault(x => !x.Seasonal); var seasonal = result.Realms.FirstOrDefault(x => x.Seasonal);
                // choose posts the session and realm id; the admission is handled further down in
                // a later call, once the task finishes.
                void choose(RealmListing realm) => admissionTask = Post<RealmAdmission>("/v1/select", new RealmChoiceRequest { Session = result.Session, Realm = realm.Id });
                var box = new DXMessageBox("Choose your realm:\n\n" + (normal?.Name ?? "Normal") + ": " + (normal?.Online == true ? "Online" : "Offline") +
                    "\nPermanent characters and economy.\n\n" + (seasonal?.Name ?? "Seasonal") + ": " + (seasonal?.Online == true ? "Online" : "Offline") +
                    "\nSeasonal and Hardcore characters.", "Choose Realm", DXMessageBoxButtons.YesNo) { YesButton = { Label = { Text = "SEASONAL" } }, NoButton = { Label = { Text = "NORMAL" } } };
                // Each button is enabled only when its realm is listed and online.
                box.YesButton.Enabled = seasonal?.Online == true; box.NoButton.Enabled = normal?.Online == true;
                box.YesButton.MouseClick += (_,_) => choose(seasonal);
                box.NoButton.MouseClick += (_,_) => choose(normal);
                // If the box closes with no admission started, the player may sign in again. If
                // one was started, choosing stays set until it completes.
                box.Disposing += (_, _) => { if (admissionTask == null) { choosing = false; scene.LoginBox.LoginAttempted = false; } };
            }
            if (admissionTask?.IsCompleted == true)
            {
                var task = admissionTask; admissionTask = null; choosing = false;
                if (!task.IsCompletedSuccessfully || task.Result == null) { Failed(scene, "Realm selection failed. Please sign in again."); return true; }
                var admission = task.Result;
                if (!string.IsNullOrEmpty(admission.Error)) { Failed(scene, admission.Error); return true; }
                // A stored SeasonTransferHost switches later Process calls to the deadline branch.
                // Loaded and DatabaseVersionAccepted are cleared before connecting to the admitted
                // host.
                CEnvir.UseSeasonalDatabase = admission.Seasonal; CEnvir.SeasonTransferHost = admission.Host; CEnvir.SeasonTransferPort = admission.Port;
                CEnvir.PendingSeasonTransferToken = admission.Ticket; CEnvir.Loaded = false; CEnvir.DatabaseVersionAccepted = false; scene.RealmChoicePending = true;
                // The realm connection has 45 seconds from here; after that, Process disconnects
                // and calls Failed.
                admissionDeadline = DateTime.UtcNow.AddSeconds(45);
            }
            // true tells the caller that web sign-in handled this call.
            return true;
        }
    }
}
