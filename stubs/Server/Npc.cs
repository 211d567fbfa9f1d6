// Stands in for the game server's NPC services: the forge (quote, commit), the Companion Manager's
// skill shop and the Season Memorial pages, opened by the chat commands @forge orb|masterwork|accessory,
// @companion and @memorial. Every answer is built from the request and the player's own state.
using System.Drawing;
using Library;
using Library.Network;
using Library.SystemModels;
using Shared.Envir;
using C = Library.Network.ClientPackets;
using S = Library.Network.ServerPackets;

namespace Server;

static class Npc
{
    sealed class Quote { public string Token; public C.ForgeQuoteRequest Request; public long Cost; public DateTime Until; }
    static readonly string[] Names = { "Aldric", "Brenna", "Corvin", "Dara", "Edric", "Fenna", "Garrick", "Hilda", "Ivo", "Jora", "Kael" };
    const int PageSize = 8;

    static void On<T>(Action<Session, Player, T> handler) where T : Packet => Game.On<T>((s, p) => { if (s.Player != null) handler(s, s.Player, p); });

    [System.Runtime.CompilerServices.ModuleInitializer]
    internal static void Register()
    {
        Game.Commands["@forge"] = (s, a) => s.Enqueue(a.Length == 1 && a[0] is "orb" or "masterwork" or "accessory" ? new S.NPCResponse { DialogType = "forge-" + a[0] }
            : new S.ChatMessage { Text = "Usage: @forge orb|masterwork|accessory", Type = MessageType.System });
        Game.Commands["@companion"] = (s, a) => s.Enqueue(new S.NPCResponse { DialogType = "companion-skills" });
        Game.Commands["@memorial"] = (s, a) => s.Enqueue(Page(true, 0));
        On<C.SeasonLegacyPageRequest>((s, pl, p) => s.Enqueue(Page(p.Fallen, p.Page)));

        On<C.ForgeQuoteRequest>((s, pl, p) =>
        {
            var item = Slot(pl, p.Target);
            bool found = item != null && item.Index == p.ItemIndex;
            int rank = item == null ? 0 : p.Operation == ForgeOperation.Accessory ? item.AccessoryWorkRank : item.MasterworkRank;
            long cost = 5_000L * (rank + 1) * (p.Second ? 2 : 1);
            string token = found ? Guid.NewGuid().ToString("N") : null;
            if (found) pl.State["forge"] = new Quote { Token = token, Request = p, Cost = cost, Until = DateTime.UtcNow.AddSeconds(30) };
            s.Enqueue(new S.ForgeQuote
            {
                RequestId = p.RequestId, Token = token, CanCommit = found && pl.Gold >= cost,
                Description = !found ? $"{p.Target?.GridType} slot {p.Target?.Slot + 1} no longer holds that item."
                    : $"{p.Operation} on {item.Info.ItemName}: {p.Choice}{(p.Second ? " + " + p.SecondChoice : "")}\nRank {rank} -> {rank + 1}\nCost: {cost:N0} gold (you have {pl.Gold:N0})"
            });
        });
        On<C.ForgeCommit>((s, pl, p) =>
        {
            var quote = pl.State.TryGetValue("forge", out var o) ? o as Quote : null;
            var item = quote == null ? null : Slot(pl, quote.Request.Target);
            string error = quote == null || quote.Token != p.Token ? "That quote is not valid; preview again." : DateTime.UtcNow > quote.Until ? "That quote has expired; preview again."
                : item?.Index != quote.Request.ItemIndex ? "The item is no longer in that slot." : pl.Gold < quote.Cost ? $"You need {quote.Cost:N0} gold." : null;
            pl.State.Remove("forge");
            if (error != null) { s.Enqueue(new S.ForgeFinished { Message = error }); return; }
            s.Spend(quote.Cost);
            if (quote.Request.Operation == ForgeOperation.Accessory) item.AccessoryWorkRank++; else item.MasterworkRank++;
            s.Enqueue(new S.ForgeFinished { Item = item, Target = quote.Request.Target, Message = $"{item.Info.ItemName} forged with {quote.Request.Choice} for {quote.Cost:N0} gold ({pl.Gold:N0} left)." });
        });

        On<C.CompanionSkillShop>((s, pl, p) =>
        {
            var c = pl.Companion;
            if (c == null || c.Index != p.Index) { s.Enqueue(new S.CompanionSkillShop { Index = p.Index, Message = "You have no such companion." }); return; }
            var offers = CompanionSkillPurchaseRules.UnlockLevels.Where(l => l <= c.Level).SelectMany(l => new[] { Stat.MaxHP, Stat.MaxMP, Stat.MinAC, Stat.MinDC }
                .Select(x => new ClientCompanionSkillOffer { Level = l, StatType = x, MaxAmount = x is Stat.MaxHP or Stat.MaxMP ? l * 5 : 1 + l / 5 })).ToList();
            var reply = new S.CompanionSkillShop { Index = c.Index, Offers = offers, CompanionLevel = c.Level, PurchasedLevel = p.Level };
            var slot = typeof(ClientUserCompanion).GetProperty("Level" + p.Level);
            var owned = slot?.GetValue(c) as Stats;
            if (p.Purchase)
            {
                var offer = offers.FirstOrDefault(x => x.Level == p.Level && x.StatType == p.StatType);
                long price = offer == null ? 0 : CompanionSkillPurchaseRules.Price(p.Level, offer.MaxAmount, p.Amount);
                reply.Message = offer == null ? $"Level {p.Level} offers no {p.StatType}." : owned?.Count > 0 ? $"The level {p.Level} slot is already learned."
                    : price == 0 || price != p.ExpectedPrice ? $"The price is {price:N0} gold, not {p.ExpectedPrice:N0}." : pl.Gold < price ? $"You need {price:N0} gold; you have {pl.Gold:N0}." : null;
                if (reply.Message == null)
                {
                    s.Spend(price); slot.SetValue(c, reply.PurchasedStats = new Stats { [p.StatType] = p.Amount }); reply.Purchased = true;
                    reply.Message = $"{c.Name} learned {p.StatType} +{p.Amount} at level {p.Level} for {price:N0} gold ({pl.Gold:N0} left).";
                }
            }
            else if (p.Reset)
            {
                var stat = owned?.Count > 0 ? owned.Values.Keys.First() : (Stat?)null;
                long price = stat == null ? 0 : CompanionSkillPurchaseRules.ResetPrice(p.Level, offers.FirstOrDefault(x => x.Level == p.Level && x.StatType == stat)?.MaxAmount ?? 1);
                reply.Message = stat == null ? $"The level {p.Level} slot is empty." : price != p.ExpectedPrice ? $"The reset price is {price:N0} gold, not {p.ExpectedPrice:N0}."
                    : pl.Gold < price ? $"You need {price:N0} gold; you have {pl.Gold:N0}." : null;
                if (reply.Message == null) { s.Spend(price); slot.SetValue(c, null); reply.Reset = true; reply.Message = $"The level {p.Level} {stat} bonus was removed for {price:N0} gold ({pl.Gold:N0} left)."; }
            }
            s.Enqueue(reply);
        });
    }

