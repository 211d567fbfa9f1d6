/*
 * Handles three dungeon-related server packets: a death recap, a dungeon entrance offer and a
 * loot-goals offer. Each handler builds a centred EncounterWindow whose buttons send request
 * packets back through CEnvir.Enqueue. A static field per window kind holds the current window, so
 * each new packet disposes the old one before checking that a game scene exists. Asking for loot
 * goals from the entrance window leads to a DungeonLootOffer reply, which ShowLoot renders.
 */
using Client.Controls;
using Client.Scenes;
using Client.UserModels;
using Library;
using Library.Network;
using Library.Network.ClientPackets;
using Library.Network.ServerPackets;
using System.Drawing;
using System.Linq;
using System.Runtime.CompilerServices;
using static Library.AdventureRules;

namespace Client.Envir;

internal static class EncounterExperienceClient
{
    /// <summary>
    /// The current window of each kind, kept so the next packet of that kind can dispose it.
    /// </summary>
    private static EncounterWindow entrance, recap, loot;
    /// <summary>
    /// Up to twelve recap lines in the order the packet sent them, joined by newlines.
    /// </summary>
    public static string LastDeathRecap = "";

    /// <summary>
    /// A module initializer runs when the assembly loads, so these handlers are registered before
    /// any packet can arrive.
    /// </summary>
    [ModuleInitializer] internal static void Register()
    {
        PacketExtensionRegistry.Register<CConnection, DungeonLootOffer>((_, p) => ShowLoot(p));
        PacketExtensionRegistry.Register<CConnection, DungeonEntranceOffer>((_, p) => ShowEntrance(p));
        PacketExtensionRegistry.Register<CConnection, DeathRecap>((_, p) =>
        {
            // Stored before the game-scene check, so the text is kept even when no window can be
            // shown.
            LastDeathRecap = string.Join("\n", p.Lines.Take(12));
            recap?.Dispose(); if (GameScene.Game == null) return;
            // Six lines per page, rounded up: 12 lines give (12+5)/6 = 2 pages, and an empty recap
            // still gets 1 page. The lines are reversed from packet order, and the header labels
            // that order as most recent first.
            recap = new EncounterWindow("Death Recap", "", 385); int page = 0; var lines = p.Lines.Take(12).Reverse().ToArray(); int pages = Math.Max(1, (lines.Length + 5) / 6);
            var previous = recap.Button("Previous", 12, 340); var next = recap.Button("Next", 245, 340);
            // A local function that reads the captured page counter each time, so both buttons
            // share one position.
            void Show() => recap.Body.Text = $"Most recent damage first — page {page + 1}/{pages}\n\n" + string.Join("\n", lines.Skip(page * 6).Take(6));
            // Clicks clamp the page to 0..pages-1, and the final Show() draws the first page.
            previous.MouseClick += (_, _) => { page = Math.Max(0, page - 1); Show(); }; next.MouseClick += (_, _) => { page = Math.Min(pages - 1, page + 1); Show(); }; Show();
        });
    }

    private static void ShowEntrance(DungeonEntranceOffer p)
    {
        entrance?.Dispose(); if (GameScene.Game == null) return;
        // The extra 110 pixels of height match the offset that moves the lower buttons below the
        // contract controls.
        entrance = new EncounterWindow(p.Name, p.Details, p.ContractsEnabled ? 430 : 320);
        // selected is captured by the combo handler and by the private-entry confirmation, so the
        // request sends whatever contract was last picked.
        DungeonContract selected = p.Contract; int offset = p.ContractsEnabled ? 110 : 0;
        if (p.ContractsEnabled)
        {
            // Disabled on a rejoin, so the contract of an existing run cannot be changed here.
            var choices = new DXComboBox { Parent = entrance, Location = new Point(entrance.ClientArea.X + 12, entrance.ClientArea.Y + 235), Size = new Size(446, 16), Enabled = !p.Rejoin };
            foreach (DungeonContract choice in Enum.GetValues<DungeonContract>()) { var item = new DXListBoxItem { Parent = choices.ListBox }; item.Label.Text = ContractName(choice); item.Item = choice; }
            var detail = new DXLabel { Parent = entrance, Location = new Point(entrance.ClientArea.X + 12, entrance.ClientArea.Y + 267), Size = new Size(446, 68), AutoSize = false, ForeColour = Color.AntiqueWhite, DrawFormat = System.Windows.Forms.TextFormatFlags.WordBreak, Text = ContractDescription(selected, p.ConsumableLimit) };
            // The handler is attached after the initial selection is set, and the detail label
            // already shows that contract's description.
            choices.SelectedItem = selected; choices.SelectedItemChanged += (_, _) => { if (choices.SelectedItem is DungeonContract choice) { selected = choice; detail.Text = ContractDescription(choice, p.ConsumableLimit); } };
        }
        // The server replies with a DungeonLootOffer, which ShowLoot handles.
        entrance.Button("Loot Goals", 12, 280 + offset).MouseClick += (_, _) => CEnvir.Enqueue(new DungeonLootRequest { InstanceIndex = p.InstanceIndex });
        // Shared entry is sent straight away without a confirmation box, and the window is only
        // hidden, not disposed.
        entrance.Button("Shared Dungeon", 12, 240 + offset).MouseClick += (_, _) => { CEnvir.Enqueue(new DungeonEntranceRequest { InstanceIndex = p.InstanceIndex, Shared = true, Confirm = true }); entrance.Visible = false; };
        var privateButton = entrance.Button(p.Rejoin ? "Rejoin (free)" : "Private Dungeon", 245, 240 + offset); privateButton.Enabled = p.CanEnter;
        // The request echoes the offered gold as ExpectedGold, along with the contract selected
        // when Yes is clicked.
        privateButton.MouseClick += (_, _) => new DXMessageBox(p.Rejoin ? "Rejoin your existing run for free?" : $"Pay {p.Gold:N0} gold per player and use one daily entry?\nEvery party member must be present and eligible.\n{ContractName(selected)}: {ContractDescription(selected, p.ConsumableLimit)}", "Dungeon Entry", DXMessageBoxButtons.YesNo).YesButton.MouseClick += (_, _) => { CEnvir.Enqueue(new DungeonEntranceRequest { InstanceIndex = p.InstanceIndex, Confirm = true, ExpectedGold = p.Gold, Contract = selected }); entrance.Visible = false; };
    }

