/*
 * Builds the ordered key path from the top ancestor down to the item, and finds the parent key
 * used as the container. Ancestors come from AncestorReferencesLoader in asset-aware mode and are
 * each loaded in master language. Asset folders are skipped. A deleted ancestor empties the whole
 * path. The walk stops at the first system-content key or at an ancestor that fails to load.
 */
using System.Collections.Generic;
using System.Linq;
using EPiServer;
using EPiServer.Core;
using EPiServer.Web.Routing;
using Dalnonix.Graph.Cms.Extensions;

namespace Dalnonix.Graph.Cms.Content;

internal class ContentPathResolver
{
    private readonly IContentLoader _contentLoader;
    private readonly AncestorReferencesLoader _ancestorReferencesLoader;

    public ContentPathResolver(IContentLoader contentLoader, AncestorReferencesLoader ancestorReferencesLoader)
    {
        _contentLoader = contentLoader;
        _ancestorReferencesLoader = ancestorReferencesLoader;
    }

    public List<string> ResolvePath(IContent content)
    {
        var path = new List<string>(){content.Key()};

        // Each ancestor is inserted at the front, so the list ends up in reverse of the order
        // returned. For example, if item C's ancestors come back as B then A, the path becomes [A,
        // B, C].
        foreach (var ancestorLink in _ancestorReferencesLoader.GetAncestors(content.ContentLink, AncestorLoaderRule.ContentAssetAware))
        {
            if (!_contentLoader.TryGet(ancestorLink, new LoaderOptions { LanguageLoaderOption.MasterLanguage() }, out IContent ancestor))
            {
                // A failed load cuts the path short but keeps the keys gathered so far.
                break;
            }

            if (ancestor is null)
            {
                break;
            }

            if (ancestor is ContentAssetFolder)
            {
                continue;
            }
            
            if (ancestor.IsDeleted)
            {
                return new List<string>();
            }
            
            if (SystemContent.AllKeys.Contains(ancestor.Key()))
            {
                // containers shouldn't have other types as owners
                path.Insert(0, ancestor.Key());

                break;
            }

            path.Insert(0, ancestor.Key());
        }

        return path;
    }

    public string ResolveContainer(IContent content)
    {
        // Returns null when the parent cannot be loaded or comes back null, so Container may be
        // null.
        if (!_contentLoader.TryGet(content.ParentLink, new LoaderOptions { LanguageLoaderOption.MasterLanguage() }, out IContent parent) || parent is null)
        {
            return null;
        }

        return parent.Key();
    }
}
