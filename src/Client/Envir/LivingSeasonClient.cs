/*
 * Shows the Living Season panel in the game scene and turns its clicks into LivingSeasonRequest
 * packets. A handler registered when the module loads receives each LivingSeasonStatus packet and
 * offers it first to the classic HUD journal. Otherwise it creates or reuses one shared window and
 * calls Update. Update keeps the packet as the window's whole state, and later clicks build
 * requests from that state, so the server answers with a fresh status and the cycle repeats. Entry
 * paging is done by the server, while the detail text is wrapped and paged locally.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows.Forms;
using Client.Controls;
using Client.Scenes;
using Client.UserModels;
using Library;
using Library.Network;
using Library.Network.ClientPackets;
using Library.Network.ServerPackets;
using DXWindow = Client.Controls.DXWindow;

namespace Client.Envir
{
    internal static class LivingSeasonClient
    {
        /// <summary>
        /// The single window shared by every status packet; it is replaced when it was disposed or
        /// belongs to an earlier game scene.
        /// </summary>
        private static LivingSeasonWindow window;

        /// <summary>
        /// ModuleInitializer makes the runtime run this once when the module is initialised, so the
        /// handler is registered before any packet can arrive.
        /// </summary>
        [ModuleInitializer]
        internal static void Register()
        {
            PacketExtensionRegistry.Register<CConnection, LivingSeasonStatus>((_, p) =>
            {
                // If the journal accepts the packet, the window is neither created nor shown.
                if (GameScene.Game?.ClassicHud?.Journal.Receive(p) == true) return;
                if (GameScene.Game == null) return;
                // A window whose Parent is not the current GameScene.Game would sit on a scene
                // that is no longer shown, so it is disposed and rebuilt.
                if (window == null || window.IsDisposed || !ReferenceEquals(window.Parent, GameScene.Game)) { window?.Dispose(); window = new LivingSeasonWindow(); }
                window.Update(p);
                window.Visible = true;
            });
        }
        internal sealed class LivingSeasonWindow : DXWindow
        {
            public override WindowType Type => WindowType.EncounterDetails; public override bool CustomSize => false; public override bool AutomaticVisibility => false;
            /// <summary>
            /// Placeholder only: the handler calls Update right after construction, before the
            /// window is shown, and that call replaces it.
            /// </summary>
            private LivingSeasonStatus state = new LivingSeasonStatus { Tab = "story", Pages = 1 };
            private readonly DXButton[] rows = new DXButton[5], actions = new DXButton[4];
            private readonly DXLabel[] summaries = new DXLabel[5];
            private readonly Dictionary<string, DXButton> tabs = new Dictionary<string, DXButton>();
            private readonly DXLabel body, notice, pageLabel, detailPage;
            /// <summary>
            /// lines holds the wrapped detail text; textPage is the zero-based page of 16 lines
            /// shown in body.
            /// </summary>
            private string[] lines = Array.Empty<string>(); private int textPage;

            public LivingSeasonWindow()
            {
                Parent = GameScene.Game; TitleLabel.Text = "Living Season"; SetClientSize(new Size(700, 500));
                // Tab buttons are 172 pixels apart, and i / 4 would start a second row after four
                // tabs. Clicking a tab asks for that tab with index 0 and page 0.
                var i = 0; foreach (var item in new[] { ("story","Campaign"), ("fronts","Regional Invasions"), ("nemesis","Nemesis Hunts"), ("chronicle","Chronicle") })
                { string tab = item.Item1; var b = Button(item.Item2, 10 + i % 4 * 172, 8 + i / 4 * 30, 164); tabs[tab] = b; b.MouseClick += (_,_) => Send("view", tab, 0, 0); i++; }
                for (i = 0; i < rows.Length; i++)
                {
                    // Each entry takes a 54-pixel band, with the name button on top and a silver
                    // summary label 24 pixels below it.
                    int row = i; rows[i] = Button("", 10, 80 + i * 54, 245); summaries[i] = Label(14, 104 + i * 54, 237, 28, Color.Silver);
                    // row is copied on each pass so each closure keeps its own index. Clicks on a
                    // row past the current entry count do nothing.
                    rows[i].MouseClick += (_,_) => { if (row < state.Entries.Count) Send("view", index: state.Entries[row].Index); };
                }
                body = Label(270, 80, 416, 246, Color.AntiqueWhite);
                Button("< Entries", 10, 362, 100).MouseClick += (_,_) => Send("view", index:0, page:Math.Max(0,state.Page-1));
                // The next page is capped at Pages - 1, or at 0 when Pages is 0 or less. For
                // example, Page 2 with Pages 3 stays at 2.
                Button("Entries >", 155, 362, 100).MouseClick += (_,_) => Send("view", index:0, page:Math.Min(Math.Max(0,state.Pages-1),state.Page+1));
                pageLabel = Label(10, 392, 245, 24, Color.Gold);
                Button("< Details", 270, 335, 110).MouseClick += (_,_) => { textPage = Math.Max(0, textPage - 1); DrawText(); };
                // The last detail page index is (lines.Length - 1) / 16, so 33 lines give 2 and
                // pages 0 to 2. Paging here only redraws and sends nothing.
                Button("Details >", 576, 335, 110).MouseClick += (_,_) => { textPage = Math.Min(Math.Max(0, (lines.Length - 1) / 16), textPage + 1); DrawText(); };
                detailPage = Label(395, 337, 170, 24, Color.Gold);
                notice = Label(270, 370, 416, 52, Color.LightGoldenrodYellow);
                for (i = 0; i < actions.Length; i++) { int action = i; actions[i] = Button("", 10 + i*172, 435, 164); actions[i].MouseClick += (_,_) => Act(action); }
                Button("World Atlas", 10, 470, 200).MouseClick += (_,_) => CEnvir.Enqueue(new AtlasRequest { Tab = "home", Action = "view" });
                Button("More Adventures", 220, 470, 200).MouseClick += (_,_) => CEnvir.Enqueue(new FrontierRequest { Tab = "professions", Action = "view" });
                Button("Refresh", 490, 470, 196).MouseClick += (_,_) => Send("view");
                // Centres the window in the game scene and clamps it so its top-left corner never
                // gets negative coordinates.
                Location = new Point(Math.Max(0,(Parent.Size.Width-Size.Width)/2), Math.Max(0,(Parent.Size.Height-Size.Height)/2));
            }
            public void Update(LivingSeasonStatus p)
            {
                // state is the same object as p, so filling null lists here also makes p.Entries
                // and p.Actions safe to use below. Detail paging restarts at the first page for
                // each new status.
                state = p; state.Entries ??= new List<AtlasEntry>(); state.Actions ??= new List<FrontierAction>(); textPage = 0;
                // Text is split on newlines first, then each line is wrapped to at most 57
                // characters.
                lines = (p.Text ?? "").Split('\n').SelectMany(Wrap).ToArray();
                foreach (var tab in tabs) tab.Value.Label.ForeColour = tab.Key == p.Tab ? Color.White : Color.Gold;
                // Rows beyond the entry count are hidden together with their summaries, and only
                // the first five entries can appear. The selected entry's name is drawn white and
                // the others gold.
                for (int i = 0; i < rows.Length; i++) { rows[i].Visible = summaries[i].Visible = i < p.Entries.Count; if (rows[i].Visible) { rows[i].Label.Text = p.Entries[i].Name; summaries[i].Text = p.Entries[i].Summary; rows[i].Label.ForeColour = p.Entries[i].Index == p.Selected ? Color.White : Color.Gold; } }
                for (int i = 0; i < actions.Length; i++) { actions[i].Visible = i < p.Actions.Count; if (actions[i].Visible) actions[i].Label.Text = p.Actions[i].Label; }
                notice.Text = p.Notice ?? ""; pageLabel.Text = $"Entries {p.Page + 1}/{Math.Max(1,p.Pages)}"; DrawText();
            }
            private void Act(int n)
            {
                if (n >= state.Actions.Count) return;
                var action = state.Actions[n];
                // An action with an Input prompt sends its code, with the typed text, only from
                // the input box's confirm button. A Confirm prompt sends only on Yes.
                if (!string.IsNullOrWhiteSpace(action.Input)) { var box = new DXInputWindow(action.Input, action.Label); box.ConfirmButton.MouseClick += (_,_) => Send(action.Code, text: box.Value); return; }
                if (!string.IsNullOrWhiteSpace(action.Confirm)) { new DXMessageBox(action.Confirm, action.Label, DXMessageBoxButtons.YesNo).YesButton.MouseClick += (_,_) => Send(action.Code); return; }
                Send(action.Code);
            }
            /// <summary>
            /// Any argument left null falls back to the last status's tab, selected index and page,
            /// so Send("view") re-requests the current view.
            /// </summary>
            private void Send(string action, string tab = null, int? index = null, int? page = null, string text = null) => CEnvir.Enqueue(new LivingSeasonRequest
            { Tab = tab ?? state.Tab, Action = action, Index = index ?? state.Selected, Page = page ?? state.Page, Text = text });
            /// <summary>
            /// Shows lines textPage*16 through textPage*16+15. The page count rounds up, so 33
            /// lines give 3 pages and empty text still reads 1.
            /// </summary>
            private void DrawText() { body.Text = String.Join("\n", lines.Skip(textPage*16).Take(16)); detailPage.Text = $"Details {textPage+1}/{Math.Max(1,(lines.Length+15)/16)}"; }
            private static IEnumerable<string> Wrap(string line)
            {
                // Breaks at the last space at or before index 57 and strips leading spaces from
                // the remainder. When no space is found past index 0, the line is cut hard at 57.
                // For example, a 70-character line whose last such space is at 50 yields 50
                // characters, then the rest.
                while (line.Length > 57) { int at = line.LastIndexOf(' ', 57); if (at < 1) at = 57; yield return line.Substring(0, at); line = line.Substring(at).TrimStart(); }
                yield return line;
            }
            /// <summary>
            /// Coordinates are relative to ClientArea. The label is 12 pixels narrower than the
            /// button and ends with an ellipsis when the text does not fit.
            /// </summary>
            private DXButton Button(string text,int x,int y,int width) => new DXButton
            { Parent = this, Location = new Point(ClientArea.X+x,ClientArea.Y+y), Size = new Size(width,DXControl.DefaultHeight), ButtonType = ButtonType.Default, Label = { Text = text, AutoSize=false, Size=new Size(width-12,DXControl.DefaultHeight), DrawFormat=TextFormatFlags.EndEllipsis|TextFormatFlags.VerticalCenter|TextFormatFlags.HorizontalCenter } };
            private DXLabel Label(int x,int y,int width,int height,Color colour) => new DXLabel { Parent=this, AutoSize=false, Location=new Point(ClientArea.X+x,ClientArea.Y+y), Size=new Size(width,height), ForeColour=colour, DrawFormat=TextFormatFlags.WordBreak };
        }
    }
}
