/*
 * Renders a server-driven "Frontier" window from FrontierStatus packets. It is created on first
 * use and created again if it was disposed or the game scene changed. Update redraws the tabs, up
 * to five entry rows, up to four action buttons and the detail text, which is wrapped and paged 16
 * lines at a time on the client. Every click sends a FrontierRequest whose missing tab, index and
 * page come from the last received state. RecipeCost applies a specialisation discount, and the
 * SkillPresetApplied handler copies key bindings onto the user's known magics.
 */
using Client.Controls;
using Client.Scenes;
using Client.UserModels;
using Library;
using Library.Network;
using Library.Network.ClientPackets;
using Library.Network.ServerPackets;
using Library.SystemModels;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Runtime.CompilerServices;

namespace Client.Envir;

/// <summary>Client renderer for server-defined Frontier state.</summary>
internal static class FrontierClient
{
    internal static int SpecialisationRank;

    /// <summary>
    /// The discount applies only when SpecialisationType equals the recipe type: 5/8/10% for ranks
    /// 1/2/3. For example, Cost 200 at rank 2 gives 200*92/100 = 184, and Cost 1 at rank 3 gives 0,
    /// which is clamped up to 1. A cost of 0 or less returns 0. The long cast keeps the
    /// multiplication from overflowing.
    /// </summary>
    internal static int RecipeCost(CraftItemInfo recipe)
        => recipe.Cost > 0
            ? (int)Math.Clamp((long)recipe.Cost * (100 - (SpecialisationType == (int)recipe.Type ? SpecialisationRank switch { 1 => 5, 2 => 8, 3 => 10, _ => 0 } : 0)) / 100, 1L, int.MaxValue)
            : 0;

    internal sealed class FrontierWindow : DXWindow
    {
        public override WindowType Type => WindowType.EncounterDetails;
        public override bool CustomSize => false;
        public override bool AutomaticVisibility => false;
        /// <summary>
        /// Fixed slots: any entries past five or actions past four in a packet are not shown.
        /// </summary>
        private readonly DXButton[] rows = new DXButton[5], actions = new DXButton[4];
        private readonly DXLabel[] summaries = new DXLabel[5];
        private readonly DXLabel body, notice, pageLabel, detailPage;
        private int textPage;
        private readonly Dictionary<string, DXButton> tabs = [];
        /// <summary>
        /// Placeholder state until the first Update; the register handler always calls Update right
        /// after construction.
        /// </summary>
        private ServerPackets.FrontierStatus state = new() { Tab = "professions", Pages = 1 };
        /// <summary>
        /// The detail text after newline splitting and wrapping; DrawText pages through it.
        /// </summary>
        private string[] lines = [];

