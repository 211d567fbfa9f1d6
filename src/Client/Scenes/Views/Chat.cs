/*
 * Keeps a scrollable chat log for each tab and the input box that sends lines to the server. Each
 * ChatTab stores every received message and filters it at draw time through its ChatTabPanel's
 * check boxes, so changing a filter changes what shows without losing messages. Shown messages are
 * word-wrapped to the tab's width and cached by text, and the cache is dropped whenever the width
 * changes. ChatTextBox prefixes outgoing text according to its ChatMode and enqueues it as a chat
 * packet, while ChatOptionsBox creates tabs and places them in a tab control. Every ChatTab joins
 * the static Tabs list when constructed and leaves it when disposed.
 */
using System.Drawing;
using System.Windows.Forms;
using Client.Controls;
using Client.Envir;
using Library;
using C = Library.Network.ClientPackets;

namespace Client.Scenes.Views;

/// <summary>
/// Order matters: the mode button steps through these by integer value modulo 6, so Global wraps
/// back to Local and a new value also needs that modulus changed.
/// </summary>
public enum ChatMode { Local, Whisper, Group, Guild, Shout, Global }

/// <summary>
/// Holds one tab's title and the check boxes that decide which message types the tab shows.
/// </summary>
public sealed class ChatTabPanel : DXControl
{
    public ChatTab Tab;
    string text = "";
    /// <summary>
    /// Once a tab is attached, setting Text also relabels its button; before that only the field
    /// changes, and the ChatTab constructor copies it to the button.
    /// </summary>
    public string Text { get => text; set { text = value; if (Tab != null) Tab.TabButton.Label.Text = value; } }
    /// <summary>
    /// Message-type filters start checked so a new tab shows everything, while the display options
    /// start unchecked.
    /// </summary>
    public DXCheckBox TransparentCheckBox = new(), HideTabCheckBox = new(), FadeOutCheckBox = new(), CleanUpCheckBox = new(), ReverseListCheckBox = new(),
        LocalCheckBox = new() { Checked = true }, WhisperCheckBox = new() { Checked = true }, GroupCheckBox = new() { Checked = true }, GuildCheckBox = new() { Checked = true }, ShoutCheckBox = new() { Checked = true },
        GlobalCheckBox = new() { Checked = true }, ObserverCheckBox = new() { Checked = true }, HintCheckBox = new() { Checked = true }, SystemCheckBox = new() { Checked = true }, GainsCheckBox = new() { Checked = true };
    /// <summary>
    /// Whispers in both directions share one box, combat messages follow the Gains box, and any
    /// type not listed falls back to SystemCheckBox; ObserverCheckBox is not consulted here.
    /// </summary>
    public bool Allows(MessageType type) => type switch
    {
        MessageType.Normal => LocalCheckBox.Checked, MessageType.WhisperIn or MessageType.WhisperOut => WhisperCheckBox.Checked, MessageType.Group => GroupCheckBox.Checked, MessageType.Guild => GuildCheckBox.Checked,
        MessageType.Shout => ShoutCheckBox.Checked, MessageType.Global => GlobalCheckBox.Checked, MessageType.Hint => HintCheckBox.Checked, MessageType.Combat => GainsCheckBox.Checked, _ => SystemCheckBox.Checked
    };
}

