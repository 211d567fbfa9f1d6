/*
 * Shows the Fallen Dynasty campaign window whenever a DynastyStatus packet arrives, and turns its
 * button clicks into DynastyRequest packets queued through CEnvir. A module initializer registers
 * the packet handler, which replaces any earlier window with a new one built from that packet. The
 * window keeps no live state beyond its page number: the challenge flags and text come from the
 * packet it was built with, so only a later DynastyStatus packet updates what it shows.
 */
using Client.Controls;
using Client.UserModels;
using Library;
using Library.Network;
using Library.Network.ClientPackets;
using Library.Network.ServerPackets;
using System.Linq;
using System.Windows.Forms;

namespace Client.Envir;

internal static class DynastyClient
{
    /// <summary>
    /// The single open campaign window, disposed by each status packet before a replacement may be
    /// built.
    /// </summary>
    private static Campaign? window;

    [System.Runtime.CompilerServices.ModuleInitializer]
    internal static void Register()
    {
        // Runs once when the module is initialized, with no explicit call. If no game scene
        // exists, the old window is still disposed but no new one is shown.
        PacketExtensionRegistry.Register<CConnection, DynastyStatus>((_, p) =>
        {
            window?.Dispose();
            if (Scenes.GameScene.Game is not null) window = new Campaign(p);
        });
    }


