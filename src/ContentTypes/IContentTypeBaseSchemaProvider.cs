/*
 * Supplies the base and abstract schemas tied to a CMS content base type, and reports which base
 * types an implementation handles.
 */
using EPiServer.DataAbstraction;
using Dalnonix.Graph.Cms.ContentTypes.Models;
using System.Collections.Generic;

namespace Dalnonix.Graph.Cms.ContentTypes;

internal interface IContentTypeBaseSchemaProvider
{
    /// <summary>
    /// The base type is nullable, so each implementation answers the null case itself.
    /// </summary>
    bool IsBaseTypeSupported(ContentTypeBase? baseType);

    /// <summary>
    /// Gets the content base type schemas for a given content type base type.
    /// </summary>
    IEnumerable<ContentSchema> GetBaseSchemas(ContentTypeBase? baseType);

    /// <summary>
    /// Gets the abstract schemas for a given implementation 
    /// of this content base type.
    /// </summary>
    IEnumerable<ContentSchema> GetAbstractSchemas();
}
