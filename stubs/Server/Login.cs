// Stand-in for the game server's login: accepts a ticket the stand-in sign-in service issued for this port's
// realm, or e-mail + password of an activated account (classic mode); sends the map list and the account's one
// character (made on first login). Not the real game server.
using Library;
using Library.SystemModels;
using C = Library.Network.ClientPackets;
using S = Library.Network.ServerPackets;

namespace Server;

static class LoginHandlers
{
    [System.Runtime.CompilerServices.ModuleInitializer]
    internal static void Register()
    {
        Game.On<C.Login>(Login);
    }

    static void Login(Session s, C.Login p)
    {
        if (s.Player != null) return;
        string realm = s.Seasonal ? "Seasonal" : "Normal";
        Account account;
        S.LoginReply Fail(LoginResult result, string message) => new() { Result = result, Message = message };
        var reply = s.Seasonal && SignIn.SeasonalOffline ? Fail(LoginResult.ServerClosed, null) : null;
        lock (SignIn.Accounts)
        {
            if (reply != null) account = null;
            else if (!string.IsNullOrEmpty(p.Ticket))
            {
                lock (SignIn.Tickets) account = SignIn.Tickets.TryGetValue(p.Ticket, out var t) && t.Seasonal == s.Seasonal && SignIn.Tickets.Remove(p.Ticket) ? t.Account : null;
                if (account == null) reply = Fail(LoginResult.WrongPassword, $"The ticket {p.Ticket} was not issued for the {realm} realm. Please sign in again.");
            }
            else if ((account = p.EMailAddress != null && SignIn.Accounts.TryGetValue(p.EMailAddress, out var a) ? a : null) == null || account.Password != p.Password)
                reply = Fail(LoginResult.WrongPassword, $"Wrong e-mail or password for '{p.EMailAddress}'.");
            else if (!account.Activated) reply = Fail(LoginResult.NotActivated, null);
        }
        if (reply != null) { s.Enqueue(reply); return; }
        var player = account.Player ??= NewPlayer(account.Email);
        s.Account = account.Email; s.Player = player;
        Console.WriteLine($"{account.Email} entered the {realm} realm as {player.Name}");
        s.Enqueue(new S.LoginReply { Result = LoginResult.Success });
        s.Enqueue(new S.Database { MapInfoList = Game.Maps });
        s.Enqueue(new S.StartGame
        {
            Name = player.Name, Class = player.Class, Level = player.Level, MapIndex = Game.Maps[0].Index, Location = player.Location,
            Stats = new Stats { [Stat.MaxHP] = player.Level * 20, [Stat.MaxMP] = player.Level * 10, [Stat.MinDC] = 2, [Stat.MaxDC] = player.Level },
            CurrentHP = player.Level * 20, CurrentMP = player.Level * 10, Experience = 350, MaxExperience = 1000, Gold = player.Gold,
            Inventory = player.Inventory, Equipment = player.Equipment, Magics = player.Magics, Companion = player.Companion, Quests = player.Quests,
            ServerUtcMilliseconds = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
        });
        Game.Enter(s);
    }

    static int itemIndex;

    static Player NewPlayer(string email)
    {
        ItemInfo Item(string name, ItemType type) => new() { ItemName = name, ItemType = type };
        ItemInfo pelt = Item("Wolf Pelt", ItemType.Nothing), herb = Item("Healing Herb", ItemType.Nothing);
        var player = new Player { Name = email.Split('@')[0] };
        player.Equipment[(int)EquipmentSlot.Weapon] = new(Item("Iron Sword", ItemType.Weapon), 1);
        player.Equipment[(int)EquipmentSlot.Armour] = new(Item("Light Armour", ItemType.Armour), 1);
        player.Equipment[(int)EquipmentSlot.RingL] = new(Item("Copper Ring", ItemType.Ring), 1);
        player.Inventory[0] = new(Item("Health Potion", ItemType.Consumable), 20);
        player.Inventory[1] = new(Item("Mana Potion", ItemType.Consumable), 10);
        player.Inventory[2] = new(pelt, 3) { Flags = UserItemFlags.QuestItem };
        foreach (ClientUserItem item in player.Equipment.Concat(player.Inventory).Where(i => i != null)) item.Index = Interlocked.Increment(ref itemIndex);
        player.Magics.AddRange(new[] { "Slaying", "Thrusting", "Half Moon" }.Select((name, i) => new ClientUserMagic { Info = new MagicInfo { Name = name }, Level = 3 - i, Set1Key = SpellKey.Spell1 + i }));
        player.Companion = new ClientUserCompanion { Index = 1, Name = "Puppy", Level = 7, Level3 = new Stats { [Stat.MaxHP] = 50 } };
        player.Quests.Add(new ClientUserQuest { QuestName = "Wolf Hunt", Items = { new QuestItemRequirement { Item = pelt, Count = 3, Required = 10 } } });
        player.Quests.Add(new ClientUserQuest { QuestName = "Herbalist's Errand", Items = { new QuestItemRequirement { Item = herb, Count = 0, Required = 5 } } });
        return player;
    }
}
