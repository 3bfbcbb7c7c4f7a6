/*
 * Describes the deletion of one content version, identified by Guid, locale, version, public
 * status and variation. A null locale is stored as an empty string, so a null locale and an empty
 * locale hash alike. Equals compares the hashes built from all six properties, and GetHashCode
 * returns the same hash. HardDeleted is the only settable property and it feeds that hash, so
 * setting it changes the hash of an instance already held in a set or dictionary.
 */
namespace Dalnonix.Graph.Cms.Content.Models;

/// <summary>
/// Represents information about content version deletion
/// </summary>
/// <param name="Id">Content Guid</param>
/// <param name="Locale">Language of content. Is string because could be not only LanguageId but also "*"</param>
/// <param name="Version">Major version number</param>
/// <param name="Status">
/// status of <see cref="PublicVersionStatus"/> visible from the outside of the system.<br/>
/// For instance:
/// <code>CheckedIn -> Draft</code>
/// <code>Scheduled -> Published</code>
/// <code>Published -> Published</code>
/// </param>
/// <param name="Variation">Variation of content</param>
/// <param name="HardDeleted">Is content was hard deleted?</param>
internal sealed class DeletedContentVersion(
	Guid id,
	string locale,
	int? version,
	PublicVersionStatus? status,
	string? variation = null,
	bool? hardDeleted = default) : IEquatable<DeletedContentVersion>
{
	public Guid Id { get; } = id;
	public int? Version { get; } = version;
	public string Locale { get; } = locale ?? string.Empty;
	public PublicVersionStatus? Status { get; } = status;
	public string? Variation { get; } = variation;
	public bool? HardDeleted { get; set; } = hardDeleted;

	public bool Equals(DeletedContentVersion? other)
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
		hashCode.Add(Locale);
		hashCode.Add(Version);
		hashCode.Add(Status);
		hashCode.Add(Variation);
		hashCode.Add(HardDeleted);

		return hashCode.ToHashCode();
	}

	public override bool Equals(object? obj) => Equals(obj as DeletedContentVersion);
}
