/*
 * Lets an implementation choose the content types it handles and add extra properties to their
 * schema extension for a graph content type.
 */
using EPiServer.DataAbstraction;
using Dalnonix.Graph.Cms.ContentTypes.Models;

namespace Dalnonix.Graph.Cms.ContentTypes
{
    internal interface IContentSchemaExtender
    {
        bool IsContentTypeSupported(ContentType contentType);

        void ConfigureSchemaExtension(ContentSchemaExtension schemaExtension, GraphContentTypeDefinition graphContentType);
    }
}
