/*
 * Runs the NPC window where a player buys or resets a companion's level-gated bonus slots for
 * gold. Open stores the companion, shows the window and sends a CompanionSkillShop request. Apply
 * takes the server's reply, which carries the offer list and the result of any purchase or reset,
 * and writes it into the companion's slots. Render and RenderPrice rebuild the level buttons, the
 * offer buttons, the price text and which actions are enabled. Buy and Reset ask for confirmation,
 * then send a request and set _pending, which keeps both actions disabled until the next Apply or
 * Open.
 */
using System.Linq;
using System.Windows.Forms;
using Client.Controls;
using Client.Envir;
using Client.UserModels;
using Library;
using Library.Network.ClientPackets;

namespace Client.Scenes.Views
{
    public sealed class NPCCompanionSkillDialog : DXWindow
    {
        readonly DXNumberBox _amount;
        readonly DXLabel _heading, _status, _price;
        readonly DXButton _buy, _reset;
        readonly System.Collections.Generic.List<DXButton> _levelButtons = new System.Collections.Generic.List<DXButton>();
        readonly System.Collections.Generic.List<DXButton> _statButtons = new System.Collections.Generic.List<DXButton>();
        /// <summary>
        /// Holds every offer from the last server reply, for all levels; Render filters it down to
        /// the selected level.
        /// </summary>
        System.Collections.Generic.List<ClientCompanionSkillOffer> _offers = new System.Collections.Generic.List<ClientCompanionSkillOffer>();
        ClientUserCompanion _companion;
        ClientCompanionSkillOffer _selectedOffer;
        /// <summary>
        /// One of the UnlockLevels values; GetSlot and SetSlot only handle 3, 5, 7, 10, 11, 13 and
        /// 15, so any other value reads as an empty slot.
        /// </summary>
        int _selectedLevel;
        /// <summary>
        /// True from the moment a confirmed Buy or Reset request is sent until the server's reply
        /// reaches Apply, or until Open runs again; while true, RenderPrice disables both action
        /// buttons.
        /// </summary>
        bool _pending;

        public override WindowType Type => WindowType.None;
        public override bool CustomSize => false;
        public override bool AutomaticVisibility => false;

        public NPCCompanionSkillDialog()
        {
            TitleLabel.Text = "Companion Skills";
            SetClientSize(new System.Drawing.Size(555, 465));
            Movable = true;
            DropShadow = true;

            _heading = Label(new System.Drawing.Point(10, 8), new System.Drawing.Size(535, 24), System.Drawing.Color.White);
            Label(new System.Drawing.Point(10, 35), new System.Drawing.Size(130, 20), Constants.PrimaryColour).Text = "Unlocked slots";
            Label(new System.Drawing.Point(155, 35), new System.Drawing.Size(390, 20), Constants.PrimaryColour).Text = "Choose one bonus for this slot";

            for (int i = 0; i < CompanionSkillPurchaseRules.UnlockLevels.Length; i++)
            {
                int level = CompanionSkillPurchaseRules.UnlockLevels[i];
                var button = Button(new System.Drawing.Point(10, 59 + i * 40), new System.Drawing.Size(130, 30), "Level " + level);
                button.MouseClick += (o, e) => SelectLevel(level);
                _levelButtons.Add(button);
            }

            // Creates a fixed pool of 11 offer buttons; a level with more offers shows only the
            // first 11 after sorting.
            for (int i = 0; i < 11; i++)
            {
                var button = Button(new System.Drawing.Point(155, 58 + i * 26), new System.Drawing.Size(385, 24), string.Empty);
                button.Visible = false;
                _statButtons.Add(button);
            }

            Label(new System.Drawing.Point(155, 355), new System.Drawing.Size(95, 24), System.Drawing.Color.White).Text = "Amount:";
            // Starts locked to a range of 1–1; Render raises MaxValue once an offer is selected,
            // and each value change reprices through RenderPrice.
            _amount = new DXNumberBox { Parent = this, Location = new System.Drawing.Point(ClientArea.X + 250, ClientArea.Y + 356), MinValue = 1, MaxValue = 1, Value = 1, Change = 1 };
            _amount.ValueTextBox.ValueChanged += (o, e) => RenderPrice();
            _price = Label(new System.Drawing.Point(155, 385), new System.Drawing.Size(385, 23), Constants.PrimaryColour);
            _status = Label(new System.Drawing.Point(10, 423), new System.Drawing.Size(290, 35), System.Drawing.Color.LightSteelBlue);
            _status.DrawFormat = TextFormatFlags.WordBreak;
            _reset = Button(new System.Drawing.Point(310, 419), new System.Drawing.Size(110, 30), "Reset Slot");
            _reset.MouseClick += Reset;
            _buy = Button(new System.Drawing.Point(430, 419), new System.Drawing.Size(110, 30), "Buy Skill");
            _buy.MouseClick += Buy;
            // Closing only hides the window, and the companion and offers stay in place until the
            // next Open replaces them.
            CloseButton.MouseClick += (o, e) => Visible = false;
        }

