/*
 * Serializes a structured node to JSON in a pooled memory stream, then emits those bytes as one
 * JSON string value, so the node travels as escaped text inside the surrounding document. The
 * inner writer must be disposed, which flushes it, before the stream is read.
 */
using System.Buffers;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.IO;
using Dalnonix.Graph.Cms.Client;

namespace Dalnonix.Graph.Cms.Content.Models.RichText;

/// <summary>
/// A converter to use with JsonSerializer to write the <see cref="StructuredElementNode"/> contents
/// as an escaped string without building a full serialized string in memory.
/// Uses <see cref="BlockOnlyBufferWriter"/> internally for efficient serialization.
/// </summary>
internal class StructuredElementJsonToStringConverter : JsonConverter<StructuredElementNode>
{
	private const int SegmentSize = 4096;


	/// <summary>
	/// Produces the object form of the node; this converter only wraps that output in a string.
	/// </summary>
	private readonly StructuredElementNodeConverter _innerJsonConverter = new();


	public override StructuredElementNode Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
	{
		throw new NotSupportedException();
	}


	public override void Write(Utf8JsonWriter writer, StructuredElementNode value, JsonSerializerOptions options)
	{
		using RecyclableMemoryStream buffer = SyncClient.StreamManager.GetStream(nameof(StructuredElementJsonToStringConverter));
		using (var bufferWriter = new BlockOnlyBufferWriter(buffer, SyncClient.StreamManager.Settings.BlockSize))
		using (var serializerOutput = new Utf8JsonWriter(bufferWriter, new JsonWriterOptions { Encoder = options.Encoder }))
		{
			_innerJsonConverter.Write(serializerOutput, value, options);
		}

		// for blocks containing content extracted from HTML/rtf content we cant use WriteRawValue since we will
		// have to escape the values like \n and " inside the string

		// Stream segments as properly escaped JSON strings
		foreach (ReadOnlyMemory<byte> segment in buffer.GetReadOnlySequence())
		{
			ReadOnlySpan<byte> span = segment.Span;

			while (!span.IsEmpty)
			{
				// Feeds the string in slices of at most SegmentSize bytes, all marked non-final; a
				// 10000-byte span goes out as 4096, 4096 and 1808.
				ReadOnlySpan<byte> chunk = span[..Math.Min(span.Length, SegmentSize)];
				writer.WriteStringValueSegment(chunk, isFinalSegment: false);

				span = span[chunk.Length..];
			}
		}

		// Properly terminate the string value with an empty final segment
		writer.WriteStringValueSegment(ReadOnlySpan<byte>.Empty, isFinalSegment: true);
	}
}
