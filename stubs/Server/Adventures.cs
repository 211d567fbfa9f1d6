// Stands in for the game server's adventure systems: the regional (Taishan) campaign, the Fallen Dynasty,
// Frontier Adventures, dungeon entrances and loot goals, enemy intents and death recaps. Every status is
// built from the request (tab, index, page, action echoed); per-player state lives in Player.State.
using Library;
using C = Library.Network.ClientPackets;
using S = Library.Network.ServerPackets;

namespace Server;

static class Adventures
{
    const long EntryGold = 2500;
    static readonly string[] Hitters = { "Bone Archer", "Zuma Guardian", "Red Thunder Zuma" };
    static readonly List<(Session Session, uint ObjectID, DateTime Leaves)> Leaving = new();
    static readonly List<DungeonLootChoice> LootItems = new() { new() { Index = 1, Name = "Crypt Blade" }, new() { Index = 2, Name = "Warden's Ring" }, new() { Index = 3, Name = "Bone Helm" } };

    static T Get<T>(Session s, string key, T initial) => s.Player.State.TryGetValue(key, out object v) ? (T)v : initial;
    static string Lines(string what, int count) => string.Join("\n", Enumerable.Range(1, count).Select(i => $"{what} {i}: clear the area and report back."));

    [System.Runtime.CompilerServices.ModuleInitializer]
    internal static void Register()
    {
        Game.On<C.TaishanRequest>((s, p) =>
        {
            int found = Get(s, "taishan.found", 0); string taken = Get<string>(s, "taishan.reward", null), reward = taken, result;
            if (p.Action == "discover") s.Player.State["taishan.found"] = ++found;
            if (p.Action is "crests" or "supplies" && taken == null) s.Player.State["taishan.reward"] = reward = p.Action;
            result = p.Action == "claim" ? $"You turn in {found} discoveries for {found} Forge Crests." : p.Action is not ("crests" or "supplies") ? $"Action: {p.Action}." : taken == null ? $"You chose {reward} as today's reward." : $"Today's reward was already taken: {taken}.";
            if (p.Action == "claim") s.Player.State["taishan.found"] = found = 0;
            s.Enqueue(new S.TaishanJournal { Text = $"Regional Campaign — {p.Action}\n{result}\nDiscoveries: {found}    Daily reward: {reward ?? "unclaimed"}\n\n{Lines("Objective", 18)}" });
        });
        Game.On<C.DynastyRequest>((s, p) =>
        {
            if (p.Action == "challenge") s.Player.State["dynasty.challenges"] = (DynastyChallenge)p.Value;
            int? taken = Get<int?>(s, "dynasty.reward", null); string result = p.Action != "reward" ? "" : taken != null ? $"Today's reward was already taken: {taken}.\n" : $"You chose reward {p.Value}.\n";
            if (p.Action == "reward" && taken == null) s.Player.State["dynasty.reward"] = p.Value;
            if (p.Action == "reward" && taken == null && p.Value == 1) s.Player.State["loot.credits"] = Get(s, "loot.credits", 6) + 5;
            DynastyChallenge challenges = Get(s, "dynasty.challenges", DynastyChallenge.None);
            s.Enqueue(new S.DynastyStatus { Challenges = challenges, Text = $"The Fallen Dynasty — {p.Action} {p.Value}\n{result}Challenges: {challenges}\n\n{Lines("Citadel ward", 16)}" });
        });
        Game.On<C.FrontierRequest>((s, p) =>
        {
            string tab = p.Tab ?? "professions";
            var actions = new List<FrontierAction> { new() { Code = "work", Label = "Take a Job" }, new() { Code = "note", Label = "Write a Note", Input = "What should the note say?" }, new() { Code = "commit", Label = "Commit", Confirm = $"Commit to {tab} entry {p.Index}?" } };
            if (tab == "training") actions.Add(new() { Code = "preset", Label = "Apply Preset", Confirm = "Move every skill of yours one key along?" });
            if (tab == "training" && p.Action == "preset")
            {
                foreach (ClientUserMagic magic in s.Player.Magics) magic.Set1Key = (SpellKey)((int)magic.Set1Key % 12 + 1);
                s.Enqueue(new S.SkillPresetApplied { Magics = s.Player.Magics });
            }
            s.Enqueue(new S.FrontierStatus
            {
                Tab = tab, Page = p.Page, Pages = 3, Selected = p.Index, Actions = actions,
                Entries = Enumerable.Range(p.Page * 5 + 1, 5).Select(i => new AtlasEntry { Index = i, Name = $"{tab} {i}", Summary = $"A {tab} task for level {10 + i}" }).ToList(),
                Text = $"{tab} — entry {p.Index}, page {p.Page + 1}/3\nLast action: {p.Action}{(p.Text == null ? "" : $" \"{p.Text}\"")}\n\n{Lines("Step", 20)}",
                Notice = p.Action == "view" ? null : $"Done: {p.Action}"
            });
        });
        Game.On<C.DungeonEntranceRequest>((s, p) =>
        {
            string message = p.Shared ? "You join the shared Sunken Crypt." : Get(s, "dungeon.entered", false) ? "You rejoin your private run for free." : p.ExpectedGold != EntryGold ? "The price changed; nothing was taken." : s.Player.Gold < EntryGold ? "You cannot afford the entry." : null;
            if (message == null)
            {
                s.Spend(EntryGold); s.Player.State["dungeon.contract"] = p.Contract; s.Player.State["dungeon.entered"] = true;
                message = $"Private run under {AdventureRules.ContractName(p.Contract)}: paid {EntryGold:N0} gold.";
            }
            s.Enqueue(Loot(s, p.InstanceIndex, message));
        });
        Game.On<C.DungeonLootRequest>((s, p) =>
        {
            int credits = Get(s, "loot.credits", 6), cost = Get(s, "loot.cost", 4); string message = "Choose a bound item to work towards.";
            if (p.Claim && credits < cost) message = "Not enough credits.";
            else if (p.Claim)
            {
                s.Player.State["loot.credits"] = credits - cost; s.Player.State["loot.cost"] = cost + 1;
                message = $"Claimed {LootItems.FirstOrDefault(i => i.Index == p.ItemIndex)?.Name ?? "nothing"} for {cost} credits.";
            }
            s.Enqueue(Loot(s, p.InstanceIndex, message));
        });
        Game.Commands["@intent"] = (s, args) =>
        {
            Leaving.RemoveAll(l => l.Session == s);
            var foes = new[] { ("Aiming a volley", "Break line of sight", 4000), ("Charging a slam", "Step out of the cone", 7000), ("Channelling lightning", "Interrupt or spread out", 10000), ("Enraging", "Kite it until it calms", 14000) };
            for (int i = 0; i < foes.Length; i++)
            {
                uint id = 900001 + (uint)i; string name = i < Hitters.Length ? Hitters[i] : "Oma Warrior";
                s.Enqueue(new S.ObjectMonster { ObjectID = id, Name = name, Location = new(s.Player.Location.X + 2 + i, s.Player.Location.Y - 2) });
                s.Enqueue(new S.EnemyIntent { ObjectID = id, Name = name, Action = foes[i].Item1, Counterplay = foes[i].Item2, RemainingMilliseconds = foes[i].Item3, DurationMilliseconds = foes[i].Item3 });
                Leaving.Add((s, id, DateTime.Now.AddMilliseconds(foes[i].Item3 + 1500)));
            }
        };
        Game.Tick += () =>
        {
            foreach (var l in Leaving.Where(l => DateTime.Now >= l.Leaves).ToList()) { Leaving.Remove(l); l.Session.Enqueue(new S.ObjectRemove { ObjectID = l.ObjectID }); }
        };
        Game.Commands["@entrance"] = (s, args) =>
        {
            bool entered = Get(s, "dungeon.entered", false);
            s.Enqueue(new S.DungeonEntranceOffer
            {
                InstanceIndex = 1, Name = "Sunken Crypt", Details = $"A flooded crypt for parties of 1-5. Entry: {EntryGold:N0} gold per player, one private run a day.\nYour gold: {s.Player.Gold:N0}",
                ContractsEnabled = true, Contract = Get(s, "dungeon.contract", DungeonContract.Frugal), Rejoin = entered, CanEnter = entered || s.Player.Gold >= EntryGold, Gold = EntryGold, ConsumableLimit = 5
            });
        };
        Game.Commands["@death"] = (s, args) => s.Enqueue(new S.DeathRecap { Lines = Enumerable.Range(0, 9).Select(i => $"{DateTime.Now.AddSeconds(i - 9):HH:mm:ss}  {Hitters[i % 3]} hit you for {15 + 7 * i}" + (i == 8 ? " (killing blow)" : "")).ToList() });
    }

    static S.DungeonLootOffer Loot(Session s, int instance, string message) => new() { InstanceIndex = instance, Name = "Sunken Crypt", Credits = Get(s, "loot.credits", 6), Cost = Get(s, "loot.cost", 4), Message = message, Items = LootItems };
}