        /// <summary>
        /// Positions are given relative to ClientArea so the layout values ignore the title bar and
        /// border.
        /// </summary>
        DXLabel Label(System.Drawing.Point position, System.Drawing.Size size, System.Drawing.Color colour)
        {
            return new DXLabel { Parent = this, Location = new System.Drawing.Point(ClientArea.X + position.X, ClientArea.Y + position.Y), Size = size, AutoSize = false, ForeColour = colour };
        }

        DXButton Button(System.Drawing.Point position, System.Drawing.Size size, string caption)
        {
            return new DXButton { Parent = this, Location = new System.Drawing.Point(ClientArea.X + position.X, ClientArea.Y + position.Y), Size = size, LabelStyle = ButtonLabelStyle.Gold, Label = { Text = caption } };
        }

        public void Open(ClientUserCompanion companion)
        {
            if (companion == null) return;
            _companion = companion;
            _offers.Clear();
            // Picks the first unlock level, in UnlockLevels order, that the companion has reached
            // and whose slot is null. When none matches, FirstOrDefault on ints returns 0, which
            // the next line replaces with level 3.
            _selectedLevel = CompanionSkillPurchaseRules.UnlockLevels.FirstOrDefault(x => x <= companion.Level && GetSlot(x) == null);
            if (_selectedLevel == 0) _selectedLevel = 3;
            _selectedOffer = null;
            _pending = false;
            _status.Text = "Loading the Companion Manager's skills...";
            // Centres the window on the game scene each time it opens.
            Location = new System.Drawing.Point((GameScene.Game.Size.Width - Size.Width) / 2, (GameScene.Game.Size.Height - Size.Height) / 2);
            Visible = true;
            BringToFront();
            Render();
            // This request carries only the index, which asks for the offer list; the reply is
            // handled by Apply.
            CEnvir.Enqueue(new CompanionSkillShop { Index = companion.Index });
        }

        public void Apply(Library.Network.ServerPackets.CompanionSkillShop response)
        {
            // Drops replies meant for a different companion, or any reply that arrives before a
            // companion was opened.
            if (_companion == null || response.Index != _companion.Index) return;
            _pending = false;
            _offers = response.Offers ?? new System.Collections.Generic.List<ClientCompanionSkillOffer>();
            _companion.Level = response.CompanionLevel;
            if (response.Purchased)
            {
                // PurchasedLevel names the slot for both purchases and resets; a reset writes
                // null, which Render then shows as "Available".
                SetSlot(response.PurchasedLevel, response.PurchasedStats);
                // Refreshes the companion panel only when this dialog's companion is the same
                // object as the active companion.
                if (GameScene.Game.Companion == _companion) GameScene.Game.CompanionBox.Refresh();
            }
            else if (response.Reset)
            {
                SetSlot(response.PurchasedLevel, null);
                if (GameScene.Game.Companion == _companion) GameScene.Game.CompanionBox.Refresh();
            }
            _status.Text = response.Message ?? "Select a skill and amount. Bought slots keep their existing bonus.";
            Render();
        }

