/*
 * Holds extra graph property definitions for a content schema, keyed by property name regardless
 * of case.
 */
using Dalnonix.Graph.Cms.ContentTypes.Models;

namespace Dalnonix.Graph.Cms.ContentTypes
{
    internal class ContentSchemaExtension
    {
        public IDictionary<string, GraphPropertyDefinition> AdditionalProperties { get; } = new Dictionary<string, GraphPropertyDefinition>(StringComparer.OrdinalIgnoreCase);
    }
}
