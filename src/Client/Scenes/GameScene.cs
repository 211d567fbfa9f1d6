/*
 * Builds the in-game scene from a StartGame packet. It fills a user object from the packet,
 * substituting empty stats, buffs, magics, quests and fixed-size item arrays where the packet has
 * none. It then loads the matching map and creates the HUD windows before laying them out at their
 * default positions. The static Game field points at the scene from construction until it is
 * disposed, and disposal also drops the scene's chat tabs from the shared ChatTab list. Chat
 * messages go to every registered tab, and Enter on the scene opens the chat box.
 */
using System.Drawing;
using System.Windows.Forms;
using Client.Controls;
using Client.Envir;
using Client.Models;
using Client.Scenes.Views;
using Library;
using Library.Network.ServerPackets;

namespace Client.Scenes;

public sealed class GameScene : DXScene
{
    /// <summary>
    /// Set by the constructor and cleared by Dispose only while it still points at that scene.
    /// </summary>
    public static GameScene Game;
    public UserObject User { get; }
    public MapControl MapControl { get; }
    public bool Observer { get; set; }
    public ClientUserItem[] Inventory { get; }
    public ClientUserItem[] Equipment { get; }
    public ClientUserCompanion Companion { get; }
    public List<ClientUserQuest> QuestLog { get; }
    public ClassicHudController ClassicHud { get; }
    public MainPanel MainPanel { get; }
    public CharacterBox CharacterBox { get; }
    public InventoryBox InventoryBox { get; }
    public MagicBox MagicBox { get; }
    public MagicBarBox MagicBarBox { get; }
    public BeltBox BeltBox, ItemHotbar2, ItemHotbar3;
    public GameWindow QuestBox, CommunicationBox, GroupBox, GameStoreBox, DungeonFinderBox, MiniMapBox, MonsterBox, QuestTrackerBox;
    public BuffBox BuffBox { get; }
    public PlayerDebuffDialog DebuffBox { get; }
    public GroupHealthBox GroupHealthBox { get; }
    public CompanionBox CompanionBox { get; }
    public MenuBox MenuBox { get; }
    public ConfigBox ConfigBox { get; }
    public ChatTextBox ChatTextBox { get; }
    public ChatOptionsBox ChatOptionsBox { get; }
    public NPCCompanionSkillDialog CompanionSkillDialog { get; }

    public GameScene(Size size, StartGame p) : base(size)
    {
        Game = this;
        User = new UserObject { Name = p.Name, Class = p.Class, Level = p.Level, CurrentLocation = p.Location, Stats = p.Stats ?? new Stats(), CurrentHP = p.CurrentHP, CurrentMP = p.CurrentMP, CurrentFP = p.CurrentFP, Experience = p.Experience, MaxExperience = p.MaxExperience, AttackMode = p.AttackMode, PetMode = p.PetMode, Buffs = p.Buffs ?? new() };
        User.Gold.Amount = p.Gold;
        // Magics are keyed by Info, so a later entry with the same Info replaces an earlier one.
        foreach (var magic in p.Magics ?? new()) User.Magics[magic.Info] = magic;
        // Without packet data, the inventory gets 48 empty slots and the equipment 25.
        Inventory = p.Inventory ?? new ClientUserItem[48]; Equipment = p.Equipment ?? new ClientUserItem[25]; Companion = p.Companion; QuestLog = p.Quests ?? new();
        MapControl.User = User;
        MapControl = new MapControl(this);
        // The map is picked by index; when no index matches, LoadMap receives null.
        MapControl.LoadMap(Globals.MapInfoList.Binding.FirstOrDefault(m => m.Index == p.MapIndex));
        MainPanel = new MainPanel(this);
        CharacterBox = new CharacterBox(); InventoryBox = new InventoryBox(); MagicBox = new MagicBox(); MagicBarBox = new MagicBarBox();
        BeltBox = new BeltBox("Belt"); ItemHotbar2 = new BeltBox("Item Bar 2"); ItemHotbar3 = new BeltBox("Item Bar 3");
        QuestBox = new GameWindow("Quests", new Size(300, 260)); CommunicationBox = new GameWindow("Mail", new Size(300, 220)); GroupBox = new GameWindow("Group", new Size(240, 220));
        GameStoreBox = new GameWindow("Game Store", new Size(360, 260)); DungeonFinderBox = new GameWindow("Dungeon Finder", new Size(320, 240));
        // The mini map and objectives windows are made visible at once.
        MiniMapBox = new GameWindow("Mini Map", new Size(180, 140)) { Visible = true }; MonsterBox = new GameWindow("Target", new Size(200, 40)); QuestTrackerBox = new GameWindow("Objectives", new Size(220, 120)) { Visible = true };
        BuffBox = new BuffBox(); DebuffBox = new PlayerDebuffDialog(); GroupHealthBox = new GroupHealthBox(); CompanionBox = new CompanionBox(); MenuBox = new MenuBox(); ConfigBox = new ConfigBox();
        ChatOptionsBox = new ChatOptionsBox(); ChatTextBox = new ChatTextBox();
        // The second tab, System, joins the tab control that hosts the first.
        var chat = ChatOptionsBox.AddNewTab(null); ChatOptionsBox.AddNewTab(null, "System", chat.CurrentTabControl);
        CompanionSkillDialog = new NPCCompanionSkillDialog { Parent = this, Visible = false };
        ClassicHud = new ClassicHudController(this);
        // Runs last because it positions the windows created above.
        RestoreLegacyHudLocations();
    }

    /// <summary>
    /// Every tab registered in ChatTab.Tabs gets the message along with its type.
    /// </summary>
    public void ReceiveChat(string message, MessageType type) { foreach (var tab in ChatTab.Tabs) tab.ReceiveChat(message, type); }

    public void RestoreLegacyHudLocations()
    {
        // The location comes from ClassicHudLayout.Default for the key, the scene size and the
        // control's own size.
        void Place(DXControl c, string key) => c.Location = ClassicHudLayout.Default(key, Size, c.Size);
        foreach (var window in Controls.OfType<GameWindow>().ToArray()) window.RestoreNativeStyle();
        Place(BuffBox, "buffs"); Place(DebuffBox, "debuffs"); Place(GroupHealthBox, "group"); Place(MiniMapBox, "map"); Place(QuestTrackerBox, "objectives"); Place(MagicBarBox, "skills");
        Place(BeltBox, "belt"); Place(ItemHotbar2, "items2"); Place(ItemHotbar3, "items3"); Place(MenuBox, "menu"); Place(MainPanel, "experience");
        // Each distinct chat host is resized to 400 by 200 before placing, so its position is
        // worked out from the new size.
        foreach (var host in ChatTab.Tabs.Select(t => t.Parent).Distinct()) { host.Size = new Size(400, 200); Place(host, "chat"); }
        ChatTextBox.RestoreNativeStyle();
    }

    public override void OnKeyDown(KeyEventArgs e) { if (e.KeyCode != Keys.Enter) base.OnKeyDown(e); else { e.Handled = true; ChatTextBox.OpenChat(); } } // reached only when no text box has the focus
    /// <summary>
    /// Removes this scene's chat tabs from the shared list so later ReceiveChat calls skip them,
    /// and clears the static references only if they still point here.
    /// </summary>
    protected override void Dispose(bool disposing) { if (Game == this) Game = null; if (MapControl.User == User) MapControl.User = null; ChatTab.Tabs.RemoveAll(t => t.HasAncestor(this)); base.Dispose(disposing); }
}