        void SelectLevel(int level)
        {
            _selectedLevel = level;
            _selectedOffer = null;
            Stats stats = GetSlot(level);
            // Checks the cases in order: a level above the companion's is locked, a filled slot
            // shows its first stat, and anything else invites a purchase.
            _status.Text = _companion.Level < level ? $"This slot unlocks when {_companion.Name} reaches level {level}." : stats != null && stats.Count > 0 ? "Already learned: " + stats.GetDisplay(stats.Values.Keys.First()) + "." : "Choose one bonus and amount for this unlocked slot.";
            Render();
        }

        Stats GetSlot(int level)
        {
            switch (level)
            {
                case 3: return _companion?.Level3;
                case 5: return _companion?.Level5;
                case 7: return _companion?.Level7;
                case 10: return _companion?.Level10;
                case 11: return _companion?.Level11;
                case 13: return _companion?.Level13;
                case 15: return _companion?.Level15;
            }
            return null;
        }

        void SetSlot(int level, Stats stats)
        {
            switch (level)
            {
                case 3: _companion.Level3 = stats; break;
                case 5: _companion.Level5 = stats; break;
                case 7: _companion.Level7 = stats; break;
                case 10: _companion.Level10 = stats; break;
                case 11: _companion.Level11 = stats; break;
                case 13: _companion.Level13 = stats; break;
                case 15: _companion.Level15 = stats; break;
            }
        }

        void Render()
        {
            _heading.Text = _companion == null ? "" : $"{_companion.Name} - Level {_companion.Level}    Gold: {GameScene.Game.User.Gold.Amount:N0}";
            for (int i = 0; i < _levelButtons.Count; i++)
            {
                int level = CompanionSkillPurchaseRules.UnlockLevels[i];
                Stats slot = GetSlot(level);
                string state = _companion.Level < level ? "Locked" : slot != null && slot.Count > 0 ? "Owned" : "Available";
                _levelButtons[i].Label.Text = $"Lv {level}: {state}";
                // Disables the button of the selected level so it reads as the current choice.
                _levelButtons[i].Enabled = level != _selectedLevel;
            }

            // For example, with offers at levels 3 and 5 and level 5 selected, only the level 5
            // offers remain, ordered by stat type.
            var offers = _offers.Where(x => x.Level == _selectedLevel).OrderBy(x => x.StatType).ToList();
            // Keeps the current choice while an offer with the same stat type is still listed;
            // otherwise it falls back to the first offer, or to null when the level has none.
            if (_selectedOffer == null || !offers.Any(x => x.StatType == _selectedOffer.StatType)) _selectedOffer = offers.FirstOrDefault();
            for (int i = 0; i < _statButtons.Count; i++)
            {
                var button = _statButtons[i];
                button.Visible = i < offers.Count;
                if (!button.Visible) continue;
                var offer = offers[i];
                button.Label.Text = $"{offer.StatType}    (maximum +{offer.MaxAmount:N0})";
                button.Enabled = _selectedOffer != offer;
                // Render runs many times, so removing the handler before adding it again stops one
                // click from calling SelectOffer more than once. The Tag carries the offer the
                // handler reads.
                button.MouseClick -= SelectOffer; button.Tag = offer; button.MouseClick += SelectOffer;
            }
            _amount.MaxValue = _selectedOffer?.MaxAmount ?? 1;
            // Clamps the amount when a smaller offer is selected; with no offer the maximum is 1.
            if (_amount.Value > _amount.MaxValue) _amount.Value = _amount.MaxValue;
            RenderPrice();
        }

        void SelectOffer(object sender, MouseEventArgs e)
        {
            _selectedOffer = (ClientCompanionSkillOffer)((DXButton)sender).Tag;
            // Starts each newly chosen offer at an amount of 1, the lowest amount the box allows.
            _amount.Value = 1;
            Render();
        }

