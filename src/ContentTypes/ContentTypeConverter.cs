/*
 * Builds the content-type payload sent to the search service from the stored content schemas. Both
 * public methods call one private method. It returns null when indexing is disabled or when no
 * schema passes the indexing evaluator. An unfiltered call also carries the language list and four
 * fixed link definitions, while a filtered call carries only the matching schemas. Property
 * schemas and content schemas are each sorted against the other before the result is returned.
 */
using EPiServer;
using EPiServer.DataAbstraction;
using EPiServer.Sorting.Internal;

using Microsoft.Extensions.Options;

using Dalnonix.Graph.Cms.Configuration;
using Dalnonix.Graph.Cms.ContentTypes.Models;
using Dalnonix.Graph.Cms.Evaluations;
using Dalnonix.Graph.Cms.Json;

using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Dalnonix.Graph.Cms.ContentTypes;

internal class ContentTypeConverter
{
    private readonly ContentSchemaRepository _contentSchemaRepository;
    private readonly IIndexingEvaluator _indexingEvaluator;
    private readonly IContentRepository _contentRepository;
    private readonly ILanguageBranchRepository _languageBranchRepository;
    private readonly ContentGraphCmsOptions _options;

    public ContentTypeConverter(ContentSchemaRepository contentSchemaRepository, IIndexingEvaluator indexingEvaluator, IContentRepository contentRepository, ILanguageBranchRepository languageBranchRepository, IOptions<ContentGraphCmsOptions> options)
    {
        _contentSchemaRepository = contentSchemaRepository;
        _indexingEvaluator = indexingEvaluator;
        _contentRepository = contentRepository;
        _languageBranchRepository = languageBranchRepository;
        _options = options.Value;
    }

    /// <summary>
    /// The expression body creates a new array on every read, so a caller that changes it affects
    /// no other caller.
    /// </summary>
    public static string[] SearchableBaseFields => ["name"];

    public ContentTypeSerializeResult ConvertAllContentTypes()
    {
        return ConvertContentTypes(ContentTypeFilter.NoFilter);
    }

    public ContentTypeSerializeResult ConvertContentTypes(IEnumerable<string> contentTypes)
    {
        return ConvertContentTypes(ContentTypeFilter.Create(contentTypes));
    }

    private ContentTypeSerializeResult ConvertContentTypes(ContentTypeFilter contentTypeFilter)
    {
        // With indexing off, both public methods return null rather than an empty result, so
        // callers must handle null.
        if (!_options.IndexingEnabled)
        {
            return null;
        }


        // Make the list contain all possible language combinations
        var languages = _contentRepository.ListLanguageBranches().Where(x => !CultureInfo.InvariantCulture.Equals(x)).Select(x => x.Name).ToHashSet();
        // Adds the culture names of enabled branches that have a fallback culture; the HashSet
        // drops duplicates, so "en" returned by both sources appears once.
        var fallbackCultures = _languageBranchRepository.ListEnabled().Where(x => x.FallbackCulture is not null).Select(x => x.Culture.Name);
        languages.UnionWith(fallbackCultures);

        // Only the NoFilter instance gets Languages and Links. DEFAULT and ITEMS link
        // _metadata.key to _metadata.container, ASSETS links key to _metadata.owner, and PATH
        // links _metadata.path back to key.
        var results = (contentTypeFilter == ContentTypeFilter.NoFilter) ? new ContentTypeSerializeResult()
        {
            Languages = languages.ToArray(),
            Links = new Dictionary<string, ContentLinkSchema>
            {
                {
                     "DEFAULT", new ContentLinkSchema
                     {
                           From = "_metadata.key",
                           To = "_metadata.container",
                     }
                },
                {
                     "ITEMS", new ContentLinkSchema
                     {
                           From = "_metadata.key",
                           To = "_metadata.container",
                     }
                },
                {
                     "ASSETS", new ContentLinkSchema
                     {
                           From = "_metadata.key",
                           To = "_metadata.owner"
                     }
                },
                {
                     "PATH", new ContentLinkSchema
                     {
                           From = "_metadata.path",
                           To = "_metadata.key",
                     }
                }
            }
        } : new ContentTypeSerializeResult();

        foreach (var contentSchema in _contentSchemaRepository.List(contentTypeFilter))
        {
            // Schemas the evaluator rejects are left out of the result entirely, including from
            // the emptiness check below.
            if (_indexingEvaluator.CanSyncContentSchema(contentSchema))
            {
                results.AddSchema(contentSchema);
            }
        }

        // ContentTypes may still be null when nothing was added, so null and empty both count as
        // no schemas, and null is returned even for an unfiltered call.
        if ((results.ContentTypes?.Count ?? 0) == 0)
        {
            // No content available for now.
            return null;
        }

        // Each list is wrapped with the other list as context and sorted. Property types go first,
        // so content types are sorted against the newly ordered property list; the null fallbacks
        // let an empty side pass without throwing.
        results.PropertyTypes = (results.PropertyTypes ?? []).Select(p => new SortableContentSchema(p, results.ContentTypes)).Sort(false).Select(s => s.Schema).ToList();
        results.ContentTypes = results.ContentTypes.Select(p => new SortableContentSchema(p, results.PropertyTypes ?? [])).Sort(false).Select(s => s.Schema).ToList();

        return results;
    }
}
