/*
 * Decorates the platform's global fallback language repository so that saving fallback settings
 * also reindexes content through a smooth rebuild. A save is refused up front while content
 * indexing runs. The reported status adds whether indexing is running. Resetting passes straight
 * through and starts no rebuild.
 */
using EPiServer.Cms.Shell.UI.Rest.LanguageSettings.Internal;
using EPiServer.Core;
using EPiServer.DataAbstraction;
using Dalnonix.Graph.Cms.SmoothRebuild;

namespace Dalnonix.Graph.Cms.LanguageSettings;

/// <summary>
/// Wraps the global fallback language repository: saving starts a smooth rebuild of the content
/// index, and is refused while content indexing is already running.
/// </summary>
internal sealed class GraphGlobalFallbackLanguageRepository : IGlobalFallbackLanguageRepository
{
    private readonly IGlobalFallbackLanguageRepository _innerRepository;
    private readonly SmoothRebuildService _smoothRebuild;

    public GraphGlobalFallbackLanguageRepository(
        IGlobalFallbackLanguageRepository innerRepository,
        SmoothRebuildService smoothRebuild)
    {
        _innerRepository = innerRepository;
        _smoothRebuild = smoothRebuild;
    }

    public async Task SaveAsync(CancellationToken cancellationToken = default)
    {
        // Checked before the inner save, so a refused save leaves the stored settings unchanged.
        if (_smoothRebuild.IsContentIndexingRunning())
        {
            throw new EPiServerException("Unable to start the content indexing");
        }

        await _innerRepository.SaveAsync(cancellationToken);

        // Started only after the inner save completes. If that save throws, no rebuild begins.
        _smoothRebuild.Start();
    }

    public GlobalLanguageFallbackStatus GetFallbackLanguagesStatus()
    {
        var innerStatus = _innerRepository.GetFallbackLanguagesStatus();

        var isContentIndexingRunning = _smoothRebuild.IsContentIndexingRunning();

        // Pending languages come from the inner status, while the running flag is read separately
        // at call time.
        return new GraphGlobalLanguageFallbackStatus(innerStatus.PendingLanguages, isContentIndexingRunning);
    }

    public void ResetFallbackLanguages()
    {
        _innerRepository.ResetFallbackLanguages();
    }
}

/// <summary>
/// Adds the running flag to the base status. Deconstruct and PrintMembers are written out to match
/// what a positional record would generate.
/// </summary>
internal sealed record GraphGlobalLanguageFallbackStatus : GlobalLanguageFallbackStatus
{
    public GraphGlobalLanguageFallbackStatus(
        IEnumerable<LanguageBranch> PendingLanguages,
        bool IsContentIndexingRunning) : base(PendingLanguages)
    {
        this.IsContentIndexingRunning = IsContentIndexingRunning;
    }

    public bool IsContentIndexingRunning { get; init; }

    public void Deconstruct(out IEnumerable<LanguageBranch> PendingLanguages, out bool IsContentIndexingRunning)
    {
        PendingLanguages = this.PendingLanguages;
        IsContentIndexingRunning = this.IsContentIndexingRunning;
    }

    /// <inheritdoc />
    protected override bool PrintMembers(System.Text.StringBuilder builder)
    {
        // The separator is added only when the base printed members, so ToString gives, for
        // example, { PendingLanguages = ..., IsContentIndexingRunning = True }. Returning true
        // reports that members were written.
        if (base.PrintMembers(builder))
        {
            builder.Append(", ");
        }

        builder.Append($"{nameof(this.IsContentIndexingRunning)} = {this.IsContentIndexingRunning.ToString()}");

        return true;
    }
}
