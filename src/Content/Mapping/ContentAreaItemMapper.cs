/*
 * Turns one content-area item into an indexed component holding metadata and mapped properties.
 * The item's source is either a content reference, which is loaded with language fallback, or an
 * inline block stored in the item itself. Before expanding, the item is dropped if the stack depth
 * or page-expansion limit is reached, if it is personalized, circular, missing or expired, or if
 * its content type is unknown. For a referenced item, the reference is pushed onto the shared
 * stack while its properties are mapped recursively, and it is popped afterwards. The stack is how
 * circular references are detected. Missing items are logged, and when a synchronization job is
 * running they are also recorded as warnings.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using EPiServer.Core;
using EPiServer.Core.Html.StringParsing;
using EPiServer.DataAbstraction;
using EPiServer.SpecializedProperties;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Dalnonix.Graph.Cms.Configuration;
using Dalnonix.Graph.Cms.Conventions;
using Dalnonix.Graph.Cms.ContentTypes;
using Dalnonix.Graph.Cms.Content.Models;
using Dalnonix.Graph.Cms.Content.Mapping.Metadata.GlobalContracts;
using Dalnonix.Graph.Cms.Extensions;
using Dalnonix.Graph.Cms.Job.ContentSynchronization;

namespace Dalnonix.Graph.Cms.Content.Mapping;

internal class ContentAreaItemMapper : PropertyMapper<PropertyContentAreaItem, IndexedComponent>, ISystemPropertyMapper
{
    private readonly MappedContentTypeRepository _contentTypeRepository;
    private readonly FallbackAwareContentItemLoader _contentLoader;
    private readonly ContentPathResolver _contentPathResolver;
    private readonly PublicUrlResolver _publicUrlResolver;
    private readonly AclResolver _aclResolver;
    private readonly ContentTypeBaseSchemaResolver _contentTypeBaseSchemaResolver;
    private readonly DefaultValueMapper _defaultValueMapper;
    private readonly ConventionComputedFieldMapper _conventionComputedFieldMapper;
    private readonly GlobalContractsMapper _globalContractsMapper;
    private readonly CustomPropertyFilter _propertyFilter;
    /// <summary>
    /// Gives access to the running synchronization job, if there is one, so that missing
    /// dependencies can be recorded as warnings.
    /// </summary>
    private readonly IGraphSynchronizationContextAccessor _contextAccessor;
    private readonly IOptions<GraphCmsOptions> _options;
    private readonly ILogger<ContentAreaItemMapper> _logger;

    public ContentAreaItemMapper(
        MappedContentTypeRepository contentTypeRepository,
        FallbackAwareContentItemLoader contentLoader,
        ContentPathResolver contentPathResolver,
        PublicUrlResolver publicUrlResolver,
        AclResolver aclResolver,
        ContentTypeBaseSchemaResolver contentTypeBaseSchemaResolver,
        DefaultValueMapper defaultValueMapper,
        ConventionComputedFieldMapper conventionComputedFieldMapper,
        GlobalContractsMapper globalContractsMapper,
        CustomPropertyFilter propertyFilter,
        IGraphSynchronizationContextAccessor contextAccessor,
        IOptions<GraphCmsOptions> options,
        ILogger<ContentAreaItemMapper> logger)
    {
        this._contentTypeRepository = contentTypeRepository;
        this._contentLoader = contentLoader;
        this._contentPathResolver = contentPathResolver;
        this._publicUrlResolver = publicUrlResolver;
        this._aclResolver = aclResolver;
        this._contentTypeBaseSchemaResolver = contentTypeBaseSchemaResolver;
        this._defaultValueMapper = defaultValueMapper;
        this._conventionComputedFieldMapper = conventionComputedFieldMapper;
        this._globalContractsMapper = globalContractsMapper;
        this._propertyFilter = propertyFilter;
        this._contextAccessor = contextAccessor;
        this._options = options;
        this._logger = logger;
    }

    /// <summary>
    /// Returns null for every item that is skipped, so an owning list mapper drops it from its
    /// results.
    /// </summary>
    public override async Task<IndexedComponent?> MapToModelAsync(PropertyContentAreaItem propertyData, PropertyMappingContext mappingContext, CancellationToken cancellationToken)
    {
        if (propertyData.Value is not ContentAreaItem { } contentAreaItem)
        {
            return null;
        }

        var contentLink = contentAreaItem.ContentLink ?? ContentReference.EmptyReference;

        // The comparison is strict. With a limit of 2, stack depths 0, 1 and 2 still expand, and a
        // depth of 3 returns null.
        if (mappingContext.CurrentStack.Count > this._options.Value.MaxLevelsOfExpandingContent)
        {
            this._logger.MaxLevelsOfExpandingReached(mappingContext.Key, mappingContext.CurrentContent.GetPublicReference(), this._options.Value.MaxLevelsOfExpandingContent);
            return null;
        }

        // This check uses >=. With a page limit of 1, a count of 0 proceeds and a count of 1
        // stops. The count grows only when the properties of an expanded page are mapped.
        if (mappingContext.NumberOfExpandedPages >= this._options.Value.MaxLevelsOfExpandingPages)
        {
            this._logger.MaxLevelsOfExpandingPagesReached(mappingContext.Key, mappingContext.CurrentContent.GetPublicReference(), this._options.Value.MaxLevelsOfExpandingPages);
            return null;
        }

        // Any non-empty role list marks the item as personalized, and the whole item is left out
        // of the index.
        if (contentAreaItem.AllowedRoles is not null && contentAreaItem.AllowedRoles.Any())
        {
            this._logger.FilteredPersonalizedItem(contentAreaItem.AllowedRoles, mappingContext.Key, new PublicContentReference(contentAreaItem.ContentGuid));
            return null;
        }

        // A non-empty link means the item references stored content. Otherwise only the inline
        // block carried by the item can be used.
        var pushedContentReference = contentLink != ContentReference.EmptyReference;
        var inlineBlockData = contentAreaItem.InlineBlock;

        // An inline block's name comes from its render settings. If none is there, the content
        // type name is used when the metadata is built.
        var inlineBlockName = contentAreaItem.RenderSettings.TryGetValue("data-inlineblockname", out var renderedInlineBlockName)
            ? renderedInlineBlockName?.ToString()
            : string.Empty;

        // Check to see if this value is pointing to actual content
        if (pushedContentReference)
        {
            // Loading happens before the cycle check. In the circular case, the loaded item only
            // supplies the reference that is logged, or Empty if it was not found.
            var linkedContent = await this._contentLoader.LoadWithFallbackAsync(contentLink, mappingContext.Language, cancellationToken);

            // Versions are ignored, so a reference to another version of content already on the
            // stack still counts as a cycle.
            if (mappingContext.CurrentStack.Contains(contentLink, ContentReferenceComparer.IgnoreVersion))
            {
                this._logger.CircularDependencyDetected(mappingContext.Key, linkedContent?.GetPublicReference() ?? PublicContentReference.Empty);
                return null;
            }

            if (linkedContent is null)
            {
                this.AddMissingDependencyWarning(mappingContext, contentAreaItem.ContentGuid);
                return null;
            }

            // Only an expiry time already in the past drops the item. Content with no expiry
            // continues.
            if (linkedContent.Expired() is { } expired && expired < DateTimeOffset.Now)
            {
                this._logger.ContentIsExpired(linkedContent.Key());
                return null;
            }

            // Loaded content replaces the inline block and its name, so every later step treats
            // both sources the same way.
            inlineBlockData = linkedContent;
            inlineBlockName = linkedContent.Name;
        }

        // Reached when the item has neither a link nor an inline block.
        if (inlineBlockData is null)
        {
            this.AddMissingDependencyWarning(mappingContext, contentAreaItem.ContentGuid);
            return null;
        }

        var inlineBlockType = this._contentTypeRepository.Get(inlineBlockData.ContentTypeID, false);

        if (inlineBlockType is null)
        {
            // An unknown content type drops the item without a sync warning, and the log entry is
            // written only when Information level is enabled.
            if (this._logger.IsEnabled(LogLevel.Information))
            {
                this._logger.MissingContentType(mappingContext.Key, new PublicContentReference(contentAreaItem.ContentGuid), inlineBlockData.ContentTypeID, mappingContext.CurrentContent.Key());
            }
            return null;
        }

        // The push comes after every early return, so the skipped paths leave the stack unchanged
        // and need no pop.
        if (pushedContentReference)
        {
            mappingContext.CurrentStack.Push(contentLink);
        }

        var contentTypes = this._contentTypeBaseSchemaResolver.ResolveBaseSchemas(inlineBlockType.Base);
        var inlineBlockContent = new IndexedComponent
        {
            Metadata = new ItemMetadataProperties(string.IsNullOrEmpty(inlineBlockName) ? inlineBlockType.Name : inlineBlockName, [inlineBlockType.Name, .. inlineBlockType.Contracts.Select(c => c.Name), .. contentTypes])
        };

        // An inline block takes its metadata from the content being mapped, which holds the area.
        // Only referenced items use their own content.
        var content = pushedContentReference ? (IContent)inlineBlockData : mappingContext.CurrentContent;

        var additionalProperties = inlineBlockContent.Metadata.AdditionalProperties;

        // Key, version, URL, path, container, ACL and locale metadata are added only for
        // referenced content, and only when the context asks for instance metadata.
        if (pushedContentReference)
        {
            await this._globalContractsMapper.MapInstanceMetadataAsync(content, inlineBlockContent, cancellationToken);

            if (mappingContext.IncludeInstanceMetadata)
            {
                await this.AddInstanceMetadataAsync(content, additionalProperties, mappingContext, cancellationToken);
            }
        }
        else
        {
            this._globalContractsMapper.MapMetadata(content, inlineBlockContent);
        }

        AddCommonMetadata(content, additionalProperties);

        // The display option chosen in the editor is copied from the render settings only when it
        // is present.
        if (contentAreaItem.RenderSettings.TryGetValue(ContentFragment.ContentDisplayOptionAttributeName, out var displayOption))
        {
            additionalProperties.Add(PropertyKeyMapper.MapMetaDataPropertyKey("displayOption"), displayOption);
        }

        foreach (var (prop, propType) in this._propertyFilter.GetProperties(inlineBlockData, inlineBlockType))
        {
            cancellationToken.ThrowIfCancellationRequested();

            string propertyKey;
            // Content areas on an expanded page are not expanded further. Their key is still
            // added, with a null value.
            if (inlineBlockData is PageData && propType.Type.DefinitionType.IsAssignableTo(typeof(PropertyContentArea)))
            {
                propertyKey = PropertyKeyMapper.MapToIndexingFormat(propType, false);
                inlineBlockContent.Properties.Add(propertyKey, null);
                continue;
            }

            var propertyValueMapper = mappingContext.PropertyValueMapper.Resolve(propType);

            propertyKey = PropertyKeyMapper.MapToIndexingFormat(propType, false);

            // The same stack instance is passed down so nested items see this push. When this item
            // is a page, the page count rises by one for its properties. For example, a page found
            // while the count is 0 maps its own areas with a count of 1.
            var value = await propertyValueMapper.MapToModelAsync(prop!, mappingContext with
            {
                CurrentProperty = propType,
                Key = $"{mappingContext.Key}.{prop.Name}({inlineBlockType.Name})",
                CurrentStack = mappingContext.CurrentStack,
                NumberOfExpandedPages = mappingContext.NumberOfExpandedPages + (inlineBlockData is PageData ? 1 : 0),
            }, cancellationToken);

            inlineBlockContent.Properties.Add(propertyKey, value);
        }

        await this._conventionComputedFieldMapper.MapComputedFieldsAsync(inlineBlockData, inlineBlockType, content, mappingContext.Language, inlineBlockContent.Properties, cancellationToken: cancellationToken);

        // Runs after the computed fields, so it sees every key added by the property loop and by
        // the computed-field mapping.
        this._defaultValueMapper.EnsureRequiredProperties(inlineBlockType, inlineBlockContent.Properties);

        if (pushedContentReference)
        {
            // The pop restores the stack for sibling items, which can then reference the same
            // content again without being treated as circular.
            _ = mappingContext.CurrentStack?.TryPop(out _);
        }

        return inlineBlockContent;
    }

    /// <summary>
    /// Every key except "_rbac" passes through MapMetaDataPropertyKey.
    /// </summary>
    private async Task AddInstanceMetadataAsync(IContent content, Dictionary<string, object> metadata, PropertyMappingContext mappingContext, CancellationToken cancellationToken)
    {
        metadata.Add(PropertyKeyMapper.MapMetaDataPropertyKey("key"), content.Key());

        var contentLink = content.ContentLink;

        if (content is IVersionable { Version: var version })
        {
            metadata.Add(PropertyKeyMapper.MapMetaDataPropertyKey("version"), version.ToString(CultureInfo.InvariantCulture));

            // The link is rebuilt with the content's own version, so the public URL is resolved
            // for the exact version being indexed.
            contentLink = new ContentReference(contentLink.ID, version, contentLink.ProviderName);
        }

        var publicUrl = await this._publicUrlResolver.ResolveAsync(contentLink, mappingContext, cancellationToken);

        metadata.Add(PropertyKeyMapper.MapMetaDataPropertyKey("container"), this._contentPathResolver.ResolveContainer(content));
        metadata.Add(PropertyKeyMapper.MapMetaDataPropertyKey("path"), this._contentPathResolver.ResolvePath(content));
        metadata.Add(PropertyKeyMapper.MapMetaDataPropertyKey("url"), publicUrl.ToSystemContentUrl());
        metadata.Add("_rbac", this._aclResolver.Resolve(content));

        if (content is ILocalizable localizable)
        {
            // Lists the culture names of every language the content exists in.
            metadata.Add(PropertyKeyMapper.MapMetaDataPropertyKey("locales"), localizable.ExistingLanguages.Select(c => c.Name));
        }

        var expired = content.Expired();

        // Expiry is added only when the content has one. Published is handled the same way in the
        // common metadata.
        if (expired.HasValue)
        {
            metadata.Add(PropertyKeyMapper.MapMetaDataPropertyKey("expired"), expired);
        }
    }

    /// <summary>
    /// Added for both inline and referenced items. For inline blocks, these values describe the
    /// content that holds the area.
    /// </summary>
    private static void AddCommonMetadata(IContent content, Dictionary<string, object> metadata)
    {
        metadata.Add(PropertyKeyMapper.MapMetaDataPropertyKey("status"), content.Status());
        metadata.Add(PropertyKeyMapper.MapMetaDataPropertyKey("lastModified"), content.LastModified());
        metadata.Add(PropertyKeyMapper.MapMetaDataPropertyKey("lastModifiedBy"), content.LastModifiedBy());
        metadata.Add(PropertyKeyMapper.MapMetaDataPropertyKey("created"), content.Created());
        metadata.Add(PropertyKeyMapper.MapMetaDataPropertyKey("createdBy"), content.CreatedBy());
        metadata.Add(PropertyKeyMapper.MapMetaDataPropertyKey("locale"), content.Language());

        var published = content.Published();

        if (published.HasValue)
        {
            metadata.Add(PropertyKeyMapper.MapMetaDataPropertyKey("published"), published);
        }
    }

    private void AddMissingDependencyWarning(PropertyMappingContext mappingContext, Guid contentGuid)
    {
        // An empty GUID produces no log entry and no warning.
        if (contentGuid == Guid.Empty)
        {
            return;
        }

        var dependency = new PublicContentReference(contentGuid);

        this._logger.MissingDependency(mappingContext.Key, mappingContext.Language, dependency, mappingContext.CurrentContent.Key());

        // The warning is recorded against the current content's reference without language or
        // version, and only when a job context exists.
        this._contextAccessor
            .JobContext()?
            .AddContentWarning(mappingContext.CurrentContent.GetPublicReference(ignoreLocale: true, ignoreVersion: true), GraphSynchronizationErrorType.Warning,
            $"content area '{mappingContext.Key}' could not load '{dependency}'");
    }
}
