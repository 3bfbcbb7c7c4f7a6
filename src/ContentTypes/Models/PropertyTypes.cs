/*
 * Defines the type names used to describe content for the query index, and the name sets that
 * other code checks against. Each set property builds a new HashSet on every read, so callers
 * can't share or change a stored copy. ReservedPropertyTypes and BuiltInContentComponentProperties
 * match names ignoring case. GetComponentPropertyType uses the component set to choose between a
 * suffixed name and a Pascal-cased one.
 */
using EPiServer.DataAnnotations;
using Dalnonix.Graph.Cms.Extensions;

namespace Dalnonix.Graph.Cms.ContentTypes.Models;

internal static class PropertyTypes
{
    public const string GraphQLString = "String";

    public const string GraphQLJson = "JSON";

    public const string GraphQLInt = "Int";

    public const string GraphQLDateTime = "DateTime";

    public const string GraphQLBoolean = "Boolean";

    public const string GraphQLFloat = "Float";

    public const string RichText = "RichText";

    public const string SearchableRichText = "SearchableRichText";

    public const string ContentReference = nameof(ContentReference);

    public const string GraphReference = "IData";

    public const string ContentUrl = nameof(ContentUrl);

    public const string Link = nameof(Link);

    /// <summary>
    /// Gets a collection of property types that are reserved by the system and cannot be redefined or used by content type definitions.
    /// </summary>
    /// <remarks>The returned collection includes both built-in GraphQL scalar type names and specialized
    /// property types defined by the system. This set is used to enforce type naming constraints when registering or
    /// defining content types.</remarks>
    public static HashSet<string> ReservedPropertyTypes =>
        new([
            GraphQLBoolean,
            GraphQLFloat,
            GraphQLInt,
            GraphQLDateTime,
            GraphQLJson,
            GraphQLString,
            RichText,
            SearchableRichText,
            ContentReference,
            GraphReference,
            ContentUrl,
            Link,
        ], StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// The Union drops duplicates ignoring case, but the collection expression fills a HashSet with
    /// the default comparer, so Contains on this set is case-sensitive, unlike the other two sets
    /// here.
    /// </summary>
    public static HashSet<string> BuiltInContentTypeProperties =>
    [
        .. MetadataSchemas.AllMetaTypeKeys
            .Union([
                GlobalContractKeys.Metadata.TypeName,
                GlobalContractKeys.AssetMetadata.TypeName,
                GlobalContractKeys.ImageMetadata.TypeName,
                GlobalContractKeys.ChangesetMetadata.TypeName,
                SearchableRichText,
                ContentReference,
                ContentUrl,
                Link,
                ContentKeys.Component.TypeName,
                ContentKeys.Component.InterfaceName,
            ], StringComparer.OrdinalIgnoreCase)
    ];

    /// <summary>
    /// Holds only Link, so GetComponentPropertyType treats Link as the single built-in component
    /// name.
    /// </summary>
    public static HashSet<string> BuiltInContentComponentProperties => new([
        Link,
    ], StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Gets the name of the GraphQL type corresponding to the specified content component key.
    /// </summary>
    /// <param name="componentKey">The key identifying the content component for which to retrieve the corresponding GraphQL type name. Cannot be
    /// null or empty.</param>
    /// <returns>A string containing the GraphQL type name for the specified content component key. For keys that are not
    /// built-in component properties the name ends with 'Property'; built-in ones are returned in Pascal case.</returns>
    public static string GetComponentPropertyType(string componentKey)
    {
        // For example, "Hero" is not in the set and becomes "HeroProperty", while "link" matches
        // Link ignoring case and goes through ToPascalCase without a suffix.
        if (!BuiltInContentComponentProperties.Contains(componentKey)) return $"{componentKey}Property";
        return componentKey.ToPascalCase();
    }
}
