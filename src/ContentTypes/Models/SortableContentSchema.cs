/*
 * Wraps one ContentSchema as a named dependency so the EPiServer sorting helpers can place each
 * schema after the types it relies on. Dependencies takes each property's RawType, maps the known
 * interface names to their concrete type names and drops the scalar and special types. It also
 * drops any type whose name matches one of the schemas passed in, then adds the schema's own
 * ContentType entries. Nothing is cached, so each read of Dependencies recomputes the list from
 * the current Schema.
 */
using Dalnonix.Graph.Cms.ContentTypes.Models;
using EPiServer.DataAnnotations;
using EPiServer.Sorting.Internal;
using Dalnonix.Graph.Cms.Content.Models;

namespace Dalnonix.Graph.Cms.ContentTypes.Models;

/// <summary>
/// Represents the schema for a sortable content type
/// </summary>
/// <param name="schema">The content schema</param>
/// <param name="contentTypes">The collection of all other known content schemas</param>
internal class SortableContentSchema(ContentSchema schema, IEnumerable<ContentSchema> contentTypes) : INamedDependency
{
    /// <summary>
    /// Select is deferred, so the contentTypes sequence is enumerated again on every Contains
    /// check, and Contains on it compares names case-sensitively.
    /// </summary>
    private IEnumerable<string>? _contentTypes = contentTypes.Select(c => c.Name);

    public string Name => Schema.Name;

    public ContentSchema Schema { get; } = schema;

    public IEnumerable<string> Dependencies
    {
        get
        {
            if (Schema.Properties is not null)
            {
                // For example, a String property is dropped, and a property typed with the
                // component interface name becomes the component type name; it stays only if no
                // passed schema has that name.
                var propertyTypes = Schema.Properties
                    .Select(p => p.Value.RawType)
                    .Select(TranslateExpectedInterfaces)
                    .Where(p => !NoneDependentPropertyTypes.Contains(p) && !_contentTypes.Contains(p));

                // Union removes repeats with the default case-sensitive comparer, so the schema's
                // ContentType names appear once even when a property type duplicates them.
                return propertyTypes.Union(Schema.ContentType);
            }

            // A schema with no properties depends only on its ContentType names.
            return Schema.ContentType;
        }
    }

    /// <summary>
    /// Interface names are matched ignoring case and replaced by the matching type name, so a
    /// property typed by an interface depends on the concrete type; every other name passes through
    /// unchanged.
    /// </summary>
    private string TranslateExpectedInterfaces(string property) => property switch
    {
        var p when p.Equals(ContentKeys.Component.InterfaceName, StringComparison.OrdinalIgnoreCase) => ContentKeys.Component.TypeName,
        var p when p.Equals(ContentKeys.Content.InterfaceName, StringComparison.OrdinalIgnoreCase) => ContentKeys.Content.TypeName,
        var p when p.Equals(CompositionSchemas.CompositionNodeKey.InterfaceName, StringComparison.OrdinalIgnoreCase) => CompositionSchemas.CompositionNodeKey.TypeName,
        var p when p.Equals(MetadataSchemas.ContentMetadataKey.InterfaceName, StringComparison.OrdinalIgnoreCase) => MetadataSchemas.ContentMetadataKey.TypeName,
        var p when p.Equals(MetadataSchemas.ItemMetadataKey.InterfaceName, StringComparison.OrdinalIgnoreCase) => MetadataSchemas.ItemMetadataKey.TypeName,
        var p when p.Equals(MetadataSchemas.MediaMetadataKey.InterfaceName, StringComparison.OrdinalIgnoreCase) => MetadataSchemas.MediaMetadataKey.TypeName,
        var p when p.Equals(MetadataSchemas.InstanceMetadataKey.InterfaceName, StringComparison.OrdinalIgnoreCase) => MetadataSchemas.InstanceMetadataKey.TypeName,
        _ => property
    };


    /// <summary>
    /// Read inside the Where lambda, so a new set is built for each property checked; names match
    /// ignoring case.
    /// </summary>
    private HashSet<string> NoneDependentPropertyTypes => new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        PropertyTypes.GraphQLBoolean,
        PropertyTypes.GraphQLString,
        PropertyTypes.GraphQLJson,
        PropertyTypes.GraphQLFloat,
        PropertyTypes.GraphQLInt,
        PropertyTypes.GraphQLDateTime,
        PropertyTypes.Link,
        PropertyTypes.ContentReference,
        PropertyTypes.GraphReference,
        PropertyTypes.ContentUrl,
        PropertyTypes.RichText,
        PropertyTypes.SearchableRichText,
        PropertyTypes.SearchableRichText,
    };
}
