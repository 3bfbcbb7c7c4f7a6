/*
 * Public contract for one CMS content base type. It names the base type it handles and its model
 * type, supplies the schema definition and component definitions for the index, and fills a
 * content builder from a mapping context. The schema getters are synchronous, while building
 * content is async and takes a cancellation token.
 */
using EPiServer.DataAbstraction;
using Dalnonix.Graph.Cms.Content;
using Dalnonix.Graph.Cms.ContentTypes.Models;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Dalnonix.Graph.Cms.ContentTypes;

public interface IContentTypeBaseProvider
{
    /// <summary>
    /// Gets the ContentTypeBase base this content provider handles.
    /// </summary>
    /// <value>The ContentTypeBase this provider handles.</value>
    ContentTypeBase Handles { get; }

    /// <summary>
    /// Gets the base content model type.
    /// </summary>
    /// <value>The base content model type.</value>
    Type BaseContentModelType { get; }

    /// <summary>
    /// Gets the content schema definition.
    /// </summary>
    /// <returns>The content schema definition.</returns>
    GraphContentTypeDefinition GetContentTypeDefinition();

    /// <summary>
    /// Gets the component content schema definitions.
    /// </summary>
    /// <returns>A collection of component content schema definitions.</returns>
    IEnumerable<GraphComponentDefinition> GetComponentDefinitions();

    /// <summary>
    /// Writes into the supplied builder rather than returning a value, so the caller owns and reads
    /// the builder afterwards.
    /// </summary>
    Task BuildContentAsync(ContentBuilder builder, ContentMappingContext mappingContext, CancellationToken cancellationToken);
}