public sealed class ChatTab : DXTab
{
    public static List<ChatTab> Tabs { get; } = new();
    /// <summary>
    /// Every received message in arrival order, unfiltered, so filters can be changed later without
    /// losing anything.
    /// </summary>
    readonly List<(string Text, MessageType Type)> history = new();
    /// <summary>
    /// Wrapped rows are keyed by message text, so identical messages share one entry; wrapWidth is
    /// the width the cache was built for.
    /// </summary>
    readonly Dictionary<string, string[]> wrapped = new(); int wrapWidth;
    const TextFormatFlags Flags = TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix;
    public ChatTabPanel Panel { get; }
    public DXVScrollBar ScrollBar { get; }
    /// <summary>
    /// Each row is 14 px after 4 px of padding, with at least one row; a height of 200 gives 196 /
    /// 14 = 14 rows.
    /// </summary>
    int Rows => Math.Max(1, (Size.Height - 4) / 14);
    /// <summary>
    /// True when the view is within one page of the end; new lines scroll into view only in this
    /// state.
    /// </summary>
    public bool AtNewest => ScrollBar.Value >= ScrollBar.MaxValue - Rows;
    public ChatTab(ChatTabPanel panel)
    {
        // With no panel, a default is titled from the count of existing tabs, so two existing tabs
        // give "Chat 3"; Tabs.Add runs last, so the count excludes this tab.
        Panel = panel ?? new ChatTabPanel { Text = "Chat " + (Tabs.Count + 1) }; Panel.Tab = this; TabButton.Label.Text = Panel.Text;
        ScrollBar = new DXVScrollBar { Parent = this, VisibleSize = 1 };
        // Whether the view was at the end is read before VisibleSize and MaxValue change, so a tab
        // that was following new messages keeps following after a resize; Lines() rewraps because
        // the width changed.
        SizeChanged += (_, _) => { bool newest = ScrollBar.Value >= ScrollBar.MaxValue - ScrollBar.VisibleSize; ScrollBar.Location = new Point(Size.Width - 14, 0); ScrollBar.Size = new Size(14, Size.Height); ScrollBar.VisibleSize = Rows; ScrollBar.MaxValue = Lines().Length; if (newest) ShowNewest(); };
        MouseWheel += ScrollBar.DoMouseWheel; TransparencyChanged(); Tabs.Add(this);
    }
    public void ReceiveChat(string text, MessageType type)
    {
        // AtNewest is read before the new message raises MaxValue; read afterwards, the view would
        // look scrolled up and stop following.
        bool newest = AtNewest; history.Add((text, type)); ScrollBar.MaxValue = Lines().Length;
        if (newest) ShowNewest();
    }
    public void ShowNewest() => ScrollBar.Value = ScrollBar.MaxValue;
    /// <summary>
    /// Guild is chosen when guild chat is shown and local is not, then Group on the same test, else
    /// Local; a tab showing only group chat sends to Group.
    /// </summary>
    public void SyncOutgoingChannel() => GameScene.Game.ChatTextBox.Mode = Panel.GuildCheckBox.Checked && !Panel.LocalCheckBox.Checked ? ChatMode.Guild : Panel.GroupCheckBox.Checked && !Panel.LocalCheckBox.Checked ? ChatMode.Group : ChatMode.Local;
    /// <summary>
    /// A transparent tab uses alpha 90 instead of 200 over the same near-black colour.
    /// </summary>
    public void TransparencyChanged() { DrawTexture = true; BackColour = Color.FromArgb(Panel.TransparentCheckBox.Checked ? 90 : 200, 10, 10, 10); }
    public void UpdateColours() => TransparencyChanged();
    /// <summary>
    /// The filter runs on each enumeration, so it always reflects the current check boxes.
    /// </summary>
    public IEnumerable<string> Shown => history.Where(m => Panel.Allows(m.Type)).Select(m => m.Text);
    string[] Lines()
    {
        // Wrapping depends on width, so cached rows from another width are discarded.
        if (wrapWidth != Size.Width) { wrapped.Clear(); wrapWidth = Size.Width; }
        using var font = new Font(Config.FontName, 8F);
        // Text wraps to the tab width less 22 px, leaving room for the scroll bar and the left
        // inset used when drawing; a cache miss stores the result as it returns it.
        return Shown.SelectMany(t => wrapped.TryGetValue(t, out var rows) ? rows : wrapped[t] = Wrap(t, font, Size.Width - 22).ToArray()).ToArray();
    }
    /// <summary>
    /// Emits the whole remainder when it fits; otherwise it binary-searches the longest prefix that
    /// fits and backs up to the last space inside it. For "hello world" where only "hello wo" fits,
    /// fit is 8, the space at 5 gives "hello", and "world" remains.
    /// </summary>
    static IEnumerable<string> Wrap(string text, Font font, int width)
    {
        int Width(int length) => TextRenderer.MeasureText(text.Substring(0, length), font, Size.Empty, Flags).Width;
        while (text.Length > 0)
        {
            int fit = text.Length;
            // fit always fits or is 1 and hi is the largest untested length; mid rounds up so the
            // loop ends. A floor of one character keeps the outer loop moving even when one
            // character is too wide.
            if (Width(fit) > width) { fit = 1; for (int hi = text.Length - 1; fit < hi;) { int mid = (fit + hi + 1) / 2; if (Width(mid) <= width) fit = mid; else hi = mid - 1; } }
            // A space at index 0 is ignored because it would give an empty line and no progress;
            // leading spaces of the remainder are trimmed below.
            int space = fit < text.Length ? text.LastIndexOf(' ', fit) : -1; if (space > 0) fit = space;
            yield return text.Substring(0, fit); text = text.Substring(fit).TrimStart();
        }
    }
    protected override void DrawControl()
    {
        // MaxValue is refreshed on every draw so filter changes show without new messages
        // arriving.
        base.DrawControl(); var lines = Lines(); ScrollBar.MaxValue = lines.Length;
        var g = Shared.Rendering.RenderingPipelineManager.Graphics; using var font = new Font(Config.FontName, 8F);
        // Draws one page starting at the scroll position, each row 14 px high and cut off with an
        // ellipsis at the wrap width.
        for (int i = 0; i < Rows && ScrollBar.Value + i < lines.Length; i++) TextRenderer.DrawText(g, lines[ScrollBar.Value + i], font, new Rectangle(DisplayArea.X + 4, DisplayArea.Y + 2 + i * 14, Size.Width - 22, 14), Color.White, Flags);
    }
    /// <summary>
    /// Leaving Tabs keeps the static list from holding disposed tabs.
    /// </summary>
    protected override void Dispose(bool disposing) { Tabs.Remove(this); base.Dispose(disposing); }
}

