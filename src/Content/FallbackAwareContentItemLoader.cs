/*
 * LoadWithFallbackAsync runs the synchronous lookup in TryGetContent. Only when that finds content
 * does it pass the single item to the content binder and return the bound result; otherwise it
 * returns null. TryGetContent tries one path after another and stops at the first success, and
 * every load in it uses the disconnected binding option, leaving binding to that one call.
 */
using EPiServer;
using EPiServer.ContentBindings;
using EPiServer.Core;
using System.Globalization;

namespace Dalnonix.Graph.Cms.Content;

/// <summary>
/// Loads content for sizing: a specific version (WorkID) directly, otherwise in the requested
/// locale with language fallback, and as a last resort the most recently saved version in that
/// language. The loaded content is then bound before it is returned.
/// </summary>
internal class FallbackAwareContentItemLoader
{
    private IContentLoader _contentLoader;
    private IContentBinder _contentBinder;
    private IContentVersionRepository _contentVersionRepository;

    public FallbackAwareContentItemLoader(IContentLoader contentLoader, IContentBinder contentBinder, IContentVersionRepository contentVersionRepository)
    {
        _contentLoader = contentLoader;
        _contentBinder = contentBinder;
        _contentVersionRepository = contentVersionRepository;

    }

    public async Task<IContent> LoadWithFallbackAsync(ContentReference contentReference, string locale, CancellationToken cancellationToken)
    {
        if (TryGetContent(contentReference, locale, out var localizedContent))
        {
            return (await _contentBinder.BindAsync([localizedContent], cancellationToken)).FirstOrDefault();
        }
        return null;
    }

    private bool TryGetContent(ContentReference reference, string locale, out IContent content)
    {
        content = null;

        // A null or empty reference yields no content and makes no load call.
        if (ContentReference.IsNullOrEmpty(reference))
        {
            // e.g. a property holding a ContentReference that isn't set
            return false;
        }

        // specific version: the exact version is what's being pushed
        if (reference.WorkID != 0)
        {
            // A versioned reference is loaded as is, with no language option, and its result is
            // final: no fallback is tried.
            return _contentLoader.TryGet(reference, new LoaderOptions { BindingLoaderOption.Disconnected() }, out content);
        }

        // resolve the target language, invariant culture when no locale is given
        var requestedCulture = string.IsNullOrEmpty(locale) ? CultureInfo.InvariantCulture : CultureInfo.GetCultureInfo(locale);

        // load with language fallback for the requested culture
        if (_contentLoader.TryGet(reference, new LoaderOptions { LanguageLoaderOption.Fallback(requestedCulture), BindingLoaderOption.Disconnected() }, out content))
        {
            return true;
        }

        // not directly loadable in that culture: take the most recently saved version
        // in that language without a variation and load it by its version reference.
        var bestVersion = _contentVersionRepository.List(reference, requestedCulture.Name)
            .Where(v => string.IsNullOrEmpty(v.Variation))
            .OrderByDescending(v => v.Saved)
            .FirstOrDefault();

        // Null when no version in that language lacks a variation. The version found is loaded by
        // its own versioned reference, without language options.
        return bestVersion is not null && _contentLoader.TryGet(bestVersion.ContentLink, new LoaderOptions { BindingLoaderOption.Disconnected() }, out content);
    }
}
