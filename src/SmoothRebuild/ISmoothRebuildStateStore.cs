/*
 * Loads and saves the single rebuild state record, with no key and no async calls.
 */
namespace Dalnonix.Graph.Cms.SmoothRebuild;

internal interface ISmoothRebuildStateStore
{
    SmoothRebuildState GetState();

    void SaveState(SmoothRebuildState state);
}
