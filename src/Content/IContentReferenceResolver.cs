/*
 * Contract for expanding content references into related references: their versions, their
 * descendants, and content that references or links to them.
 */
using System;
using System.Collections.Generic;
using EPiServer.DataAbstraction;

namespace Dalnonix.Graph.Cms.Content;

internal interface IContentReferenceResolver
{
    /// <summary>
    /// The single-reference Versions overload is a default member that calls MatchingVersions with
    /// no predicate. Implementers get it unless they override it, and it is callable only through
    /// the interface type.
    /// </summary>
    IEnumerable<IndexableContentReference> Versions(EPiServer.Core.ContentReference contentReference) =>
        MatchingVersions(contentReference);
    IEnumerable<EPiServer.Core.ContentReference> Descendants(EPiServer.Core.ContentReference root);
    /// <summary>
    /// match defaults to null, which is also what the single-reference Versions shortcut passes.
    /// </summary>
    IEnumerable<IndexableContentReference> MatchingVersions(EPiServer.Core.ContentReference contentReference, Predicate<ContentVersion> match = default);
    IEnumerable<IndexableContentReference> Versions(IReadOnlyCollection<EPiServer.Core.ContentReference> contentReferences);
    IEnumerable<IndexableContentReference> VersionsAndReferencingContent(EPiServer.Core.ContentReference contentReference);
    IEnumerable<IndexableContentReference> VersionsAndLinkingContent(EPiServer.Core.ContentReference contentReference);
    IEnumerable<IndexableContentReference> ReferencingContentToDescendants(EPiServer.Core.ContentReference root, ReferencingPropertyTypes propertyType, int maxLevels);
    IEnumerable<IndexableContentReference> ReferencingContent(EPiServer.Core.ContentReference contentReference, ReferencingPropertyTypes propertyType, int maxLevels);
    IEnumerable<IndexableContentReference> ReferencingContent(IEnumerable<EPiServer.Core.ContentReference> contentReferences, ReferencingPropertyTypes propertyType, int maxLevels);
}