    private static void ShowLoot(DungeonLootOffer p)
    {
        loot?.Dispose(); if (GameScene.Game == null) return;
        loot = new EncounterWindow("Loot Goals — " + p.Name, $"Saved credits: {p.Credits}    Cost per item: {p.Cost}\n{p.Message}", 265);
        var choices = new DXComboBox { Parent = loot, Location = new Point(loot.ClientArea.X + 12, loot.ClientArea.Y + 125), Size = new Size(446, 16) };
        // Each option's Item is the boxed int Index, which the claim handler pattern-matches.
        foreach (DungeonLootChoice item in p.Items) { var option = new DXListBoxItem { Parent = choices.ListBox }; option.Label.Text = item.Name; option.Item = item.Index; }
        // Enabled only when the saved credits cover the cost and at least one item is offered.
        var claim = loot.Button("Claim Selected Item", 12, 205); claim.Enabled = p.Credits >= p.Cost && p.Items.Count > 0;
        // Does nothing if no item is selected; otherwise the claim is sent only after
        // confirmation.
        claim.MouseClick += (_, _) => { if (choices.SelectedItem is not int index) return; new DXMessageBox($"Spend {p.Cost} credits on this bound item?", "Claim Loot", DXMessageBoxButtons.YesNo).YesButton.MouseClick += (_, _) => CEnvir.Enqueue(new DungeonLootRequest { InstanceIndex = p.InstanceIndex, ItemIndex = index, Claim = true }); };
    }

    /// <summary>
    /// A fixed-width (470) dialog with a word-wrapped body label. It is centred in its parent and
    /// shown as soon as it is built.
    /// </summary>
    private sealed class EncounterWindow : DXWindow
    {
        public DXLabel Body;
        public override WindowType Type => WindowType.EncounterDetails; public override bool CustomSize => false; public override bool AutomaticVisibility => false;
        public EncounterWindow(string title, string text, int height, DXControl parent = null)
        {
            Parent = parent ?? GameScene.Game; TitleLabel.Text = title; SetClientSize(new Size(470, height));
            // The body fills the client height minus 24 pixels.
            Body = new DXLabel { Parent = this, Location = new Point(ClientArea.X + 12, ClientArea.Y + 10), Size = new Size(446, height - 24), AutoSize = false, ForeColour = Color.AntiqueWhite, Text = text, DrawFormat = System.Windows.Forms.TextFormatFlags.WordBreak };
            // Centring is clamped at 0, so a parent smaller than the window keeps it at the
            // top-left edge.
            Location = new Point(Math.Max(0, (Parent.Size.Width - Size.Width) / 2), Math.Max(0, (Parent.Size.Height - Size.Height) / 2)); Visible = true;
        }
        /// <summary>
        /// Positions are relative to the client area, and every button is 205 wide.
        /// </summary>
        public DXButton Button(string text, int x, int y) { var button = new DXButton { Parent = this, Location = new Point(ClientArea.X + x, ClientArea.Y + y), Size = new Size(205, DXControl.DefaultHeight), ButtonType = ButtonType.Default }; button.Label.Text = text; return button; }
    }
}