        public FrontierWindow()
        {
            Parent = GameScene.Game; TitleLabel.Text = "Frontier Adventures"; SetClientSize(new Size(700, 500));
            int n = 0;
            // Four tabs per row (n % 4 for the column, n / 4 for the row), so the seven tabs take
            // two rows.
            foreach ((string tab, string label) in new[] { ("professions", "Professions"), ("orders", "Commissions"), ("caravans", "Caravans"), ("hall", "Guild Hall"), ("dungeons", "Dungeon Routes"), ("finale", "Season Finale"), ("training", "Builds / Training") })
            {
                var b = Button(label, 10 + n % 4 * 172, 8 + n / 4 * 30, 164);
                // Switching tabs sends index 0 and page 0 explicitly instead of carrying over the
                // current selection and page.
                tabs[tab] = b; b.MouseClick += (_, _) => Send("view", tab, 0, 0);
                n++;
            }
            for (n = 0; n < rows.Length; n++)
            {
                // r is copied so each click handler keeps its own row number rather than the loop
                // variable.
                int r = n; rows[n] = Button("", 10, 80 + n * 54, 245);
                summaries[n] = Label(14, 104 + n * 54, 237, 28, Color.Silver);
                // Sends the entry's server Index, not the row number; the current tab and page
                // come from state.
                rows[n].MouseClick += (_, _) => { if (r < state.Entries.Count) Send("view", null, state.Entries[r].Index); };
            }
            body = Label(270, 80, 416, 246, Color.AntiqueWhite);
            Button("< Entries", 10, 362, 100).MouseClick += (_, _) => Send("view", null, 0, Math.Max(0, state.Page - 1));
            // The upper bound is clamped at 0, so a Pages value of 0 cannot produce a negative
            // page.
            Button("Entries >", 155, 362, 100).MouseClick += (_, _) => Send("view", null, 0, Math.Min(Math.Max(0, state.Pages - 1), state.Page + 1));
            pageLabel = Label(10, 392, 245, 24, Color.Gold);
            Button("< Details", 270, 335, 110).MouseClick += (_, _) => { textPage = Math.Max(0, textPage - 1); DrawText(); };
            // The last page index is (lines - 1) / 16; for example, 33 lines allow pages 0..2.
            // Details paging is local and sends nothing.
            Button("Details >", 576, 335, 110).MouseClick += (_, _) => { textPage = Math.Min(Math.Max(0, (lines.Length - 1) / 16), textPage + 1); DrawText(); };
            detailPage = Label(395, 337, 170, 24, Color.Gold);
            notice = Label(270, 370, 416, 52, Color.LightGoldenrodYellow);
            for (n = 0; n < actions.Length; n++)
            {
                int a = n; actions[n] = Button("", 10 + n * 172, 435, 164);
                actions[n].MouseClick += (_, _) => Act(a);
            }
            Button("World Atlas", 10, 470, 200).MouseClick += (_, _) => CEnvir.Enqueue(new AtlasRequest { Tab = "home", Action = "view" });
            Button("Living Season", 220, 470, 200).MouseClick += (_, _) => CEnvir.Enqueue(new LivingSeasonRequest { Tab = "story", Action = "view" });
            Button("Refresh", 490, 470, 196).MouseClick += (_, _) => Send("view");
            Location = new Point(Math.Max(0, (Parent.Size.Width - Size.Width) / 2), Math.Max(0, (Parent.Size.Height - Size.Height) / 2));
        }

        public void Update(ServerPackets.FrontierStatus p)
        {
            // Null lists are replaced with empty ones so the Count checks here and in Act work,
            // and detail paging restarts at the first page.
            state = p; state.Entries ??= []; state.Actions ??= [];
            textPage = 0; lines = (p.Text ?? "").Split('\n').SelectMany(Wrap).ToArray();
            // The active tab's label turns white and the others gold.
            foreach (var kv in tabs) kv.Value.Label.ForeColour = kv.Key == p.Tab ? Color.White : Color.Gold;
            for (int n = 0; n < rows.Length; n++)
            {
                // A row and its summary are shown or hidden together.
                rows[n].Visible = summaries[n].Visible = n < p.Entries.Count;
                if (rows[n].Visible)
                {
                    rows[n].Label.Text = p.Entries[n].Name; summaries[n].Text = p.Entries[n].Summary;
                    rows[n].Label.ForeColour = p.Entries[n].Index == p.Selected ? Color.White : Color.Gold;
                }
            }
            for (int n = 0; n < actions.Length; n++) { actions[n].Visible = n < p.Actions.Count; if (actions[n].Visible) actions[n].Label.Text = p.Actions[n].Label; }
            notice.Text = p.Notice ?? ""; pageLabel.Text = $"Entries {p.Page + 1}/{Math.Max(1, p.Pages)}";
            DrawText();
        }

        /// <summary>
        /// An input prompt takes priority over a confirmation prompt; the text the user enters is
        /// sent as Text.
        /// </summary>
        private void Act(int n)
        {
            if (n >= state.Actions.Count) return;
            var action = state.Actions[n];
            if (!string.IsNullOrWhiteSpace(action.Input))
            {
                var box = new DXInputWindow(action.Input, action.Label);
                box.ConfirmButton.MouseClick += (_, _) => Send(action.Code, null, null, null, box.Value); return;
            }
            if (!string.IsNullOrWhiteSpace(action.Confirm))
                new DXMessageBox(action.Confirm, action.Label, DXMessageBoxButtons.YesNo).YesButton.MouseClick += (_, _) => Send(action.Code);
            else Send(action.Code);
        }

