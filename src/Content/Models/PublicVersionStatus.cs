/*
 * Stands for a version status as a fixed set of string-backed values with case-insensitive
 * equality and hashing. The private constructor allows no statuses beyond the seven static ones,
 * apart from default. A default value has null text: it compares equal to another default, hashes
 * to 0 and prints as null.
 */
namespace Dalnonix.Graph.Cms.Content.Models;

using System.ComponentModel;

internal readonly struct PublicVersionStatus : IEquatable<PublicVersionStatus>
{
    /// <summary>
    /// The keys below are constants, so these static values get their text regardless of
    /// declaration order.
    /// </summary>
    public static PublicVersionStatus Draft { get; } = new(DraftKey);

    public static PublicVersionStatus Ready { get; } = new(ReadyKey);

    public static PublicVersionStatus Published { get; } = new(PublishedKey);

    public static PublicVersionStatus PreviouslyPublished { get; } = new(PreviouslyPublishedKey);

    public static PublicVersionStatus Scheduled { get; } = new(ScheduledKey);

    public static PublicVersionStatus Rejected { get; } = new(RejectedKey);

    public static PublicVersionStatus InReview { get; } = new(InReviewKey);

    private const string DraftKey = "draft";

    private const string ReadyKey = "ready";

    private const string PublishedKey = "published";

    private const string PreviouslyPublishedKey = "previous";

    private const string ScheduledKey = "scheduled";

    private const string RejectedKey = "rejected";

    private const string InReviewKey = "inReview";

    private readonly string _status;

    private PublicVersionStatus(string status) => _status = status;

    public override string ToString() => _status;

    public static bool operator ==(PublicVersionStatus left, PublicVersionStatus right) => left.Equals(right);

    public static bool operator !=(PublicVersionStatus left, PublicVersionStatus right) => !left.Equals(right);

    [EditorBrowsable(EditorBrowsableState.Never)]
    public override bool Equals(object? obj)
        => obj is PublicVersionStatus status && Equals(status);

    public bool Equals(PublicVersionStatus other)
        => string.Equals(_status, other._status, StringComparison.OrdinalIgnoreCase);

    [EditorBrowsable(EditorBrowsableState.Never)]
    public override int GetHashCode() => _status?.ToLowerInvariant().GetHashCode() ?? 0;
}
