/*
 * Holds a required module URL; the job and journal ids may be null.
 */
namespace Dalnonix.Graph.Cms.UI.Models;

internal sealed class JournalViewModel
{
    public required string ModuleUrl { get; init; }

    public string? JobId { get; init; }

    public string? JournalId { get; init; }
}
