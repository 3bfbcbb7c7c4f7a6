/*
 * Turns one content item, together with its content type and optional fallback language, into an
 * IndexedContent document. It first builds the metadata: type names, language, GUID, version,
 * dates, owner, container, path and sort order. It then attaches the ACL and lets the feature
 * mapper add its properties. Next it writes each filtered property value under its indexing key
 * and runs the base-type and computed-field mappers. The default step runs last, after every
 * mapper has written into the shared document.Properties dictionary.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using EPiServer.Core;
using EPiServer.DataAbstraction;
using Dalnonix.Graph.Cms.Content.Mapping;
using Dalnonix.Graph.Cms.Content.Mapping.Metadata;
using Dalnonix.Graph.Cms.Content.Models;
using Dalnonix.Graph.Cms.ContentTypes;
using Dalnonix.Graph.Cms.Conventions;
using Dalnonix.Graph.Cms.Extensions;

namespace Dalnonix.Graph.Cms.Content;

internal class ContentMapper
{
    private readonly PropertyValueMapper _propertyValueMapper;
    private readonly ContentFeatureMapper _contentFeatureMapper;
    private readonly ContentBaseTypeMapper _contentBaseTypeMapper;
    private readonly ConventionComputedFieldMapper _conventionComputedFieldMapper;
    private readonly AclResolver _aclResolver;
    private readonly DefaultValueMapper _defaultValueMapper;
    private readonly ContentPathResolver _contentPathResolver;
    private readonly ContentAssetHelper _contentAssetHelper;
    private readonly ContentTypeBaseSchemaResolver _contentTypeBaseSchemaResolver;
    private readonly CustomPropertyFilter _propertyFilter;

    public ContentMapper(
        PropertyValueMapper propertyValueMapper,
        ContentFeatureMapper contentFeatureMapper,
        ContentBaseTypeMapper contentBaseTypeMapper,
        ConventionComputedFieldMapper conventionComputedFieldMapper,
        AclResolver aclResolver,
        DefaultValueMapper defaultValueMapper,
        ContentPathResolver contentPathResolver,
        ContentAssetHelper contentAssetHelper,
        ContentTypeBaseSchemaResolver contentTypeBaseSchemaResolver,
        CustomPropertyFilter propertyFilter)
    {
        _propertyValueMapper = propertyValueMapper;
        _contentFeatureMapper = contentFeatureMapper;
        _contentBaseTypeMapper = contentBaseTypeMapper;
        _conventionComputedFieldMapper = conventionComputedFieldMapper;
        _aclResolver = aclResolver;
        _defaultValueMapper = defaultValueMapper;
        _contentPathResolver = contentPathResolver;
        _contentAssetHelper = contentAssetHelper;
        _contentTypeBaseSchemaResolver = contentTypeBaseSchemaResolver;
        _propertyFilter = propertyFilter;
    }

    public async Task<IndexedContent> MapAsync(ContentMappingContext mappingContext, CancellationToken cancellationToken)
    {
        var (contentType, content, _) = mappingContext;

        // Schema names are ordered as the concrete type name, then each contract name, then the
        // base schemas resolved from the type's base. For example, a type "ArticlePage" with
        // contract "ISearchable" yields ["ArticlePage", "ISearchable", base schemas...].
        var metadataProperties = new MetadataProperties(contentType.Base, new[] { contentType.Name }
                .Concat(contentType.Contracts.Select(c => c.Name))
                .Concat(_contentTypeBaseSchemaResolver.ResolveBaseSchemas(mappingContext.ContentType.Base)).ToArray(),
            locale: mappingContext.Content.Language(),
            contentGuid: content.ContentGuid,
            version: content.ContentLink.WorkID)
        {
            // Version is the WorkID formatted with the invariant culture, so 42 always becomes
            // "42" whatever the server's culture.
            Version = content.ContentLink.WorkID.ToString(CultureInfo.InvariantCulture),
            DisplayName = content.Name,
            Published = content.Published(),
            Expired = content.Expired(),
            Status = content.Status(),
            LastModified = content.LastModified(),
            LastModifiedBy = content.LastModifiedBy(),
            Created = content.Created(),
            CreatedBy = content.CreatedBy(),
            Owner = _contentAssetHelper.GetAssetOwner(content.ContentLink)?.Key(),
            Container = _contentPathResolver.ResolveContainer(content),
            Path = _contentPathResolver.ResolvePath(content),
            RouteSegment = content.RouteSegment(),
            FallbackForLocale = mappingContext.FallbackForLanguage,
            SortOrder = GetSortOrder(mappingContext),
            Variation = content.Variation(),
        };

        // The document is keyed by the full ContentLink, while the metadata id is the content
        // GUID.
        var document = new IndexedContent(mappingContext.Content.ContentLink, metadataProperties)
        {
            Acl = _aclResolver.Resolve(mappingContext.Content)
        };
        _contentFeatureMapper.MapFeatureProperties(mappingContext, document);

        foreach (var (property, propertyDefinition) in _propertyFilter.GetProperties(content, contentType))
        {
            var key = PropertyKeyMapper.MapToIndexingFormat(propertyDefinition, false);

            // The assignment uses the indexer, so it replaces any value already stored under the
            // same key. Values are mapped in the fallback language when one is given, otherwise in
            // the item's own language. For example, an "en" item indexed as a fallback for "sv" is
            // mapped with "sv".
            document.Properties[key] = await _propertyValueMapper.MapAsync(
                content,
                property,
                propertyDefinition,
                mappingContext.FallbackForLanguage ?? content.Language(),
                cancellationToken);
        }

        await _contentBaseTypeMapper.MapBaseTypePropertiesAsync(mappingContext, document, cancellationToken);

        await _conventionComputedFieldMapper.MapComputedFieldsAsync(
            content,
            contentType,
            content,
            mappingContext.FallbackForLanguage ?? content.Language(),
            document.Properties,
            cancellationToken);

        // Sets default value for missing properties
        _defaultValueMapper.EnsureRequiredProperties(contentType, document.Properties);

        return document;
    }

    /// <summary>
    /// Reads PagePeerOrder through the IContentData property bag. If the property is missing or its
    /// value is not an int, the result is 10000. For example, a peer order of 100 gives 100, while
    /// content without that property gives 10000.
    /// </summary>
    private static int GetSortOrder(ContentMappingContext mappingContext)
    {
        return mappingContext.Content
            .Property.Get("PagePeerOrder")?.Value is int peerOrder
                ? peerOrder
                : 10000;
    }
}
