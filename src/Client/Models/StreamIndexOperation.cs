/*
 * Index operations: the base writes an "index" object through its interface, and the generic
 * subclass supplies the document as Source. The subclass is valid only once Document is set.
 */
using System.Text.Json.Serialization;

namespace Dalnonix.Graph.Cms.Client.Models;

internal abstract class StreamIndexOperation : StreamOperation, IStreamIndexOperation
{
	[JsonPropertyName("index")]
	public IStreamIndexOperation Action => this;

	[JsonIgnore]
	public Id? Id { get; set; }

	[JsonIgnore]
	string IStreamIndexOperation.Id => Id?.ToString() ?? string.Empty;

	[JsonIgnore]
	public abstract object? Source { get; }

	[JsonIgnore]
	public string? LanguageRouting { get; set; }

	/// <summary>
	/// Defaults to true; it is not serialized here.
	/// </summary>
	[JsonIgnore]
	public bool Meta { get; set; } = true;

	[JsonIgnore]
	public DateTimeOffset? SnapshotTime { get; set; }
}

internal class StreamIndexOperation<T> : StreamIndexOperation where T : class
{
	public StreamIndexOperation()
	{
		Guard.ValidateIsNotValueType(typeof(T), "Document");
	}

    [JsonIgnore]
    public T? Document { get; set; }

	[JsonIgnore]
	public DateTime? LastModified { get; set; }

	public override bool IsValid()
	{
		return !Guard.IsNullOrEmpty(Document);
	}

    [JsonIgnore]
    public override object? Source => Document;
}
