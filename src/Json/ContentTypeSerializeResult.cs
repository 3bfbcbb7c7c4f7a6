/*
 * Root object for a serialized set of content type schemas: fixed preset and typed field name
 * flags, languages, link schemas, and two schema lists written through custom converters.
 * AddSchema sorts each schema by IsComponent, putting components into PropertyTypes and the rest
 * into ContentTypes. Each list is created on first use, so a list that receives nothing stays
 * null.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

using Dalnonix.Graph.Cms.ContentTypes.Models;

namespace Dalnonix.Graph.Cms.Json
{
    internal class ContentTypeSerializeResult
    {
        /// <summary>
        /// The property is get-only with an initializer, so every instance serializes the same
        /// preset value.
        /// </summary>
        [JsonPropertyName("preset")]
        public string Preset { get; } = "next";

        public IEnumerable<string> Languages { get; set; }

        public bool UseTypedFieldNames { get; } = true;

        public Dictionary<string, ContentLinkSchema> Links { get; set; }

        [JsonConverter(typeof(SchemaListAsDictionaryConverter))]
        public List<ContentSchema> ContentTypes { get; set; }

        [JsonConverter(typeof(SchemaListAsPropertyConverter))]
        public List<ContentSchema> PropertyTypes { get; set; }

        public void AddSchema(ContentSchema schema)
        {
            if (schema.IsComponent)
            {
                PropertyTypes ??= new List<ContentSchema>();
                PropertyTypes.Add(schema);
                return;
            }

            ContentTypes ??= new List<ContentSchema>();
            ContentTypes.Add(schema);
        }
    }
}