public sealed class ChatTextBox : DXControl
{
    readonly DXTextBox input;
    public DXButton ChatModeButton { get; }
    public ChatMode Mode { get; set; }
    public DXTabControl ObsidianHost { get; private set; }
    public ChatTextBox()
    {
        Parent = GameScene.Game; Size = new Size(400, 20);
        ChatModeButton = new DXButton { Parent = this, Size = new Size(60, 20), Label = { Text = "Local" } };
        // Each click moves to the next mode, wrapping from Global to Local, and shows its name on
        // the button.
        ChatModeButton.MouseClick += (_, _) => { Mode = (ChatMode)(((int)Mode + 1) % 6); ChatModeButton.Label.Text = Mode.ToString(); };
        input = new DXTextBox { Parent = this, Location = new Point(62, 0), Size = new Size(338, 20) };
        // Enter sends only non-empty text, but always clears the box and focus; text starting with
        // "@" is sent without the mode prefix.
        input.KeyDown += (_, e) => { if (e.KeyCode != Keys.Enter) return; e.Handled = true; if (input.Text.Length > 0) CEnvir.Enqueue(new C.Chat { Text = (input.Text.StartsWith("@") ? "" : Prefix) + input.Text }); input.Text = ""; FocusControl = null; };
    }
    string Prefix => Mode switch { ChatMode.Group => "!!", ChatMode.Guild => "!~", ChatMode.Shout => "!", ChatMode.Global => "!@", _ => "" };
    public void OpenChat() { Visible = true; input.SetFocus(); }
    /// <summary>
    /// Inside a host the mode button is hidden and the box starts hidden; Process then shows it
    /// only while the input has focus.
    /// </summary>
    public void AttachTo(DXTabControl host) { ObsidianHost = host; Parent = host; Location = new Point(100, host.Size.Height - 31); Size = new Size(Math.Max(80, host.Size.Width - 144), 24); ChatModeButton.Visible = false; input.Location = new Point(0, 2); input.Size = new Size(Size.Width, 20); Visible = false; }
    public void RestoreNativeStyle()
    {
        // Moves back onto the game scene and, if any tab exists, sizes itself to the first tab's
        // parent and sits directly below it.
        ObsidianHost = null; Parent = GameScene.Game; Visible = ChatModeButton.Visible = true; input.Location = new Point(62, 0); var host = ChatTab.Tabs.FirstOrDefault()?.Parent;
        if (host != null) { Size = new Size(host.Size.Width, 20); input.Size = new Size(Size.Width - 62, 20); Location = new Point(host.Location.X, host.Location.Y + host.Size.Height); }
    }
    /// <summary>
    /// Visibility follows focus only while attached to a host.
    /// </summary>
    public override void Process() { base.Process(); if (ObsidianHost != null) Visible = FocusControl == input; }
}

public sealed class ChatOptionsBox : GameWindow
{
    public ChatOptionsBox() : base("Chat Options", new Size(240, 120)) { }
    /// <summary>
    /// With no host, a new 400 x 200 tab control is made on the game scene. A tab named "System"
    /// has its player-chat and observer filters cleared, leaving hints, system and gains messages;
    /// the name is set last so it replaces the default title.
    /// </summary>
    public ChatTab AddNewTab(ChatTabPanel settings, string name = null, DXTabControl host = null)
    {
        host ??= new DXTabControl { Parent = GameScene.Game, Size = new Size(400, 200) };
        var tab = new ChatTab(settings) { Parent = host };
        if (name == "System") foreach (var box in new[] { tab.Panel.LocalCheckBox, tab.Panel.WhisperCheckBox, tab.Panel.GroupCheckBox, tab.Panel.GuildCheckBox, tab.Panel.ShoutCheckBox, tab.Panel.GlobalCheckBox, tab.Panel.ObserverCheckBox }) box.Checked = false;
        if (name != null) tab.Panel.Text = name;
        return tab;
    }
}