        void RenderPrice()
        {
            // Price is 0 when no offer is selected, and Buy stays disabled while the price is not
            // positive.
            long price = _selectedOffer == null ? 0 : CompanionSkillPurchaseRules.Price(_selectedLevel, _selectedOffer.MaxAmount, (int)_amount.Value);
            Stats existing = GetSlot(_selectedLevel);
            // The reset price is based on the owned stat's offer maximum. If the slot is filled
            // but no matching offer is listed, the maximum falls back to 1; an empty slot gives 0
            // and disables Reset.
            var current = existing == null || existing.Count == 0 ? null : _offers.FirstOrDefault(x => x.Level == _selectedLevel && x.StatType == existing.Values.Keys.First());
            int currentMax = existing == null || existing.Count == 0 ? 0 : current?.MaxAmount ?? 1;
            long resetPrice = currentMax > 0 ? CompanionSkillPurchaseRules.ResetPrice(_selectedLevel, currentMax) : 0;
            // Text priority: an owned slot shows its bonus and reset cost, then a level without
            // offers says so, and otherwise the purchase cost is shown.
            _price.Text = existing != null && existing.Count > 0 ? $"Owned: {existing.GetDisplay(existing.Values.Keys.First())}    Reset: {resetPrice:N0} gold" : _selectedOffer == null ? "No skills configured for this level." : $"Cost: {price:N0} gold (maximum +{_selectedOffer.MaxAmount:N0})";
            _reset.Enabled = !_pending && resetPrice > 0 && GameScene.Game.User.Gold.Amount >= resetPrice;
            // Buy needs all of these: no request pending, an offer selected, the level reached, an
            // empty slot, a positive price and enough gold.
            _buy.Enabled = !_pending && _selectedOffer != null && _companion != null && _companion.Level >= _selectedLevel && (GetSlot(_selectedLevel)?.Count ?? 0) == 0 && price > 0 && GameScene.Game.User.Gold.Amount >= price;
        }

        void Reset(object sender, MouseEventArgs e)
        {
            // Repeats the button's enabled check before doing any work.
            if (!_reset.Enabled || _companion == null) return;
            Stats stats = GetSlot(_selectedLevel);
            if (stats == null || stats.Count == 0) return;
            // The level and index are captured now, so the confirmed request uses what was shown
            // in the prompt even if the selection changes while the box is open.
            int level = _selectedLevel;
            int companionIndex = _companion.Index;
            var stat = stats.Values.Keys.First();
            // Uses the same fallback maximum of 1 as RenderPrice, so the prompt shows the same
            // reset price as the price label.
            int maximum = _offers.FirstOrDefault(x => x.Level == level && x.StatType == stat)?.MaxAmount ?? 1;
            var price = CompanionSkillPurchaseRules.ResetPrice(level, maximum);
            new DXMessageBox($"Remove {_companion.Name}'s level {level} {stats.GetDisplay(stat)} bonus for {price:N0} gold? You can buy a replacement afterwards.", "Reset Companion Skill", DXMessageBoxButtons.YesNo).YesButton.MouseClick += (o, e2) =>
            {
                // Ignores the confirmation if a request is already pending, the window was closed,
                // or a different companion is now open.
                if (_pending || !IsVisible || _companion == null || _companion.Index != companionIndex) return;
                _pending = true;
                // Re-renders right after setting _pending so both buttons turn off at once.
                RenderPrice();
                // ExpectedPrice sends the price the player agreed to along with the reset request.
                CEnvir.Enqueue(new CompanionSkillShop { Index = companionIndex, Reset = true, Level = level, ExpectedPrice = price });
            };
        }

        void Buy(object sender, MouseEventArgs e)
        {
            if (!_buy.Enabled || _selectedOffer == null) return;
            int amount = (int)_amount.Value;
            var price = CompanionSkillPurchaseRules.Price(_selectedLevel, _selectedOffer.MaxAmount, amount);
            int companionIndex = _companion.Index;
            int level = _selectedLevel;
            Stat stat = _selectedOffer.StatType;
            new DXMessageBox($"Teach {_companion.Name} {stat} +{amount} for {price:N0} gold? This fills the level {level} slot.", "Buy Companion Skill", DXMessageBoxButtons.YesNo).YesButton.MouseClick += (o, e2) =>
            {
                if (_pending || !IsVisible || _companion == null || _companion.Index != companionIndex) return;
                _pending = true;
                RenderPrice();
                // Sends the stat, amount and agreed price exactly as captured when Buy was
                // clicked.
                CEnvir.Enqueue(new CompanionSkillShop { Index = companionIndex, Purchase = true, Level = level, StatType = stat, Amount = amount, ExpectedPrice = price });
            };
        }
    }
}
