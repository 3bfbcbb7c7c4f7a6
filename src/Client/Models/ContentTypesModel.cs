/*
 * Schema payload: AddSchema routes component schemas into PropertyTypes and all others into
 * ContentTypes. The serializer writes each list through its own converter, next to the fixed
 * "preset" and UseTypedFieldNames values.
 */
using System.Text.Json.Serialization;
using Dalnonix.Graph.Cms.ContentTypes.Links;
using Dalnonix.Graph.Cms.ContentTypes.Models;
using Dalnonix.Graph.Cms.Json;

namespace Dalnonix.Graph.Cms.Client.Models;

internal class ContentTypesModel
{
	[JsonPropertyName("preset")]
	public string Preset => "next";

	public bool UseTypedFieldNames => true;

	public IEnumerable<string>? Languages { get; set; }

	public Dictionary<string, ContentLinkSchema>? Links { get; set; }

	[JsonConverter(typeof(SchemaListAsDictionaryConverter))]
    public List<ContentSchema>? ContentTypes { get; set; }

    [JsonConverter(typeof(SchemaListAsPropertyConverter))]
	public List<ContentSchema>? PropertyTypes { get; set; }

	public void AddSchema(ContentSchema schema)
	{
        // Each list starts null and is created on the first add, so a kind with no schemas stays
        // null; duplicates are not checked.
        if (schema.IsComponent)
        {
            PropertyTypes ??= [];
            PropertyTypes.Add(schema);
        }
        else
        {
            ContentTypes ??= [];
            ContentTypes.Add(schema);
        }
    }
}
