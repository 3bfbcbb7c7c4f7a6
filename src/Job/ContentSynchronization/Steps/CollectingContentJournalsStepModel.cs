/*
 * The outcome counts of the items of one journal, as read back after a synchronization.
 */
namespace Dalnonix.Graph.Cms.Job.ContentSynchronization.Steps;

internal sealed class CollectingContentJournalsStepModel(string journalId)
{
    public string JournalId { get; } = journalId;
    public int Indexed { get; set; }
    public int Unchanged { get; set; }
    public int Removed { get; set; }
    public int Failed { get; set; }
    public int Unknown { get; set; }
}
