/*
 * Builds the reference type that links a CMS content type to content from the graph source. It has
 * a required key, a required url and an item field typed after the target.
 */
using System;
using System.Linq;
using EPiServer.Core;
using EPiServer.DataAbstraction;

namespace Dalnonix.Graph.Cms.ContentTypes.Models;

internal static class PropertySchemas
{
    private const string GraphSourcePrefix = "graph:";

    /// <summary>
    /// Returns the base type name and the ref type name for a given content type key.
    /// </summary>
    public static (string BaseContentType, string RefTypeName) GetGraphReferenceSchemaKey(string contentTypeKey, bool isList)
    {
        // The graph: prefix is stripped ignoring case, so graph:Article and GRAPH:Article both
        // give Article; the list flag then picks ArticleCmsListReference or ArticleCmsReference.
        var baseContentType = contentTypeKey.StartsWith(GraphSourcePrefix, StringComparison.OrdinalIgnoreCase)
            ? contentTypeKey.Substring(GraphSourcePrefix.Length)
            : contentTypeKey;

        var refTypeName = isList ? baseContentType + "CmsListReference" : baseContentType + "CmsReference";
        return (baseContentType, refTypeName);
    }

    public static ContentSchema CreateGraphReferenceSchema(ContentType contentType, bool isList)
    {
        var (contentTypeName, referenceTypeName) = GetGraphReferenceSchemaKey(contentType.Name, isList);

        var typeName = contentType.IsContract ? "I" + contentTypeName : contentTypeName;

        var referenceType = new ContentType
        {
            Name = referenceTypeName,
            Base = ContentTypeBase.Block,
            Description = $"Defines a reference to a {contentTypeName} instance.",
            PropertyDefinitions =
            [
                new () { Name = "key", Type = new () { DataType = PropertyDataType.String }, IndexingType = IndexingType.Queryable, Required = true },
                new () { Name = "url", Type = new () { DataType = PropertyDataType.Block }, ItemTypeReference = new () { Name = "ContentUrl" }, IndexingType = IndexingType.Queryable, Required = true },
                new GraphReferenceProperty(isList ? $"[{typeName}]" : typeName, contentTypeName)
            ]
        };

        return new Models.ContentSchema(referenceType, SchemaType.Property);
    }
}
