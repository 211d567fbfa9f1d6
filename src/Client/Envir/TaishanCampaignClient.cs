/*
 * Shows the server's Taishan campaign text in a paged window and sends the player's campaign
 * choices back. A module initializer registers a handler for TaishanJournal packets. The handler
 * keeps one static Journal window and reuses it across packets, rebuilding it when it has been
 * disposed or belongs to an earlier GameScene. Each packet replaces the text and returns to the
 * first page. The text is split on newlines, wrapped at 74 characters and shown 15 lines per page.
 * The buttons queue TaishanRequest packets whose Action is a plain string, and the two reward
 * buttons ask for confirmation first.
 */
using Client;
using Client.Controls;
using Client.Models;
using Client.Scenes;
using Client.Scenes.Views;
using Client.UserModels;
using Library;
using Library.Network;
using Library.Network.ClientPackets;
using Library.Network.ServerPackets;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Text;
using System.Linq;
using System.Windows.Forms;

namespace Client.Envir
{
    internal static class TaishanCampaignClient
    {
        /// <summary>
        /// Shared by every packet; null until the first one arrives.
        /// </summary>
        private static Journal window;

        /// <summary>
        /// Runs when the module is initialised, so nothing has to call Register.
        /// </summary>
        [System.Runtime.CompilerServices.ModuleInitializer]
        internal static void Register()
        {
            PacketExtensionRegistry.Register<CConnection, TaishanJournal>((connection, p) =>
            {
                // A packet that arrives with no game scene is dropped, not kept for later.
                if (GameScene.Game == null) return;
                // A window parented to an earlier scene is stale, so it is disposed and replaced.
                if (window == null || window.IsDisposed || window.Parent != GameScene.Game)
                {
                    window?.Dispose();
                    window = new Journal();
                }
                window.Update(p.Text);
                window.Visible = true;
            });
        }

        private sealed class Journal : DXWindow
        {
            private readonly DXLabel body;
            /// <summary>
            /// Holds the text after wrapping; each entry is one display line.
            /// </summary>
            private string[] lines = System.Array.Empty<string>();
            /// <summary>
            /// Zero-based index into lines, in steps of 15.
            /// </summary>
            private int page;
            public override WindowType Type => WindowType.EncounterDetails;
            public override bool CustomSize => false;
            public override bool AutomaticVisibility => false;

            public Journal()
            {
                Parent = GameScene.Game;
                // The title uses the description of the map entry whose Index is 563, or "Taishan"
                // when there is no such entry.
                TitleLabel.Text = (Globals.MapInfoList.Binding.FirstOrDefault(m => m.Index == 563)?.Description ?? "Taishan") + " — Regional Campaign";
                SetClientSize(new Size(540, 440));
                body = new DXLabel { Parent = this, AutoSize = false, Location = new Point(ClientArea.X + 12, ClientArea.Y + 12), Size = new Size(516, 280), ForeColour = Color.AntiqueWhite, DrawFormat = TextFormatFlags.WordBreak };
                Button("Previous", 12, 300).MouseClick += (_, _) => { page = System.Math.Max(0, page - 1); RefreshPage(); };
                // The last page is (Length - 1) / 15. For 31 lines that is 2, so pages 0 to 2 can
                // be reached; for 0 lines, -1 / 15 truncates to 0.
                Button("Next", 282, 300).MouseClick += (_, _) => { page = System.Math.Min(System.Math.Max(0, (lines.Length - 1) / 15), page + 1); RefreshPage(); };
                Button("Investigate Nearby", 12, 335).MouseClick += (_, _) => Send("discover");
                Button("Refresh Objectives", 282, 335).MouseClick += (_, _) => Send("status");
                Button("Victory: 10 Potions", 12, 370).MouseClick += (_, _) => Confirm(false);
                Button("Victory: 2 Forge Crests", 282, 370).MouseClick += (_, _) => Confirm(true);
                Button("Collect Discovery Crests", 12, 405).MouseClick += (_, _) => Send("claim");
                Button("Close", 282, 405).MouseClick += (_, _) => Visible = false;
                // Centres the window in its parent and clamps to 0 when the parent is smaller.
                Location = new Point(System.Math.Max(0, (Parent.Size.Width - Size.Width) / 2), System.Math.Max(0, (Parent.Size.Height - Size.Height) / 2));
            }
            public void Update(string text)
            {
                // Null text becomes "", which splits into one empty line, so there is always at
                // least one line.
                lines = (text ?? "").Split('\n').SelectMany(Wrap).ToArray();
                page = 0;
                RefreshPage();
            }
            /// <summary>
            /// The page count is the ceiling of Length / 15, with a minimum of 1. For 31 lines, 45
            /// / 15 gives "[1/3]".
            /// </summary>
            private void RefreshPage() => body.Text = string.Join("\n", lines.Skip(page * 15).Take(15)) + $"\n[{page + 1}/{System.Math.Max(1, (lines.Length + 14) / 15)}]";
            private static IEnumerable<string> Wrap(string line)
            {
                while (line.Length > 74)
                {
                    // Breaks at the last space at or before index 74, or cuts hard at 74 when no
                    // space is found past the start. Each pass removes at least one character, so
                    // the loop ends.
                    int split = line.LastIndexOf(' ', 74); if (split < 1) split = 74;
                    yield return line.Substring(0, split); line = line.Substring(split).TrimStart();
                }
                yield return line;
            }
            private static void Send(string action) => CEnvir.Enqueue(new TaishanRequest { Action = action });
            private static void Confirm(bool crests)
            {
                DXMessageBox box = new DXMessageBox("Use your daily campaign reward for " + (crests ? "two bound Forge Crests at the quartermaster?" : "ten bound utility potions?") + " You can choose only one reward per day.", "Taishan Reward", DXMessageBoxButtons.YesNo);
                // Only Yes sends the request; the two rewards map to the "crests" and "supplies"
                // actions.
                box.YesButton.MouseClick += (_, _) => Send(crests ? "crests" : "supplies");
            }
            /// <summary>
            /// Positions are relative to ClientArea, and every button is 246 wide.
            /// </summary>
            private DXButton Button(string text, int x, int y) => new DXButton { Parent = this, Location = new Point(ClientArea.X + x, ClientArea.Y + y), Size = new Size(246, DefaultHeight), Label = { Text = text }, ButtonType = ButtonType.Default };
        }
    }
}
