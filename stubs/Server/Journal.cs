// Stand-in for the game server's journal services (World Atlas, Living Season, Adventure status):
// each answer is built from the request (tab, index, page, action and text echoed back), five
// entries a page, with a few "label done/max" progress lines. Not the real server's content.
using Library;
using C = Library.Network.ClientPackets;
using S = Library.Network.ServerPackets;

namespace Server;

static class Journal
{
    const int PerPage = 5, Pages = 3;

    [System.Runtime.CompilerServices.ModuleInitializer]
    internal static void Register()
    {
        Game.On<C.AtlasRequest>((s, p) => { int page = Page(p.Page), index = Selected(p.Index, page); s.Enqueue(new S.AtlasStatus { Tab = p.Tab, Page = page, Pages = Pages, Selected = index, Entries = Entries(p.Tab, page), Text = Text(s, "World Atlas", p.Tab, p.Action, index, page, p.Option > 0 ? "answer " + p.Option : null) }); });
        Game.On<C.LivingSeasonRequest>((s, p) =>
        {
            int page = Page(p.Page), index = Selected(p.Index, page);
            s.Enqueue(new S.LivingSeasonStatus
            {
                Tab = p.Tab, Page = page, Pages = Pages, Selected = index, Entries = Entries(p.Tab, page), Text = Text(s, "Living Season", p.Tab, p.Action, index, page, p.Text),
                Notice = p.Action == "view" ? null : $"{p.Action} done for {p.Tab} {index + 1}.",
                Actions = new() { new FrontierAction { Code = "pledge", Label = "Pledge a banner", Input = "Name your banner:" }, new FrontierAction { Code = "abandon", Label = "Abandon", Confirm = $"Abandon {p.Tab} {index + 1}?" } }
            });
        });
        Game.On<C.AdventureRequest>((s, p) => s.Enqueue(new S.AdventureStatus { Title = "Adventure: " + p.Action, Text = Text(s, "Adventure", p.Action, p.Action, 0, 0, null) }));
    }

    static int Page(int page) => Math.Clamp(page, 0, Pages - 1);
    static int Selected(int index, int page) => index / PerPage == page ? index : page * PerPage;
    static List<AtlasEntry> Entries(string tab, int page) => Enumerable.Range(page * PerPage, PerPage).Select(i => new AtlasEntry { Index = i, Name = $"{Title(tab)} {i + 1}", Summary = $"Page {page + 1} of {tab}, entry {i + 1}" }).ToList();

    static string Title(string tab) => string.IsNullOrEmpty(tab) ? "" : char.ToUpperInvariant(tab[0]) + tab.Substring(1);

    // Progress grows with every action the character takes in this journal.
    static string Text(Session s, string title, string tab, string action, int index, int page, string text)
    {
        int done = s.Player?.State.TryGetValue("journal", out var n) == true ? (int)n : 0;
        if (action != "view" && action != "status" && s.Player != null) s.Player.State["journal"] = ++done;
        return $"{title}: {Title(tab)} {index + 1}\n\n{action} on {tab} entry {index + 1}, page {page + 1}{(text == null ? "" : $" ({text})")}.\n\n" +
               $"Wolves slain {Math.Min(10, 3 + done)}/10\nRelics found {Math.Min(5, index + done)}/5\nAllies rallied {Math.Min(8, page + done)}/8";
    }
}
