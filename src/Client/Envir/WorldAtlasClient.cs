/*
 * Displays the server's World Atlas state in a window and turns clicks into requests. A module
 * initializer registers an AtlasStatus handler. The handler first offers each packet to the
 * classic HUD journal and uses the shared AtlasWindow only when the journal does not take it. Each
 * packet replaces the window's whole state: tab highlight, up to five entry rows, three
 * tab-specific action buttons, a notice and detail text. The detail text is wrapped at 57
 * characters and paged 16 lines at a time on the client. Tab, entry and entry-page clicks only
 * send AtlasRequest packets filled in from the latest state. The display changes only when Update
 * is called again. Some buttons send AdventureRequest, FrontierRequest or TaishanRequest instead.
 */
using System;
using Client;
using Client.Controls;
using Client.Models;
using Client.Scenes;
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
    internal static class WorldAtlasClient
    {
        private static AtlasWindow window;

        internal sealed class AtlasWindow : DXWindow
        {
            /// <summary>
            /// rows and summaries are parallel five-slot arrays. The meaning of each of the three
            /// actions depends on the current tab.
            /// </summary>
            private readonly DXButton[] rows = new DXButton[5], actions = new DXButton[3];
            private readonly DXLabel[] summaries = new DXLabel[5];
            private readonly DXLabel body, notice, pageLabel, detailPage;
            /// <summary>
            /// Maps the tab key that is sent to the server to its button, so Update can highlight
            /// the active tab.
            /// </summary>
            private readonly Dictionary<string, DXButton> tabs = new Dictionary<string, DXButton>();
            /// <summary>
            /// Placeholder until the first Update replaces it with the packet.
            /// </summary>
            private AtlasStatus state = new AtlasStatus { Tab = "home", Pages = 1 };
            private string[] lines = System.Array.Empty<string>();
            private int textPage;

            public override WindowType Type => WindowType.EncounterDetails;
            public override bool CustomSize => false;
            public override bool AutomaticVisibility => false;

            public AtlasWindow()
            {
                Parent = GameScene.Game;
                TitleLabel.Text = "World Atlas";
                SetClientSize(new Size(700, 480));

                int x = 10;
                foreach ((string tab, string label) in new[] { ("home", "Overview"), ("activities", "Activities"), ("bestiary", "Bestiary"), ("treasures", "Treasure Hunts"), ("towns", "Town Projects") })
                {
                    DXButton b = Button(label, x, 8, 132); tabs[tab] = b;
                    // Opening a tab sends index 0 and page 0, which starts that tab from its first
                    // entry page.
                    b.MouseClick += (_, _) => Send("view", tab, 0, 0);
                    x += 137;
                }

                for (int i = 0; i < rows.Length; i++)
                {
                    // A for-loop variable is shared by all closures, so each row captures its own
                    // copy.
                    int row = i;
                    rows[i] = Button("", 10, 45 + i * 62, 245);
                    summaries[i] = Label(14, 71 + i * 62, 237, 30, Color.Silver);
                    // The row may now be beyond the entry count. The current page is resent so the
                    // list stays where it is.
                    rows[i].MouseClick += (_, _) => { if (row < state.Entries.Count) Send("view", state.Tab, state.Entries[row].Index, state.Page); };
                }
                body = Label(270, 48, 416, 276, Color.AntiqueWhite);
                Button("< Entries", 10, 362, 100).MouseClick += (_, _) => Send("view", state.Tab, 0, Math.Max(0, state.Page - 1));
                // Clamps to Pages - 1. With Pages 3 on page 2 it resends page 2. Nothing on screen
                // changes until the next Update.
                Button("Entries >", 155, 362, 100).MouseClick += (_, _) => Send("view", state.Tab, 0, Math.Min(Math.Max(0, state.Pages - 1), state.Page + 1));
                pageLabel = Label(10, 392, 245, 24, Color.Gold);
                Button("< Details", 270, 330, 110).MouseClick += (_, _) => { textPage = Math.Max(0, textPage - 1); DrawText(); };
                // Detail paging is local: 16 lines per page, and the last page is (Length - 1) /
                // 16.
                Button("Details >", 576, 330, 110).MouseClick += (_, _) => { textPage = Math.Min(Math.Max(0, (lines.Length - 1) / 16), textPage + 1); DrawText(); };
                detailPage = Label(395, 332, 170, 24, Color.Gold);
                notice = Label(270, 365, 416, 50, Color.LightGoldenrodYellow);

                for (int i = 0; i < actions.Length; i++)
                {
                    int option = i;
                    actions[i] = Button("", 10 + i * 230, 430, 220);
                    actions[i].MouseClick += (_, _) => Act(option);
                }
                DXButton journal = Button("Adventure Journal", 10, 466, 220);
                journal.MouseClick += (_, _) => CEnvir.Enqueue(new AdventureRequest { Action = "status" });
                // Created at y 466 and then moved to y 407 and narrowed to 125, beside "More
                // Adventures" at x 140.
                journal.Location = new Point(ClientArea.X + 10, ClientArea.Y + 407); journal.Size = new Size(125, DefaultHeight);
                DXButton more = Button("More Adventures", 140, 407, 115);
                more.MouseClick += (_, _) => CEnvir.Enqueue(new FrontierRequest { Tab = "professions", Action = "view" });
                Location = new Point(Math.Max(0, (Parent.Size.Width - Size.Width) / 2), Math.Max(0, (Parent.Size.Height - Size.Height) / 2));
            }

            public void Update(AtlasStatus packet)
            {
                // A null entry list becomes empty so the Count checks in Update and in row clicks
                // work. Detail paging restarts at the first page.
                state = packet; state.Entries ??= new List<AtlasEntry>(); textPage = 0;
                foreach (KeyValuePair<string, DXButton> t in tabs) t.Value.Label.ForeColour = t.Key == packet.Tab ? Color.White : Color.Gold;
                lines = (packet.Text ?? "").Split('\n').SelectMany(Wrap).ToArray();
                for (int i = 0; i < rows.Length; i++)
                {
                    // Slots past the entry count are hidden. When the packet carries more than
                    // five entries, only the first five get rows.
                    rows[i].Visible = summaries[i].Visible = i < state.Entries.Count;
                    if (rows[i].Visible)
                    {
                        AtlasEntry e = state.Entries[i]; rows[i].Label.Text = e.Name; summaries[i].Text = e.Summary;
                        // The entry whose Index equals Selected is drawn white.
                        rows[i].Label.ForeColour = e.Index == state.Selected ? Color.White : Color.Gold;
                    }
                }
                notice.Text = packet.Notice ?? "";
                // A Pages value of 0 is shown as 1.
                pageLabel.Text = $"Entries {packet.Page + 1}/{Math.Max(1, packet.Pages)}";
                // Treasures, towns and activities have their own labels; every other tab uses the
                // last set.
                string[] labels = state.Tab == "treasures" ? new[] { "Start Trail", "Answer Clue", "Abandon Trail" } : state.Tab == "towns" ? new[] { "Contribute Gold", "Collect Cache", "Refresh Project" } : state.Tab == "activities" ? new[] { "Investigate Nearby", "Collect Rewards", "Refresh" } : new[] { "Refresh", "Collect Rewards", "Regional Campaign" };
                for (int i = 0; i < actions.Length; i++) actions[i].Label.Text = labels[i];
                DrawText();
            }
            /// <summary>
            /// The treasures and towns tabs are handled first. On any other tab, n 1 always claims
            /// adventure rewards. Activities n 0 explores, and n 2 on a tab other than activities
            /// opens the Taishan campaign status. Whatever remains, activities n 2 or n 0
            /// elsewhere, resends view.
            /// </summary>
            private void Act(int n)
            {
                if (state.Tab == "treasures")
                {
                    if (n == 1)
                    {
                        DXMessageBox box = new DXMessageBox("Choose an answer from your current clue.\nRead the numbered choices in the Atlas first.", "Treasure Inscription", DXMessageBoxButtons.None);
                        // The box has no standard buttons. Each of the three buttons sends
                        // "answer" with Option 1 to 3 and then disposes the box; i is copied so
                        // each closure keeps its own number.
                        for (int i = 1; i <= 3; i++) { int selected = i; DXButton b = new DXButton { Parent = box, Location = new Point(18 + (i - 1) * 115, box.Size.Height - 43), Size = new Size(108, DefaultHeight), Label = { Text = "Answer " + i.ToString() }, ButtonType = ButtonType.Default }; b.MouseClick += (_, _) => { Send("answer", null, null, null, selected); box.Dispose(); }; }
                    }
                    else if (n == 2)
                    {
                        // Only Yes sends "abandon".
                        DXMessageBox box = new DXMessageBox("Abandon your active trail? Its daily start remains used.", "Abandon Trail", DXMessageBoxButtons.YesNo);
                        box.YesButton.MouseClick += (_, _) => Send("abandon", null, null, null, 0);
                    }
                    else Send("start", null, null, null, 0);
                }
                else if (state.Tab == "towns")
                {
                    if (n == 0)
                    {
                        // Only Yes sends "contribute"; the price itself comes from the detail
                        // text.
                        DXMessageBox box = new DXMessageBox("Pay the gold price shown in this project's details for one supply or repair job?", "Town Contribution", DXMessageBoxButtons.YesNo);
                        box.YesButton.MouseClick += (_, _) => Send("contribute", null, null, null, 0);
                    }
                    else Send(n == 1 ? "claim" : "view", null, null, null, 0);
                }
                else if (n == 1) CEnvir.Enqueue(new AdventureRequest { Action = "claim" });
                else if (state.Tab == "activities" && n == 0) CEnvir.Enqueue(new AdventureRequest { Action = "explore" });
                else if (n == 2 && state.Tab != "activities") CEnvir.Enqueue(new TaishanRequest { Action = "status" });
                else Send("view", null, null, null, 0);
            }
            /// <summary>
            /// Fields left null come from the latest state. With Tab "treasures", Selected 4 and
            /// Page 1, Send("answer", option 2) sends Tab treasures, Index 4, Page 1, Option 2.
            /// </summary>
            private void Send(string action, string tab = null, int? index = null, int? page = null, int option = 0) => CEnvir.Enqueue(new AtlasRequest { Tab = tab ?? state.Tab, Action = action, Index = index ?? state.Selected, Page = page ?? state.Page, Option = option });
            /// <summary>
            /// Detail pages number ceiling(Length / 16), at least 1. For 33 lines, 48 / 16 gives 3.
            /// </summary>
            private void DrawText() { body.Text = string.Join("\n", lines.Skip(textPage * 16).Take(16)); detailPage.Text = $"Details {textPage + 1}/{Math.Max(1, (lines.Length + 15) / 16)}"; }
            /// <summary>
            /// Same wrapping as the campaign window but at 57: it breaks at the last space at or
            /// before 57, else cuts hard.
            /// </summary>
            private static IEnumerable<string> Wrap(string line) { while (line.Length > 57) { int at = line.LastIndexOf(' ', 57); if (at < 1) at = 57; yield return line.Substring(0, at); line = line.Substring(at).TrimStart(); } yield return line; }
            private DXButton Button(string text, int x, int y, int width) { return new DXButton { Parent = this, Location = new Point(ClientArea.X + x, ClientArea.Y + y), Size = new Size(width, DefaultHeight), Label = { Text = text }, ButtonType = ButtonType.Default }; }
            /// <summary>
            /// Fixed-size label that wraps words within its box.
            /// </summary>
            private DXLabel Label(int x, int y, int width, int height, Color colour) { return new DXLabel { Parent = this, AutoSize = false, Location = new Point(ClientArea.X + x, ClientArea.Y + y), Size = new Size(width, height), ForeColour = colour, DrawFormat = TextFormatFlags.WordBreak }; }
        }

        /// <summary>
        /// Runs at module initialisation, so the handler is registered with no explicit call.
        /// </summary>
        [System.Runtime.CompilerServices.ModuleInitializer]
        internal static void Register()
        {
            PacketExtensionRegistry.Register<CConnection, AtlasStatus>((CConnection connection, AtlasStatus packet) =>
            {
                // Receive returning true means the HUD journal took the packet and the window is
                // untouched. When Game or ClassicHud is null the result is null, not true, so the
                // packet falls through.
                if (GameScene.Game?.ClassicHud?.Journal.Receive(packet) == true) return;
                if (GameScene.Game == null) return;
                // A window that was disposed or parented to an earlier scene is replaced.
                if (window == null || window.IsDisposed || window.Parent != GameScene.Game) { window?.Dispose(); window = new AtlasWindow(); }
                window.Update(packet); window.Visible = true;
            });
        }
    }
}
