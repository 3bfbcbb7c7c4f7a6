/*
 * Tags each content version with the changeset it belongs to. If the version is an item in a
 * project, it adds "_changesetMetadata" with the project's alias and name plus the content's
 * status and language, and the alias becomes the metadata changeset. Otherwise, a version that is
 * the common draft for its language and variation gets the changeset "default". A version that is
 * neither leaves the metadata changeset unchanged.
 */
using EPiServer.Core;
using EPiServer.DataAbstraction;
using Dalnonix.Graph.Cms.Content.Models;
using Dalnonix.Graph.Cms.Content.Models.GlobalContracts;
using Dalnonix.Graph.Cms.ContentTypes.Models;
using Dalnonix.Graph.Cms.Extensions;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Dalnonix.Graph.Cms.Content.Mapping.Metadata.GlobalContracts;

internal class ChangesetMapper : IContentBaseTypeMapper
{
    private readonly ProjectRepository _projectRepository;
    private readonly IContentVersionRepository _contentVersionRepository;

    public ChangesetMapper(
        ProjectRepository projectRepository,
        IContentVersionRepository contentVersionRepository)
    {
        _projectRepository = projectRepository;
        _contentVersionRepository = contentVersionRepository;
    }

    public bool IsBaseTypeSupported(ContentTypeBase baseType)
        => true;

    public Task MapBaseTypePropertiesAsync(ContentMappingContext mappingContext, IndexedContent indexedContent, CancellationToken cancellationToken)
    {
        IContent content = mappingContext.Content;
        
        // Null content adds nothing and skips the draft lookup.
        if (content == null)
        {
            return Task.CompletedTask;
        }

        ContentReference contentLink = content.ContentLink;

        (ChangesetMetadata changesetMetadata, string changesetKey) = ResolveProject(mappingContext);

        if (changesetMetadata != null)
        {
            indexedContent.Properties.Add("_changesetMetadata", changesetMetadata);
            // A project that is missing or has no alias still yields changeset metadata. In that
            // case the metadata changeset stays unset, and the common-draft check is not made.
            if (!string.IsNullOrEmpty(changesetKey))
            {
                indexedContent.Metadata.Changeset = changesetKey;
            }
        }
        else
        {
            var commonDraftVersion = _contentVersionRepository.LoadCommonDraft(contentLink, content.Language(), content.Variation());

            // The comparison uses the full reference including its version. For example, if 12_340
            // is the common draft and this is 12_341, no changeset is set.
            if (commonDraftVersion != null && commonDraftVersion.ContentLink.Equals(contentLink))
            {
                indexedContent.Metadata.Changeset = "default";
            }
        }

        return Task.CompletedTask;
    }

    private (ChangesetMetadata changesetMetadata, string changesetKey) ResolveProject(ContentMappingContext mappingContext)
    {
        IContent content = mappingContext.Content;

        if (content == null)
        {
            return (ChangesetMetadata: null, ChangesetKey: null);
        }

        // Only the first project item found for the link is used, and any others are ignored.
        var itemId = _projectRepository.GetItems(new[] { content.ContentLink }).FirstOrDefault();

        if (itemId == null)
        {
            return (ChangesetMetadata: null, ChangesetKey: null);
        }

        // Get may return null, in which case the metadata is still built with a null key and name.
        var project = _projectRepository.Get(itemId.ProjectID);

        return (
            new ChangesetMetadata()
            {
                ChangesetKey = project?.Alias,
                ChangesetName = project?.Name,
                Status = content.Status().ToString(),
                Locale = content.Language(),
                TypeName = GlobalContractKeys.ChangesetMetadata.TypeName
            },
            project?.Alias);
    }
}
