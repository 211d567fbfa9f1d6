/*
 * Runs the client's forge window. The player picks an eligible bag or equipped item, a bonus and,
 * for Orb work, an optional second colour, then requests a quote. Forge stays enabled only for the
 * token from the latest matching quote, and only for 30 seconds. One static instance is shared
 * with packet handlers registered at module load. Each invalidation draws a new request id, so
 * older ForgeQuote replies are ignored. ForgeFinished writes the returned item into the client
 * grid and then resets the dialog.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Runtime.CompilerServices;
using Client.Controls;
using Client.Envir;
using Client.UserModels;
using Library;
using Library.Network;
using Library.Network.ClientPackets;
using Library.Network.ServerPackets;

namespace Client.Scenes.Views;

/// <summary>
/// Forge menu. Orb Attunement replaces the weapon Orb bonuses; sockets remain intact.
/// </summary>
public sealed class ForgeDialog : DXWindow
{
    /// <summary>
    /// The single reused dialog, set by Show and read by both packet handlers; it is null until the
    /// first Show.
    /// </summary>
    static ForgeDialog current;
    /// <summary>
    /// Counter shared by all invalidations; the unchecked increment wraps from int.MaxValue to
    /// int.MinValue instead of throwing.
    /// </summary>
    static int requestId;

    /// <summary>
    /// Runs once when the module loads, before any dialog exists, which is why both handlers test
    /// current for null.
    /// </summary>
    [ModuleInitializer]
    internal static void Register()
    {
        PacketExtensionRegistry.Register<CConnection, ForgeQuote>((c, p) =>
        {
            // A reply counts only if the dialog is open and its RequestId equals activeRequest.
            // For example, Preview sends id 7, the player then changes the bonus so activeRequest
            // becomes 8, and the reply for 7 is dropped.
            if (current == null || current.IsDisposed || !current.IsVisible || p.RequestId != current.activeRequest) return;
            current.token = p.Token;
            current.pending = false; current.description.Text = p.Description;
            // The quote expires 30 seconds after it arrives; the Forge click handler checks this
            // deadline.
            current.commit.Enabled = p.CanCommit; current.quoteUntil = Time.Now.AddSeconds(30);
        });
        PacketExtensionRegistry.Register<CConnection, ForgeFinished>((c, p) =>
        {
            if (GameScene.Game is not { IsDisposed: false } game) return;
            if (p.Item != null && p.Target != null)
            {
                // Only Inventory and Equipment targets are updated; any other grid type leaves
                // target null and skips the write.
                ClientUserItem[] target = p.Target.GridType == GridType.Inventory ? game.Inventory
                    : (p.Target.GridType == GridType.Equipment ? game.Equipment : null);
                if (target != null && p.Target.Slot >= 0 && p.Target.Slot < target.Length)
                {
                    // The slot is bounds-checked against the item array, and the cell grid of the
                    // same grid type is then indexed with that slot.
                    DXItemCell[] grid = p.Target.GridType == GridType.Inventory ? game.InventoryBox.Grid.Grid : game.CharacterBox.Grid;
                    grid[p.Target.Slot].Item = p.Item;
                }
            }
            // The grid update above happens even when the dialog was closed or never created.
            if (current == null || current.IsDisposed) return;
            // Clearing the token and disabling Forge means another forge needs a fresh Preview.
            current.pending = false; current.token = null;
            current.commit.Enabled = false; current.RefreshItems();
            current.description.Text = p.Message;
        });
    }

    public static void Show(ForgeOperation op)
    {
        GameScene game = GameScene.Game;
        if (game == null) return;
        // A new dialog is built when the old one is disposed or belongs to a different GameScene
        // instance.
        if (current == null || current.IsDisposed || current.Parent != game)
            current = new ForgeDialog { Parent = game };
        current.operation = op;
        current.TitleLabel.Text = op == ForgeOperation.Orb ? "Orb Attunement" : (op == ForgeOperation.ClassWeapon ? "Masterwork Forge" : "Accessory Forge");
        // The operation is assigned first because FillChoices and RefreshItems both filter by it.
        current.FillChoices(); current.RefreshItems(); current.InvalidateQuote(); current.pending = false;
        current.Visible = true; current.BringToFront();
        // Centres the window, clamping to 0 when the scene is smaller than the window.
        current.Location = new Point(Math.Max(0, (game.Size.Width - current.Size.Width) / 2), Math.Max(0, (game.Size.Height - current.Size.Height) / 2));
    }

    /// <summary>
    /// Invalidating on hide makes any quote still in flight stale and disables Forge.
    /// </summary>
    public static void HideForge() { if (current != null && !current.IsDisposed) { current.Visible = false; current.InvalidateQuote(); } }
    public override WindowType Type => WindowType.None;
    public override bool CustomSize => false;
    public override bool AutomaticVisibility => true;
    readonly DXComboBox items, choice, second;
    readonly DXLabel description;
    readonly DXButton commit;
    ForgeOperation operation;
    string token;
    /// <summary>
    /// pending is true between sending a request and getting its reply; quoteUntil is the deadline
    /// for both waiting and committing.
    /// </summary>
    bool pending; DateTime quoteUntil;
    int activeRequest;

    ForgeDialog()
    {
        Movable = true; HasFooter = false; SetClientSize(new Size(570, 475));
        int x = ClientArea.Left + 15, y = ClientArea.Top + 12;
        Label("Select the item to upgrade (bag or equipped):", x, y);
        items = Combo(x, y + 23, 530);
        Label("Bonus", x, y + 56); choice = Combo(x, y + 78, 250);
        Label("Second Orb colour (optional)", x + 270, y + 56); second = Combo(x + 270, y + 78, 260);
        description = new DXLabel { Parent = this, Location = new Point(x, y + 120), Size = new Size(530, 260), AutoSize = false, ForeColour = Color.Wheat, DrawFormat = System.Windows.Forms.TextFormatFlags.WordBreak };
        Button("Refresh Items", x, y + 414, 120).MouseClick += (_, _) => { RefreshItems(); InvalidateQuote(); };
        Button("Preview", x + 145, y + 414, 120).MouseClick += (_, _) => Preview();
        commit = Button("Forge", x + 330, y + 414, 190); commit.Enabled = false;
        commit.MouseClick += (_, _) =>
        {
            // With no token, an expired quote or a request in progress, the click only resets the
            // dialog.
            if (pending || string.IsNullOrEmpty(token) || Time.Now >= quoteUntil) { InvalidateQuote(); return; }
            // The token is cleared before sending, so a second click cannot send it again. pending
            // stays true until ForgeFinished arrives.
            string sent = token; token = null; commit.Enabled = false; pending = true;
            CEnvir.Enqueue(new ForgeCommit { Token = sent });
        };
        // Any selection change invalidates the quote, so Forge never applies a quote made for
        // other choices.
        items.SelectedItemChanged += (_, _) => InvalidateQuote(); choice.SelectedItemChanged += (_, _) => InvalidateQuote(); second.SelectedItemChanged += (_, _) => InvalidateQuote();
    }

    DXLabel Label(string text, int x, int y) => new() { Parent = this, Text = text, Location = new Point(x, y), ForeColour = Color.Gold };
    DXComboBox Combo(int x, int y, int width) => new() { Parent = this, Location = new Point(x, y), Size = new Size(width, 16), DropDownHeight = 210 };
    DXButton Button(string text, int x, int y, int width) => new() { Parent = this, Location = new Point(x, y), Size = new Size(width, DXControl.SmallButtonHeight), ButtonType = ButtonType.SmallButton, Label = { Text = text } };

    /// <summary>Removes old rows from a combo box's ListBox.</summary>
    static void Clear(DXComboBox box)
    {
        // Clearing the selection first keeps it from pointing at a row that is about to be
        // disposed.
        box.SelectedItem = null;
        foreach (DXListBoxItem row in box.ListBox.Controls.OfType<DXListBoxItem>().ToArray()) row.Dispose();
        box.ListBox.UpdateScrollBar();
    }

    void InvalidateQuote()
    {
        activeRequest = unchecked(++requestId); pending = false; token = null; if (commit != null) commit.Enabled = false;
        if (description != null) description.Text = "Select your item and bonuses, then Preview.\n\nThe preview checks your bag and shows the full cost.\nLock any matching accessories you do not want consumed.\nOrb attunement replaces existing Orb bonuses only.\nSockets, base stats and seasonal bonuses remain.";
    }

    void FillChoices()
    {
        Clear(choice); Clear(second);
        // The "None" row carries -1; Preview treats any negative value as no second colour.
        new DXListBoxItem { Parent = second.ListBox, Item = -1, Label = { Text = "None" } };
        foreach (ForgeChoice value in Enum.GetValues<ForgeChoice>().Where(c => ForgeRules.Allowed(operation, c)))
        {
            // Orb rows show the Orb slot name with "Slot" removed, followed by the choice name.
            string text = operation == ForgeOperation.Orb ? $"{ForgeRules.Orb(value).ToString().Replace("Slot", "")} - {value}" : (value == ForgeChoice.ClassAttack ? "Class attack" : value.ToString());
            new DXListBoxItem { Parent = choice.ListBox, Item = value, Label = { Text = text } };
            // Second-colour rows store the choice as an int, unlike the first combo's enum, which
            // matches Preview's int pattern test.
            if (operation == ForgeOperation.Orb) new DXListBoxItem { Parent = second.ListBox, Item = (int)value, Label = { Text = text } };
        }
        choice.SelectedItem = ForgeChoice.ClassAttack; second.SelectedItem = -1;
        // The second combo is usable only for Orb Attunement.
        second.Enabled = operation == ForgeOperation.Orb;
    }

    void RefreshItems()
    {
        Clear(items);
        GameScene game = GameScene.Game; if (game == null) return;
        foreach (GridType grid in new[] { GridType.Inventory, GridType.Equipment })
        {
            ClientUserItem[] source = grid == GridType.Inventory ? game.Inventory : game.Equipment;
            for (int i = 0; i < source.Length; i++)
            {
                ClientUserItem item = source[i]; if (item?.Info == null) continue;
                // Accessory forging checks the item type with ForgeRules.Accessory; the other
                // operations accept weapons or items with the DBProtect effect.
                bool eligible = operation == ForgeOperation.Accessory ? ForgeRules.Accessory(item.Info.ItemType)
                    : (item.Info.ItemType == ItemType.Weapon || item.Info.ItemEffect == ItemEffect.DBProtect);
                if (!eligible) continue;
                // The item's Index is sent with the grid and slot in the quote request.
                Selection entry = new(grid, i, item.Index);
                // Slots are shown 1-based, so inventory slot 0 appears as "Inventory 1".
                new DXListBoxItem { Parent = items.ListBox, Item = entry, Label = { Text = $"{grid} {i + 1}: {item.Info.ItemName} (M{item.MasterworkRank}/A{item.AccessoryWorkRank})" } };
                // The first eligible item found, inventory before equipment, becomes the default
                // selection.
                if (items.SelectedItem == null) items.SelectedItem = entry;
            }
        }
    }

    void Preview()
    {
        // A repeat Preview is ignored while an unexpired request is waiting; after 30 seconds with
        // no reply the player can retry.
        if (pending && Time.Now < quoteUntil) return;
        if (items.SelectedItem is not Selection selected || choice.SelectedItem is not ForgeChoice selectedChoice) return;
        // InvalidateQuote draws the new id and drops the old token before pending is set for this
        // request.
        InvalidateQuote(); pending = true; quoteUntil = Time.Now.AddSeconds(30);
        // Second is true only for Orb work with a non-negative colour; otherwise SecondChoice
        // falls back to (ForgeChoice)0.
        CEnvir.Enqueue(new ForgeQuoteRequest
        {
            RequestId = activeRequest,
            Target = new CellLinkInfo { GridType = selected.Grid, Slot = selected.Slot, Count = 1 },
            ItemIndex = selected.Index,
            Operation = operation,
            Choice = selectedChoice,
            Second = operation == ForgeOperation.Orb && second.SelectedItem is int i && i >= 0,
            SecondChoice = (ForgeChoice)(second.SelectedItem is int j && j >= 0 ? j : 0)
        });
    }

    /// <summary>
    /// Identifies the chosen item by grid, slot and the item's Index.
    /// </summary>
    sealed record Selection(GridType Grid, int Slot, int Index);
}