    private sealed class Campaign : DXWindow
    {
        public override WindowType Type => WindowType.EncounterDetails;
#pragma warning disable CA2252
        public override bool CustomSize => false;
#pragma warning restore CA2252
        public override bool AutomaticVisibility => false;
        public Campaign(DynastyStatus status)
        {
            Parent = Scenes.GameScene.Game;
            TitleLabel.Text = "The Fallen Dynasty";
            SetClientSize(new System.Drawing.Size(520, 520));
            // Splits the packet text on newlines, then wraps each line to 68 characters; a null
            // Text becomes one empty line.
            string[] lines = [.. (status.Text ?? "").Split('\n').SelectMany(Wrap)];
            // Thirteen lines per page, rounded up: 27 lines give (27+12)/13 = 3 pages, and an
            // empty list still counts as one page.
            int page = 0, pages = System.Math.Max(1, (lines.Length + 12) / 13);
            DXLabel body = new() { Parent = this, AutoSize = false, ForeColour = System.Drawing.Color.AntiqueWhite, Location = new(ClientArea.X + 12, ClientArea.Y + 10), Size = new(496, 270), DrawFormat = TextFormatFlags.WordBreak };
            // Shows the current page's slice plus a footer such as Page 2/3; the paging buttons
            // change page and call this again.
            void Show() => body.Text = string.Join("\n", lines.Skip(page * 13).Take(13)) + $"\nPage {page + 1}/{pages}";
            // Buttons sit in two 238-pixel columns at x 12 and 270, with rows 35 pixels apart.
            DXButton Button(string text, int x, int y) { DXButton b = new() { Parent = this, Location = new(ClientArea.X + x, ClientArea.Y + y), Size = new(238, DefaultHeight) }; b.Label.Text = text; b.ButtonType = ButtonType.Default; return b; }
            // Page is clamped to 0..pages-1, so clicking past either end leaves it unchanged.
            Button("Previous", 12, 280).MouseClick += (_, _) => { page = System.Math.Max(0, page - 1); Show(); };
            Button("Next", 270, 280).MouseClick += (_, _) => { page = System.Math.Min(pages - 1, page + 1); Show(); };
            Button("Begin Campaign", 12, 315).MouseClick += (_, _) => Send("start");
            Button("Investigate / Sabotage", 270, 315).MouseClick += (_, _) => Send("investigate");
            Button("Claim Entry Seal", 12, 350).MouseClick += (_, _) => Send("seal");
            // The enter request is sent only from the confirmation box's Yes button.
            Button("Enter / Rejoin Citadel", 270, 350).MouseClick += (_, _) => new DXMessageBox("Enter the solo Citadel? A new attempt consumes one Entry Seal. You have fifteen minutes. Hardcore death is permanent. Surviving normal characters can rejoin this attempt at its entrance for free.", "Fallen Dynasty", DXMessageBoxButtons.YesNo).YesButton.MouseClick += (_, _) => Send("enter");
            // Read once; the toggles below work from this value, so repeated clicks send the same
            // value until a new status packet rebuilds the window.
            DynastyChallenge challenge = status.Challenges;
            DXButton unbroken = Button("Unbroken: " + (challenge.HasFlag(DynastyChallenge.Unbroken) ? "ON" : "OFF"), 12, 385);
            // XOR flips only the Unbroken bit and keeps the other challenge bits.
            unbroken.MouseClick += (_, _) => Send("challenge", (int)challenge ^ (int)DynastyChallenge.Unbroken);
            DXButton ritual = Button(challenge.HasFlag(DynastyChallenge.Ritualbreaker) ? "Ritualbreaker: ON" : challenge.HasFlag(DynastyChallenge.Defiance) ? "Defiance: ON" : "Ritual Challenge: OFF", 270, 385);
            // Cycles OFF to Ritualbreaker to Defiance to OFF, keeping the Unbroken bit and
            // dropping any other bits; with Unbroken and Ritualbreaker set, the value sent is
            // Unbroken | Defiance.
            ritual.MouseClick += (_, _) => Send("challenge", ((int)challenge & (int)DynastyChallenge.Unbroken) | (challenge.HasFlag(DynastyChallenge.Ritualbreaker) ? (int)DynastyChallenge.Defiance : challenge.HasFlag(DynastyChallenge.Defiance) ? 0 : (int)DynastyChallenge.Ritualbreaker));
            Button("Reward: 2 Forge Crests", 12, 420).MouseClick += (_, _) => ConfirmReward(0, "two bound Forge Crests");
            Button("Reward: 5 Loot Credits", 270, 420).MouseClick += (_, _) => ConfirmReward(1, "five loot credits for your preparation dungeon");
            Button("Reward: Cosmetic Renown", 12, 455).MouseClick += (_, _) => ConfirmReward(2, "two cosmetic renown (titles at 4 and 12)");
            Button("Leave Finished Citadel", 270, 455).MouseClick += (_, _) => Send("leave");
            Button("Refresh Progress", 12, 490).MouseClick += (_, _) => Send("status");
            Button("Adventure Journal", 270, 490).MouseClick += (_, _) => CEnvir.Enqueue(new AdventureRequest { Action = "status" });
            Show();
            // Centres the window in its parent, clamped so its position is never negative.
            Location = new System.Drawing.Point(System.Math.Max(0, (Parent.Size.Width - Size.Width) / 2), System.Math.Max(0, (Parent.Size.Height - Size.Height) / 2));
            Visible = true;
        }
        /// <summary>
        /// Sends the reward index (0, 1 or 2 from the buttons above) only from the Yes button.
        /// </summary>
        private void ConfirmReward(int value, string text) => new DXMessageBox("Choose " + text + " as this victory's reward? Only one reward choice can be claimed. Successful optional challenge Crests are added separately.", "Campaign Reward", DXMessageBoxButtons.YesNo).YesButton.MouseClick += (_, _) => Send("reward", value);
        private static void Send(string action, int value = 0) => CEnvir.Enqueue(new DynastyRequest { Action = action, Value = value });
        /// <summary>
        /// Breaks a line into pieces of at most 68 characters, cutting at the last space at or
        /// before index 68, or at exactly 68 if there is none after position 0. For a 100-character
        /// line whose last such space is at index 60, it yields 60 characters, then the remaining
        /// 39 after the leading space is trimmed.
        /// </summary>
        private static System.Collections.Generic.IEnumerable<string> Wrap(string line)
        {
            while (line.Length > 68)
            {
                int split = line.LastIndexOf(' ', 68);
                if (split < 1) split = 68;
                yield return line[..split];
                line = line[split..].TrimStart();
            }
            yield return line;
        }
    }
}
