/*
 * Represents one content item in the shape sent to the search service: its type name, access list,
 * metadata and a case-insensitive bag of properties that extension data spreads into the item's
 * top-level JSON object. The constructor requires a content reference and metadata, and the type
 * name fallback and the guid lookup later read that metadata. GetId builds the item id from guid,
 * version, language, status and an optional variation.
 */
using System.Diagnostics;
using System.Text;
using System.Text.Json.Serialization;
using EPiServer.Core;
using EPiServer.DataAbstraction;
using Dalnonix.Graph.Cms.Client.Models;
using Dalnonix.Graph.Cms.ContentTypes.Models;
using Dalnonix.Graph.Cms.Extensions;

namespace Dalnonix.Graph.Cms.Content.Models;

[DebuggerDisplay("Name = {Metadata?.Key}_{Metadata?.Version}")]
internal class IndexedContent
{
    private string? _typeName;

    public IndexedContent(ContentReference contentReference, MetadataProperties metadata)
    {
        ArgumentNullException.ThrowIfNull(contentReference);
        ArgumentNullException.ThrowIfNull(metadata);

        this.ContentReference = contentReference;
        this.Metadata = metadata;
    }

    [JsonPropertyName("__typename")]
    public string TypeName
    {
        // With no explicit value the first metadata type is used, and First throws if that list is
        // empty.
        get => _typeName ?? Metadata.Types.First();
        set => _typeName = value;
    }

    [JsonPropertyName("_rbac")]
    public IEnumerable<string> Acl { get; set; } = [];

    [JsonExtensionData]
    public IndexedContentProperties Properties { get; set; } = [];

    [JsonIgnore]
    public ContentReference ContentReference { get; set; }

    [JsonIgnore]
    public Guid ContentGuid => Guid.TryParseExact(Metadata.Key, "N", out var value) ? value : Guid.Empty;

    [JsonPropertyName("_metadata")]
    public MetadataProperties Metadata { get; set; }

    internal static Id GetId(Guid id, int? version, string language, PublicVersionStatus? status, string? variation = null)
    {
        // Without a status the id is just the hyphenated guid.
        if (!status.HasValue)
        {
            return id.ToString();
        }

        var stringBuilder = new StringBuilder();
        stringBuilder.Append(id);

        // A zero version and any published version are left out. A draft at version 5 in "en"
        // becomes guid_5_en_ plus the pascal-cased status, while every published version shares
        // guid_en_ plus that status.
        if (version.HasValue && version is not 0 && status != PublicVersionStatus.Published)
        {
            stringBuilder.Append('_').Append(version.Value);
        }

        stringBuilder.Append('_').Append(language).Append('_').Append(status.Value.ToPascalCase());

        if (!string.IsNullOrWhiteSpace(variation))
        {
            stringBuilder.Append('_').Append(variation);
        }

        return stringBuilder.ToString();
    }

    public static IndexedContent Empty { get; } = new(ContentReference.EmptyReference, new MetadataProperties((ContentTypeBase)string.Empty, [ContentKeys.Content.TypeName], null, null, string.Empty));
}
