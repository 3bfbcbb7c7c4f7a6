/*
 * Describes a deletion of content by Guid, optionally narrowed to a version and a locale, and is
 * serialized through DeletedContentConverter. Equals and GetHashCode both rest on one hash that
 * combines Id, Version, Locale and HardDeleted. Two instances count as equal when those hashes
 * match, and Locale takes part case-sensitively.
 */
using System.Text.Json.Serialization;

using Dalnonix.Graph.Cms.Content.Models.Json;

namespace Dalnonix.Graph.Cms.Content.Models;

[JsonConverter(typeof(DeletedContentConverter))]
internal sealed class DeletedContent(
	Guid id,
	int? version = default,
	string? locale = default,
	bool? hardDeleted = default) : IEquatable<DeletedContent>
{
	public Guid Id { get; } = id;
	public int? Version { get; } = version;
	public string? Locale { get; } = locale;
	public bool? HardDeleted { get; } = hardDeleted;

	public bool Equals(DeletedContent? other)
	{
		if (other is null)
		{
			return false;
		}

		return CalculateHash() == other.CalculateHash();
	}

	public override int GetHashCode() => CalculateHash();

	private int CalculateHash()
	{
		var hashCode = new HashCode();

		hashCode.Add(Id);
		hashCode.Add(Version);
		hashCode.Add(Locale);
		hashCode.Add(HardDeleted);

		return hashCode.ToHashCode();
	}

	public override bool Equals(object? obj) => Equals(obj as DeletedContent);
}
