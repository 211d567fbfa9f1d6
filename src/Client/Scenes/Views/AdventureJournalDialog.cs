/*
 * Shows a character's progress in six sections plus an overview, drawn on one canvas.
 * SelectSection resets the state and picks which of three request packets to send. The matching
 * Receive overload only takes a reply while a ten-second wait opened by Request is still running.
 * Each reply fills the entry rows, the word-wrapped text, the progress bars parsed from that text
 * and up to four action buttons. PaintJournal draws all of it in a layout that FitToScreen and
 * RepositionFooter adjust to the window height. Process ends an unanswered wait with a notice.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Text.RegularExpressions;
using Client.Controls;
using Client.Envir;
using Client.UserModels;
using Library;
using Library.Network;
using Library.Network.ClientPackets;
using Library.Network.ServerPackets;
using ClientConfig = Client.Envir.Config;

namespace Client.Scenes.Views
{
    public sealed class AdventureJournalDialog : DXWindow
    {
        /// <summary>
        /// Canvas that PaintJournal draws the whole frame, header, text and bars onto; its size is
        /// kept equal to the window's.
        /// </summary>
        readonly ObsidianCanvas art;
        readonly DXComboBox entryPicker;
        readonly ObsidianButton previous, next, previousEntry, nextEntry, pin;
        readonly Dictionary<string, ObsidianButton> navigation = new Dictionary<string, ObsidianButton>();
        readonly ObsidianButton[] actions = new ObsidianButton[4];
        /// <summary>
        /// source picks both the packet Request sends and which Receive overload accepts a reply;
        /// expectedTab must equal a reply's Tab for it to be taken.
        /// </summary>
        string section = "journey", source = "", expectedTab = "", raw = "", notice = "";
        string heading = "", overline = "", description = "";
        string[] lines = Array.Empty<string>();
        /// <summary>
        /// textPage is a line offset into lines, not a page number; entryPage is zero-based;
        /// selected holds an entry's Index as the server reports it, not a list position.
        /// </summary>
        int textPage, entryPage, pages = 1, selected;
        List<AtlasEntry> rows = new List<AtlasEntry>();
        List<FrontierAction> choices = new List<FrontierAction>();
        /// <summary>
        /// Parsed from the reply text by SetText, capped at 12 entries; PaintJournal draws at most
        /// three.
        /// </summary>
        readonly List<(string Label, long Value, long Max)> progress = new List<(string, long, long)>();
        /// <summary>
        /// picking is true while RenderRows rebuilds the picker, so the selection handler does not
        /// send requests.
        /// </summary>
        bool pinned, details, picking;
        /// <summary>
        /// default means no request is pending.
        /// </summary>
        DateTime waitingUntil;

        public override WindowType Type => WindowType.AdventureJournal;
        public override bool CustomSize => false;
        public override bool AutomaticVisibility => false;
        public string Section => section;
        public string DisplayedText => raw;
        public int ProgressCount => progress.Count;
        /// <summary>
        /// At the default width of 620 this is 422 pixels, the area to the right of the navigation
        /// column.
        /// </summary>
        int ContentWidth => Size.Width - 198;

        public AdventureJournalDialog()
        {
            HasFooter = HasTopBorder = HasTitle = false;
            ObsidianChrome = true;
            DrawTexture = Border = false;
            TitleLabel.Visible = false;
            CloseButton.Visible = false;
            Size = new Size(620, 610);
            Movable = true;

            art = new ObsidianCanvas { Parent = this, Size = Size, Paint = PaintJournal };
            Controls.Remove(art);
            // Re-inserted at index 0 so the canvas comes ahead of every control created after it.
            Controls.Insert(0, art);

            // Replaces the base close button; clicking only hides the window.
            CloseButton = new ObsidianButton { Parent = this, Quiet = true, Label = { Text = "×" }, Size = new Size(24, 24), Location = new Point(535, 31) };
            CloseButton.MouseClick += (_, _) => Visible = false;
            pin = new ObsidianButton { Parent = this, Quiet = true, Symbol = "pin", Size = new Size(22, 24), Location = new Point(508, 31), Hint = "Pin journal" };
            // While pinned, the window cannot be dragged.
            pin.MouseClick += (_, _) => { pinned = !pinned; Movable = !pinned; pin.Selected = pinned; pin.RefreshArtwork(); };

            int i = 0;
            // Six section buttons stacked 42 pixels apart, so the last one sits at y 314.
            foreach (var item in new[]
            {
                ("journey", "Season Journey", "sun"), ("atlas", "World Atlas", "map"), ("bestiary", "Bestiary", "sun"),
                ("invasions", "Invasions", "swords"), ("nemesis", "Nemesis", "skull"), ("dungeons", "Dungeons", "map"),
            })
            {
                // Copied into a loop-local so each click handler keeps its own key.
                string key = item.Item1;
                navigation[key] = new ObsidianButton
                {
                    Parent = this,
                    Quiet = true,
                    Symbol = item.Item3,
                    Location = new Point(22, 104 + i++ * 42),
                    Size = new Size(121, 38),
                    Label = { Text = item.Item2 },
                };
                navigation[key].MouseClick += (_, _) => SelectSection(key);
            }
            // The overview key is not in the array above, so it gets its own shorter button lower
            // down.
            navigation["overview"] = new ObsidianButton { Parent = this, Quiet = true, Location = new Point(22, 371), Size = new Size(121, 29), Label = { Text = "Overview" } };
            navigation["overview"].MouseClick += (_, _) => SelectSection("overview");

            entryPicker = new DXComboBox { Parent = this, Location = new Point(176, 244), Size = new Size(382, 29), DropDownHeight = 160, Visible = false };
            entryPicker.SelectedItemChanged += (_, _) =>
            {
                if (picking) return;
                // Only a real change of entry asks the server for that entry, and it starts back
                // on the summary view.
                if (entryPicker.SelectedItem is int index && index != selected)
                {
                    selected = index;
                    details = false;
                    Request("view");
                }
            };

            previous = Button("‹", 22, 463, 29, () => { details = true; textPage = Math.Max(0, textPage - LinesPerPage); art.InvalidateArtwork(); });
            next = Button("Details ›", 57, 463, 86, () => { textPage = details ? Math.Min(Math.Max(0, lines.Length - LinesPerPage), textPage + LinesPerPage) : 0; details = true; art.InvalidateArtwork(); });
            previousEntry = Button("‹", 22, 425, 29, () => { entryPage = Math.Max(0, entryPage - 1); Request("view"); });
            // Clamped to pages - 1; pages is at least 1 after any reply.
            nextEntry = Button("Entries ›", 57, 425, 86, () => { entryPage = Math.Min(pages - 1, entryPage + 1); Request("view"); });
            for (int index = 0; index < actions.Length; index++)
            {
                int c = index;
                // Starting 2×2 grid; RenderActions recomputes positions and sizes from
                // ContentWidth before they are shown.
                actions[index] = Button("", 176 + (index % 2) * 194, 491 + (index / 2) * 34, 188, () => Act(c));
                actions[index].Visible = false;
            }
            // The "footer" tag lets RepositionFooter find and move these buttons.
            Button("Refresh", 22, 558, 90, () => SelectSection(section)).Tag = "footer";
            // Always asks for the professions tab, whatever the current section or source.
            Button("More", 126, 558, 66, () => CEnvir.Enqueue(new FrontierRequest { Action = "view", Tab = "professions" })).Tag = "footer";
            Button("Quest log ↗", 442, 558, 116, () => { GameScene.Game.QuestBox.Visible = true; GameScene.Game.QuestBox.BringToFront(); }).Tag = "footer";
            Location = new Point(22, 164);
        }

        ObsidianButton Button(string label, int x, int y, int width, Action action)
        {
            var b = new ObsidianButton { Parent = this, Location = new Point(x, y), Size = new Size(width, 29), Label = { Text = label } };
            b.MouseClick += (_, _) => action();
            return b;
        }

        /// <summary>
        /// Height is the screen height minus 32, kept between 500 and 610 (a 560 screen gives 528);
        /// screens 1400 wide or more get width 660. Layout is redone only when the size changes,
        /// and the position is always clamped to the screen.
        /// </summary>
        public void FitToScreen(Size screen, bool reset = false)
        {
            int height = Math.Min(610, Math.Max(500, screen.Height - 32));
            int width = screen.Width >= 1400 ? 660 : 620;
            if (Size.Height != height || Size.Width != width)
            {
                Size = new Size(width, height);
                RepositionFooter();
            }
            if (reset) Location = new Point(screen.Width >= 1400 ? (int)(screen.Width * .090) : 22, screen.Width >= 1400 ? 170 : 164);
            Location = ClassicUiTheme.Clamp(Location, Size, screen);
            art.Size = Size;
            CloseButton.Location = new Point(Size.Width - 45, 31);
            pin.Location = new Point(Size.Width - 72, 31);
        }

        void RepositionFooter()
        {
            // How far the window is below its full 610 height; at 528 this is 82, giving entryY
            // max(364, 343) = 364 and navY max(399, 381) = 399.
            int extra = 610 - Size.Height;
            entryPicker.Size = new Size(ContentWidth, 29);
            foreach (ObsidianButton b in Controls.OfType<ObsidianButton>().Where(b => b.Tag as string == "footer"))
                b.Location = new Point(b.Location.X, Size.Height - 52);
            int entryY = Math.Max(364, 425 - extra), navY = Math.Max(entryY + 35, 463 - extra);
            previous.Location = new Point(22, navY); next.Location = new Point(57, navY);
            previousEntry.Location = new Point(22, entryY); nextEntry.Location = new Point(57, entryY);
            // Found by its label text, so renaming that button breaks this lookup; it is moved to
            // the right edge after the footer loop set its y.
            Controls.OfType<ObsidianButton>().First(b => b.Label.Text == "Quest log ↗").Location = new Point(Size.Width - 138, Size.Height - 52);
            int i = 0;
            foreach (var pair in navigation.Where(p => p.Key != "overview"))
                pair.Value.Location = new Point(22, 104 + i++ * (Size.Height < 580 ? 36 : 42));
            navigation["overview"].Location = new Point(22, Size.Height < 580 ? 330 : 371);
            RenderActions();
            art.InvalidateArtwork();
        }

        public void SelectSection(string key)
        {
            // Unknown keys are ignored and leave the current state untouched.
            if (!navigation.ContainsKey(key)) return;
            section = key; textPage = entryPage = selected = 0; rows.Clear(); choices.Clear(); progress.Clear();
            raw = ""; details = false; notice = ""; entryPicker.Visible = false;
            foreach (var pair in navigation) { pair.Value.Selected = pair.Key == key; pair.Value.RefreshArtwork(); }
            foreach (var b in actions) b.Visible = false;
            heading = navigation[key].Label.Text;
            overline = CEnvir.SeasonalRealm ? "SEASONAL REALM" : "YOUR ADVENTURES";

            // Dungeons never asks the server; with source empty, Accept rejects any reply that
            // arrives.
            if (key == "dungeons")
            {
                source = "";
                SetText("Beyond the threshold\n\nTravel to a dungeon entrance to begin a private expedition. " +
                        "Prepare your equipment before entering.\n\nOpen the dungeon window for the available dungeons, raids, rewards and entry conditions.");
                choices.Add(new FrontierAction { Code = "dungeons", Label = "Open Dungeons" }); RenderActions(); return;
            }

            // Atlas and bestiary use atlas requests, journey, invasions and nemesis use
            // living-season requests, and overview falls through to adventure requests.
            source = key == "atlas" ? "atlas" : key == "bestiary" ? "atlas" : (key == "journey" || key == "invasions" || key == "nemesis") ? "living" : "adventure";
            expectedTab = key == "atlas" ? "home" : key == "bestiary" ? "bestiary" : key == "journey" ? "story" : key == "invasions" ? "fronts" : key == "nemesis" ? "nemesis" : "";
            description = "Loading your progress…"; art.InvalidateArtwork(); Request("view");
        }

        void Request(string action, string text = null)
        {
            // Observers get a notice instead, and no wait is started.
            if (GameScene.Game?.Observer == true) { notice = "Progress actions are unavailable while observing."; art.InvalidateArtwork(); return; }
            // Opens the ten-second window that Accept checks and Process times out.
            waitingUntil = CEnvir.Now.AddSeconds(10);
            if (source == "atlas") CEnvir.Enqueue(new AtlasRequest { Tab = expectedTab, Action = action, Index = selected, Page = entryPage });
            else if (source == "living") CEnvir.Enqueue(new LivingSeasonRequest { Tab = expectedTab, Action = action, Index = selected, Page = entryPage, Text = text });
            else if (source == "adventure") CEnvir.Enqueue(new AdventureRequest { Action = action == "view" ? "status" : action });
        }

        /// <summary>
        /// Returns false when the reply is not for this dialog; otherwise it sets the text and
        /// offers a fixed set of four actions.
        /// </summary>
        public bool Receive(AdventureStatus p)
        {
            if (!Accept("adventure")) return false;
            waitingUntil = default;
            heading = p.Title ?? "Overview";
            rows.Clear();
            SetText(p.Text);
            RenderRows();
            choices = new List<FrontierAction>
            {
                new FrontierAction { Code = "sites", Label = "Explore / Sites" },
                new FrontierAction { Code = "claim", Label = "Collect Rewards" },
                new FrontierAction { Code = "ladder", Label = "Class Records" },
                new FrontierAction { Code = "journal", Label = "My Progress" },
            }; RenderActions(); return true;
        }

        public bool Receive(AtlasStatus p)
        {
            // The Tab check drops a reply to an earlier section that arrives after the user
            // switched to another one on the same source.
            if (!Accept("atlas") || p.Tab != expectedTab) return false;
            // Clearing the wait means a second reply to the same request is rejected.
            waitingUntil = default; rows = p.Entries ?? new List<AtlasEntry>(); selected = p.Selected;
            entryPage = p.Page; pages = Math.Max(1, p.Pages); notice = p.Notice ?? "";
            SetText(p.Text); RenderRows();
            choices = new List<FrontierAction> { new FrontierAction { Code = "view", Label = "Refresh" }, new FrontierAction { Code = "atlas-details", Label = "Open Full Atlas" } }; RenderActions(); return true;
        }

        public bool Receive(LivingSeasonStatus p)
        {
            if (!Accept("living") || p.Tab != expectedTab) return false;
            waitingUntil = default; rows = p.Entries ?? new List<AtlasEntry>(); selected = p.Selected;
            // Unlike the atlas reply, the actions here come from the server and may include Input
            // or Confirm prompts that Act handles.
            entryPage = p.Page; pages = Math.Max(1, p.Pages); choices = p.Actions ?? new List<FrontierAction>();
            notice = p.Notice ?? ""; SetText(p.Text); RenderRows(); RenderActions(); return true;
        }

        /// <summary>
        /// A reply counts only if the window is showing, the source matches and a wait is open and
        /// not yet past its deadline.
        /// </summary>
        bool Accept(string kind) => Visible && !IsDisposed && source == kind && waitingUntil != default && CEnvir.Now <= waitingUntil;

        void RenderRows()
        {
            picking = true;
            try
            {
                // Old items are disposed before the current rows are added, and the selection is
                // set by entry Index.
                foreach (var old in entryPicker.ListBox.Controls.OfType<DXListBoxItem>().ToArray()) old.Dispose();
                foreach (AtlasEntry row in rows)
                {
                    var itemControl = new DXListBoxItem { Parent = entryPicker.ListBox, Item = row.Index };
                    itemControl.Label.Text = row.Name; itemControl.Label.Font = ObsidianDrawing.Font(11, false);
                }
                entryPicker.SelectedItem = selected; entryPicker.NormalHeight = 29;
                entryPicker.SelectedLabel.Font = ObsidianDrawing.Font(11, false);
                entryPicker.SelectedLabel.Text = rows.FirstOrDefault(r => r.Index == selected)?.Name ?? "";
            }
            finally { picking = false; }
            // The picker is shown only for two or more rows, and the entry paging buttons only
            // when there is more than one page.
            entryPicker.Visible = rows.Count > 1; previousEntry.Visible = nextEntry.Visible = pages > 1;
            var current = rows.FirstOrDefault(r => r.Index == selected);
            if (current != null) heading = current.Name;
            art.InvalidateArtwork();
        }

        /// <summary>
        /// Caps the text at 100000 characters, wraps it into display lines and rebuilds the bars.
        /// The heading and description come from its leading paragraphs.
        /// </summary>
        void SetText(string text)
        {
            raw = text ?? "";
            if (raw.Length > 100000) raw = raw.Substring(0, 100000);
            textPage = 0;
            lines = raw.Replace("\r", "").Split('\n').SelectMany(Wrap).ToArray();
            progress.Clear();
            foreach (string line in raw.Split('\n'))
                foreach (Match m in Regex.Matches(line, @"(?<label>[^/;\r\n]+?)\s*(?<done>\d[\d,]*)\s*/\s*(?<max>\d[\d,]*)", RegexOptions.None, TimeSpan.FromMilliseconds(100)))
                {
                    // Leaves only the inner loop, but every later match breaks at once too, so the
                    // list stays at 12.
                    if (progress.Count >= 12) break;
                    // max must be positive because PaintJournal divides by it.
                    if (long.TryParse(m.Groups["done"].Value.Replace(",", ""), out long done) && long.TryParse(m.Groups["max"].Value.Replace(",", ""), out long max) && max > 0)
                        progress.Add((m.Groups["label"].Value.Trim(' ', ':', ';'), done, max));
                }
            string[] nonblank = raw.Split('\n').Where(l => !string.IsNullOrWhiteSpace(l)).ToArray();
            if (nonblank.Length > 0)
            {
                // A first line starting "Season " becomes the overline, and the next nonblank line
                // the heading.
                if (nonblank[0].StartsWith("Season ")) { overline = nonblank[0]; if (nonblank.Length > 1) heading = nonblank[1]; }
                else heading = nonblank[0];
            }
            // The second paragraph after a blank line is the description, cut to 157 characters
            // plus an ellipsis.
            description = raw.Split(new[] { "\n\n" }, StringSplitOptions.RemoveEmptyEntries).Skip(1).FirstOrDefault() ?? "Your character’s current progress and activity details.";
            if (description.Length > 160) description = description.Substring(0, 157) + "…";
            // With no bars to draw, the text opens straight in the details view.
            details = progress.Count == 0;
            art.InvalidateArtwork();
        }

        /// <summary>
        /// Breaks at the last space at or before column 58; a line with no such space after its
        /// first character is hard-cut at 58.
        /// </summary>
        static IEnumerable<string> Wrap(string line)
        {
            while (line.Length > 58)
            {
                int at = line.LastIndexOf(' ', 58); if (at < 1) at = 58;
                yield return line.Substring(0, at); line = line.Substring(at).TrimStart();
            }
            yield return line;
        }

        /// <summary>
        /// At height 610 with at most two actions, ActionTop is 511, giving 192 / 21 = 9 lines (8
        /// with large text); never fewer than 4.
        /// </summary>
        int LinesPerPage => Math.Max(4, (ActionTop - 319) / (ClientConfig.ClassicHudLargeText ? 23 : 21));

        void PaintJournal(Graphics g, Size size)
        {
            ObsidianDrawing.Frame(g, new Rectangle(Point.Empty, size), 45);
            ObsidianDrawing.Header(g, size, overline, "Adventure Journal");
            ObsidianDrawing.Line(g, 155, 103, 155, size.Height - 65, Color.FromArgb(85, 118, 96, 59));
            // The invasions section shows a different caption than its button label.
            ObsidianDrawing.TextAt(g, section == "invasions" ? "REGIONAL CONFLICT" : navigation[section].Label.Text.ToUpperInvariant(),
                new Rectangle(176, 104, ContentWidth, 17), Color.FromArgb(178, 154, 104), 10);
            ObsidianDrawing.TextAt(g, heading, new Rectangle(176, 128, ContentWidth, 38), ObsidianDrawing.Gold, 25, true);
            ObsidianDrawing.TextAt(g, description, new Rectangle(176, 172, ContentWidth, 59), ObsidianDrawing.Muted, ClientConfig.ClassicHudLargeText ? 13 : 11, false, false, false, false, true);

            ObsidianDrawing.Gradient(g, new Rectangle(176, 244, ContentWidth, 49), Color.FromArgb(44, 35, 24), Color.FromArgb(32, 29, 24));
            ObsidianDrawing.Icon(g, navigation[section].Symbol ?? "book", new Rectangle(187, 257, 22, 22), Color.FromArgb(195, 163, 97));
            AtlasEntry selectedRow = rows.FirstOrDefault(r => r.Index == selected);
            // When the picker is showing it covers this strip, so only the selected entry's
            // summary is drawn below it.
            if (!entryPicker.Visible)
            {
                ObsidianDrawing.TextAt(g, selectedRow?.Name ?? navigation[section].Label.Text, new Rectangle(220, 253, ContentWidth - 56, 20), ObsidianDrawing.Gold, 13, true);
                ObsidianDrawing.TextAt(g, selectedRow?.Summary ?? "Progress is saved for this character", new Rectangle(220, 274, ContentWidth - 56, 17), ObsidianDrawing.Muted, 11);
            }
            else ObsidianDrawing.TextAt(g, selectedRow?.Summary ?? "", new Rectangle(186, 276, ContentWidth - 20, 16), ObsidianDrawing.Muted, 10);

            // Content stops 10 pixels above the first action row.
            int top = ActionTop - 10;
            if (details)
            {
                ObsidianDrawing.TextAt(g, string.Join("\n", lines.Skip(textPage).Take(LinesPerPage)), new Rectangle(176, 311, ContentWidth, Math.Max(80, top - 311)), ObsidianDrawing.Text, ClientConfig.ClassicHudLargeText ? 13 : 11, false, false, false, false, true);
            }
            else
            {
                int y = 315;
                // At ActionTop 511 this is (511 - 325) / 39 = 4, clamped to 3 bars.
                foreach (var bar in progress.Take(Math.Clamp((ActionTop - 325) / 39, 1, 3)))
                {
                    ObsidianDrawing.TextAt(g, bar.Label, new Rectangle(176, y, ContentWidth - 97, 20), ObsidianDrawing.Text, 11);
                    ObsidianDrawing.TextAt(g, $"{bar.Value:N0} / {bar.Max:N0}", new Rectangle(Size.Width - 120, y, 98, 20), ObsidianDrawing.Gold, 11, false, false, true);
                    // A bar at or above its maximum is drawn in a green tone.
                    ObsidianDrawing.Progress(g, new Rectangle(176, y + 24, ContentWidth, 3), (double)bar.Value / bar.Max, bar.Value >= bar.Max ? Color.FromArgb(135, 149, 106) : null);
                    y += 39;
                }
                // The rewards note is drawn only when 59 pixels remain above the actions.
                if (y + 59 < top)
                {
                    ObsidianDrawing.Line(g, 176, y, Size.Width - 22, y, Color.FromArgb(85, 118, 96, 59));
                    ObsidianDrawing.TextAt(g, "REWARDS & CONDITIONS", new Rectangle(176, y + 12, ContentWidth, 17), ObsidianDrawing.Muted, 10);
                    ObsidianDrawing.Icon(g, "crown", new Rectangle(180, y + 35, 24, 24));
                    ObsidianDrawing.TextAt(g, "Open full details for the server’s current rewards.", new Rectangle(216, y + 35, ContentWidth - 40, 32), ObsidianDrawing.Muted, 11, false, false, false, false, true);
                }
            }
            if (!string.IsNullOrEmpty(notice)) ObsidianDrawing.TextAt(g, notice, new Rectangle(176, size.Height - 95, ContentWidth, 28), ObsidianDrawing.Gold, 11, false, false, false, false, true);
            ObsidianDrawing.Line(g, 22, size.Height - 61, size.Width - 22, size.Height - 61, Color.FromArgb(85, 118, 96, 59));
        }

        /// <summary>
        /// A third or fourth action adds a second row 34 pixels higher; at 610 that moves ActionTop
        /// from 511 to 477.
        /// </summary>
        int ActionTop => Size.Height - 99 - (choices.Count > 2 ? 34 : 0);

        void RenderActions()
        {
            for (int i = 0; i < actions.Length; i++)
            {
                // With ContentWidth 422 the columns start 214 pixels apart and each button is 208
                // wide.
                actions[i].Location = new Point(176 + (i % 2) * ((ContentWidth + 6) / 2), ActionTop + (i / 2) * 34);
                actions[i].Size = new Size((ContentWidth - 6) / 2, 29);
                actions[i].Visible = i < choices.Count;
                // The first action is drawn as the primary one; labels are set only on visible
                // buttons.
                if (i < choices.Count) { actions[i].Label.Text = choices[i].Label; actions[i].Primary = i == 0; actions[i].RefreshArtwork(); }
            }
            previous.Hint = "Previous details page"; next.Hint = "Read full server details"; art.InvalidateArtwork();
        }

        void Act(int n)
        {
            // Guards against a click arriving after a new reply left fewer choices.
            if (n >= choices.Count) return;
            FrontierAction choice = choices[n];
            if (choice.Code == "dungeons") { GameScene.Game.DungeonFinderBox.Visible = true; GameScene.Game.DungeonFinderBox.BringToFront(); return; }
            // Clears the wait before sending, so Accept rejects the atlas reply to this request.
            if (choice.Code == "atlas-details") { waitingUntil = default; CEnvir.Enqueue(new AtlasRequest { Tab = expectedTab, Action = "view", Index = selected, Page = entryPage }); return; }
            // The entered value is sent as the request text once the input window's confirm button
            // is clicked.
            if (!string.IsNullOrWhiteSpace(choice.Input)) { DXInputWindow input = new DXInputWindow(choice.Input, choice.Label); input.ConfirmButton.MouseClick += (_, _) => Request(choice.Code, input.Value); return; }
            // The request is sent only on Yes.
            if (!string.IsNullOrWhiteSpace(choice.Confirm)) { DXMessageBox box = new DXMessageBox(choice.Confirm, choice.Label, DXMessageBoxButtons.YesNo); box.YesButton.MouseClick += (_, _) => Request(choice.Code); return; }
            Request(choice.Code);
        }

        public void RefreshTextSize() => art.InvalidateArtwork();
        /// <summary>
        /// Hiding the window cancels any pending wait, so late replies are then rejected.
        /// </summary>
        public override void OnVisibleChanged(bool oldValue, bool newValue) { base.OnVisibleChanged(oldValue, newValue); if (!newValue) waitingUntil = default; }
        /// <summary>
        /// After ten seconds without an accepted reply, the wait ends and a retry notice is shown.
        /// </summary>
        public override void Process() { base.Process(); if (waitingUntil != default && CEnvir.Now > waitingUntil) { waitingUntil = default; notice = "No response yet. Select Refresh to retry."; art.InvalidateArtwork(); } }
    }
}