        /// <summary>
        /// Each null argument falls back to the last received state, so a plain Send("view")
        /// refreshes the current tab, selection and page.
        /// </summary>
        private void Send(string action, string tab = null, int? index = null, int? page = null, string text = null)
            => CEnvir.Enqueue(new FrontierRequest { Tab = tab ?? state.Tab, Action = action, Index = index ?? state.Selected, Page = page ?? state.Page, Text = text });

        private void DrawText()
        {
            body.Text = string.Join("\n", lines.Skip(textPage * 16).Take(16));
            // Rounds up: 0 lines show 1 page, and 17 lines show 2.
            detailPage.Text = $"Details {textPage + 1}/{Math.Max(1, (lines.Length + 15) / 16)}";
        }
        private static IEnumerable<string> Wrap(string line)
        {
            // Breaks at the last space at or before index 57. If there is none, or it is at index
            // 0, the line is cut hard at 57. The remainder is trimmed at its start so the next
            // line does not begin with a space.
            while (line.Length > 57) { int n = line.LastIndexOf(' ', 57); if (n < 1) n = 57; yield return line[..n]; line = line[n..].TrimStart(); }
            yield return line;
        }
        private DXButton Button(string text, int x, int y, int width)
        {
            var b = new DXButton { Parent = this, Location = new Point(ClientArea.X + x, ClientArea.Y + y), Size = new Size(width, DefaultHeight), ButtonType = ButtonType.Default };
            // A fixed-size label centred in the button, with text that does not fit ending in an
            // ellipsis.
            b.Label.Text = text; b.Label.AutoSize = false; b.Label.Size = new Size(width - 12, DefaultHeight); b.Label.DrawFormat = System.Windows.Forms.TextFormatFlags.HorizontalCenter | System.Windows.Forms.TextFormatFlags.VerticalCenter | System.Windows.Forms.TextFormatFlags.EndEllipsis;
            return b;
        }
        private DXLabel Label(int x, int y, int width, int height, Color colour)
            => new() { Parent = this, AutoSize = false, Location = new Point(ClientArea.X + x, ClientArea.Y + y), Size = new Size(width, height), ForeColour = colour, DrawFormat = System.Windows.Forms.TextFormatFlags.WordBreak };
    }

    /// <summary>
    /// Starts at -1 as the specialisation type compared in RecipeCost.
    /// </summary>
    internal static int SpecialisationType = -1;
    private static FrontierWindow window;

    [ModuleInitializer]
    internal static void Register()
    {
        PacketExtensionRegistry.Register<CConnection, ServerPackets.FrontierStatus>((_, p) =>
        {
            if (GameScene.Game == null) return;
            // Rebuilt when the old window is gone or belongs to an earlier game scene.
            if (window == null || window.IsDisposed || window.Parent != GameScene.Game) { window?.Dispose(); window = new FrontierWindow(); }
            window.Update(p); window.Visible = true;
        });
        PacketExtensionRegistry.Register<CConnection, SkillPresetApplied>((_, p) =>
        {
            if (GameScene.Game?.User == null) return;
            // Only magics the user already has are updated, all four set keys each; null or
            // unknown entries are skipped.
            foreach (var source in p.Magics ?? [])
                if (source?.Info is not null && GameScene.Game.User.Magics.TryGetValue(source.Info, out ClientUserMagic magic))
                { magic.Set1Key = source.Set1Key; magic.Set2Key = source.Set2Key; magic.Set3Key = source.Set3Key; magic.Set4Key = source.Set4Key; }
            // Refreshes the magic bar so the copied key bindings show.
            GameScene.Game.MagicBarBox?.UpdateIcons();
        });
    }
}
