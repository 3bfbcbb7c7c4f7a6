/*
 * Validated document identifier: every conversion goes through Create and the constructor, so an
 * Id always holds 1 to 100 non-whitespace characters and is never "." or "..".
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace Dalnonix.Graph.Cms.Client.Models;

internal partial class Id
{
    private readonly string _id;

    [GeneratedRegex("^[^\\s]{1,100}$", RegexOptions.Compiled)]
    private static partial Regex ValidId();

    [GeneratedRegex("^[.]{1,2}$", RegexOptions.Compiled)]
    private static partial Regex SpecialRouting();

    private Id(string id)
	{
		// Runs first, so null or blank input fails with ArgumentNullException before the patterns
		// see it.
		Guard.ValidateNotNullOrEmptyArgument(id, nameof(id));
		if (!ValidId().IsMatch(id))
		{
			throw new ArgumentException("Invalid document id. Maximum 100 non whitespace characters: " + id + ".", nameof(id));
		}
		if (SpecialRouting().IsMatch(id))
		{
			throw new ArgumentException("Invalid document id. It should not contain only dot (.) or double dots (..)': " + id + ".", nameof(id));
		}
		_id = id;
	}

	public static implicit operator Id(int id)
	{
		return Create(id.ToString(CultureInfo.InvariantCulture));
	}

	public static implicit operator Id(Guid id)
	{
		// The default Guid format has 36 characters, within the 100 limit.
		return Create(id.ToString());
	}

	public static implicit operator Id(long id)
	{
		return Create(id.ToString(CultureInfo.InvariantCulture));
	}

	public static implicit operator Id(double id)
	{
		// Invariant culture writes 1.5 as "1.5" even where the local decimal mark is a comma.
		return Create(id.ToString(CultureInfo.InvariantCulture));
	}

	public static implicit operator Id(float id)
	{
		return Create(id.ToString(CultureInfo.InvariantCulture));
	}

	public static implicit operator Id(DateTime id)
	{
		return Create(id.ToString("O", CultureInfo.InvariantCulture));
	}

	public static implicit operator Id(string id)
	{
		return Create(id);
	}

	public static Id Create(string id)
	{
		return new Id(id);
	}

	public static implicit operator string(Id documentId)
	{
		return documentId._id;
	}

	public override string ToString()
	{
		return _id;
	}

	public static bool operator !=(Id? id1, Id? id2)
	{
		return !(id1 == id2);
	}

	public static bool operator ==(Id? id1, Id? id2)
	{
		// Null on both sides is equal; null against an Id is not.
		if (id1 is not null)
		{
			return id1.Equals(id2);
		}
		return id2 is null;
	}

	public override bool Equals(object? obj)
	{
		if (obj is not Id id)
		{
			// When compared with a non-Id, the text is compared with the other object, so an Id
			// equals a string of the same characters.
			return _id.Equals(obj);
		}
		return _id.Equals(id._id, StringComparison.Ordinal);
	}

	public override int GetHashCode()
	{
		return _id.GetHashCode();
	}
}