    static ClientUserItem Slot(Player pl, CellLinkInfo t)
    {
        var grid = t?.GridType == GridType.Inventory ? pl.Inventory : t?.GridType == GridType.Equipment ? pl.Equipment : null;
        return grid != null && t.Slot >= 0 && t.Slot < grid.Length ? grid[t.Slot] : null;
    }

    static S.SeasonLegacyPage Page(bool fallen, int page)
    {
        int total = fallen ? 11 : 5, pages = (total + PageSize - 1) / PageSize; page = Math.Max(0, Math.Min(page, pages - 1));
        return new S.SeasonLegacyPage { Fallen = fallen, Page = page, Total = total, PageCount = pages, Entries = Enumerable.Range(page * PageSize, Math.Min(PageSize, total - page * PageSize)).Select(i => Row(fallen, i)).ToList() };
    }

    // Every third row is an older memorial without an equipment snapshot.
    static SeasonMemorialRow Row(bool fallen, int i) => new()
    {
        Name = Names[(i + (fallen ? 0 : 5)) % Names.Length], SeasonNumber = 1 + i % 3, Level = 20 + i * 3, Rebirth = i % 4,
        DeathCause = fallen ? (i % 2 == 0 ? "Oma Warrior" : "Zuma Guardian") : null, DeathUtc = fallen ? DateTime.UtcNow.AddDays(-1 - i) : default,
        Snapshot = i % 3 == 2 ? null : new SeasonCharacterSnapshot
        {
            Class = (MirClass)(i % 5), Gender = (MirGender)(i % 2), HairType = 1 + i % 3, HairColourArgb = Color.SaddleBrown.ToArgb(), HighestSoloTrial = i,
            Equipment = { Equip(EquipmentSlot.Weapon, "Iron Sword", Stat.MaxDC, 3 + i), Equip(EquipmentSlot.Armour, "Light Armour", Stat.MaxAC, 2 + i), Equip(EquipmentSlot.RingL, "Gold Ring", Stat.MaxHP, 10 * (i + 1)) }
        }
    };

    static SeasonEquipmentSnapshot Equip(EquipmentSlot slot, string name, Stat stat, int amount) => new()
    {
        Slot = (int)slot, Name = name, Rarity = amount > 6 ? "Superior" : "Common", CurrentDurability = 8_000, MaxDurability = 10_000,
        Stats = { new SeasonStatLine { Stat = stat, Amount = amount } }, Image = (int)slot, Shape = (int)slot, ColourArgb = Color.White.ToArgb()
    };
}
