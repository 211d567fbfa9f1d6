/*
 * Flattens the item requirements of every unfinished quest into display rows tagged with the quest
 * name. A null quest log, null quests, null item lists, null entries and entries without an item
 * are skipped, so the result is empty rather than null.
 */
using Library;
using Library.SystemModels;

namespace Shared.Envir;

public class QuestItemDisplayEntry
{
    public ItemInfo Item { get; set; }
    public long Count { get; set; }
    public long Required { get; set; }
    public string QuestName { get; set; }
}

public static class QuestItemDisplay
{
    public static List<QuestItemDisplayEntry> Build(List<ClientUserQuest> questLog) =>
        (questLog ?? []).Where(q => q is { Completed: false }).SelectMany(q => (q.Items ?? []).Where(i => i?.Item != null)
            .Select(i => new QuestItemDisplayEntry { Item = i.Item, Count = i.Count, Required = i.Required, QuestName = q.QuestName })).ToList();
}
