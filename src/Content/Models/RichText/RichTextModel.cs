/*
 * Serializes a rich-text property as an object holding its type name, its public HTML as one
 * string and, under a separate key, its structured JSON tree as a string. The converter first
 * renders the tree into a pooled stream with its own Utf8JsonWriter. A tree that exceeds the depth
 * bound can therefore be dropped before any of it reaches the outer writer. On success the
 * buffered UTF-8 bytes are copied into the outer string in chunks. The searchable subclass changes
 * only the type name and the HTML key.
 */
using EPiServer.Core;
using Dalnonix.Graph.Cms.Client;
using Dalnonix.Graph.Cms.Content.Mapping;
using System.Buffers;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Dalnonix.Graph.Cms.Content.Models.RichText;

/// <summary>
/// The graph-facing model of a rich-text property. <see cref="ResolvedRichText"/> carries
/// the resolved content from which the converter writes the <c>html</c> value and the
/// structured <c>json</c> value.
/// </summary>
[JsonConverter(typeof(RichTextModelConverter<RichTextModel>))]
internal class RichTextModel : IRichTextModel
{
    /// <summary>
    /// Property names in the output object. The HTML key is picked through HtmlPropertyName, while
    /// the JSON key is fixed.
    /// </summary>
    public const string HtmlKey = "html$$String";
    public const string JsonKey = "json$$JSON___skip";

    /// <summary>JsonSerializer‑compatible constructor (null values for tests / fallback)</summary>
    public RichTextModel() : this(ResolvedRichText.Empty, null, null, Guid.Empty) { }

    public RichTextModel(ResolvedRichText richText, StructuredJsonSettings? jsonSettings, ContentReference contentLink, Guid contentGuid)
    {
        RichText = richText;
        JsonSettings = jsonSettings;
        ContentLink = contentLink;
        ContentGuid = contentGuid;
    }

    /// <summary>
    /// Virtual so that the searchable subclass can emit a different __typename and HTML key through
    /// the same converter.
    /// </summary>
    public virtual string TypeName => "RichText";

    public virtual string HtmlPropertyName => HtmlKey;

    public ResolvedRichText RichText { get; }

    /// <summary>
    /// The structured-JSON settings in force when the property was mapped, or <c>null</c>
    /// when the property is blank (written as the fixed empty document).
    /// </summary>
    public StructuredJsonSettings? JsonSettings { get; }

    public ContentReference ContentLink { get; }

    public Guid ContentGuid { get; }
}

internal sealed class RichTextModelConverter<TModel> : JsonConverter<TModel> where TModel : RichTextModel
{
    private const int SegmentSize = 4096;
    private const int DefaultMaxDepth = 64;

    public override TModel? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options) =>
        throw new NotSupportedException();

    public override void Write(Utf8JsonWriter writer, TModel value, JsonSerializerOptions options)
    {
        writer.WriteStartObject();
        writer.WriteString("__typename", value.TypeName);
        writer.WritePropertyName(value.HtmlPropertyName);
        // The type name and HTML are always written first. The JSON key that follows can be
        // absent.
        value.RichText.WritePublicHtml(writer);
        WriteStructuredJson(writer, value, options);
        writer.WriteEndObject();
    }

    private static void WriteStructuredJson(Utf8JsonWriter writer, TModel value, JsonSerializerOptions options)
    {
        using var stream = SyncClient.StreamManager.GetStream("RichTextModelConverter");
        // The inner writer is disposed at the end of this block, which flushes its pending bytes
        // into the stream before the stream is read below.
        using (var buffer = new BlockOnlyBufferWriter(stream, SyncClient.StreamManager.Settings.BlockSize))
        using (var jsonWriter = new Utf8JsonWriter(buffer, new JsonWriterOptions
               {
                   Encoder = options.Encoder,
                   MaxDepth = options.MaxDepth > 0 ? options.MaxDepth : DefaultMaxDepth
               }))
        {
            // On depth overflow nothing has been written for the JSON key, so the object ends with
            // only the type name and the HTML. The partial bytes are discarded with the stream.
            if (!TryWrite(value, jsonWriter))
            {
                LogDepthExceeded(value);
                return;
            }
        }

        writer.WritePropertyName(RichTextModel.JsonKey);
        // The stream holds the UTF-8 text of the inner document. It becomes the content of one
        // JSON string value, written in chunks of at most SegmentSize bytes.
        foreach (var memory in stream.GetReadOnlySequence())
        {
            var segment = memory.Span;
            while (!segment.IsEmpty)
            {
                var chunk = segment[..Math.Min(segment.Length, SegmentSize)];
                writer.WriteStringValueSegment(chunk, isFinalSegment: false);
                segment = segment[chunk.Length..];
            }
        }

        // Closes the string value opened by the chunked writes.
        writer.WriteStringValueSegment(ReadOnlySpan<byte>.Empty, isFinalSegment: true);
    }

    /// <summary>
    /// Writes the model's structured-JSON value. A property with content always carries
    /// <see cref="StructuredJsonSettings"/> — a rich-text model with content but no settings
    /// is a bug; blank properties write the fixed empty document.
    /// </summary>
    private static bool TryWrite(TModel value, Utf8JsonWriter jsonWriter)
    {
        var settings = value.JsonSettings;
        if (settings is not null)
        {
            return settings.Writer.TryWrite(value.RichText, jsonWriter, settings.MaxDepth);
        }

        // Without settings only a blank property is valid. Content here throws rather than being
        // written as an empty tree.
        if (!value.RichText.IsEmpty)
        {
            throw new InvalidOperationException("A rich-text model with content must have structured JSON settings.");
        }

        StructuredJsonWriter.WriteEmpty(jsonWriter);

        return true;
    }

    private static void LogDepthExceeded(TModel value)
    {
        // Reached only when TryWrite returned false, and only the settings path can return false,
        // so JsonSettings is non-null here.
        var settings = value.JsonSettings!;
        if (settings.Logger.IsEnabled(Microsoft.Extensions.Logging.LogLevel.Warning))
        {
            // The content link identifies the item when present, otherwise the GUID is used. The
            // reported depth comes from a separate walk over the rich text.
            settings.Logger.RichTextDepthExceeded(
                value.ContentLink?.ToString() ?? value.ContentGuid.ToString(),
                StructuredJsonWriter.GetNestingDepth(value.RichText),
                settings.MaxDepth);
        }
    }
}

/// <summary>
/// Same output as RichTextModel except for the __typename and the HTML property name. The attribute
/// binds the converter to this type.
/// </summary>
[JsonConverter(typeof(RichTextModelConverter<SearchableRichTextModel>))]
internal sealed class SearchableRichTextModel : RichTextModel
{
    public const string SearchableHtmlKey = "html$$String___searchable";

    /// <summary>JsonSerializer compatible constructor (null values for tests / fallback)</summary>
    public SearchableRichTextModel() { }

    public SearchableRichTextModel(ResolvedRichText richText, StructuredJsonSettings? jsonSettings, ContentReference contentLink, Guid contentGuid)
        : base(richText, jsonSettings, contentLink, contentGuid) { }

    public override string TypeName => "SearchableRichText";
    public override string HtmlPropertyName => SearchableHtmlKey;
}
