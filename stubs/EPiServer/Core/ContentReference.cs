/*
 * Stands in for the host's API: EPiServer.Core.ContentReference, the reference to a content item
 * (id, version as WorkID, provider name), printed and parsed as "id_workid_provider", bound from
 * JSON as that string or a number.
 */
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace EPiServer.Core;

[JsonConverter(typeof(ContentReferenceJsonConverter))]
public class ContentReference : IEquatable<ContentReference>
{
    public static readonly ContentReference EmptyReference = new(0, 0, null);
    /// <summary>
    /// RootPage and WasteBasket start as ids 1 and 2 in this stub and stay so until assigned, while
    /// EPiServer sets them from the site's setup when the host starts.
    /// </summary>
    public static ContentReference RootPage { get; set; } = new(1);
    public static ContentReference WasteBasket { get; set; } = new(2);

    public ContentReference(int id) : this(id, 0, null) { }
    public ContentReference(int id, int workId) : this(id, workId, null) { }
    public ContentReference(int id, int workId, string? providerName)
    {
        ID = id;
        WorkID = workId;
        ProviderName = string.IsNullOrEmpty(providerName) ? null : providerName;
    }

    public int ID { get; }
    public int WorkID { get; }
    public string? ProviderName { get; }
    public bool IsExternalProvider => ProviderName is not null;

    public static bool IsNullOrEmpty([NotNullWhen(false)] ContentReference? reference)
        => reference is null || (reference.ID == 0 && reference.WorkID == 0 && reference.ProviderName is null);

    public ContentReference ToReferenceWithoutVersion() => new(ID, 0, ProviderName);
    public ContentReference CreateWritableClone() => new(ID, WorkID, ProviderName);

    public bool Equals(ContentReference? other, bool ignoreWorkId)
        => other is not null && ID == other.ID && (ignoreWorkId || WorkID == other.WorkID)
           && string.Equals(ProviderName, other.ProviderName, StringComparison.OrdinalIgnoreCase);

    public bool CompareToIgnoreWorkID(ContentReference? other) => Equals(other, true);
    public bool Equals(ContentReference? other) => Equals(other, false);
    public override bool Equals(object? obj) => obj is ContentReference other && Equals(other, false);
    public override int GetHashCode()
        => HashCode.Combine(ID, WorkID, ProviderName?.ToUpperInvariant());

    public static bool operator ==(ContentReference? left, ContentReference? right)
        => left is null ? right is null : left.Equals(right, false);
    public static bool operator !=(ContentReference? left, ContentReference? right) => !(left == right);

    public override string ToString()
    {
        var text = ID.ToString(CultureInfo.InvariantCulture);
        if (WorkID != 0) text += "_" + WorkID.ToString(CultureInfo.InvariantCulture);
        if (ProviderName is not null) text += (WorkID == 0 ? "__" : "_") + ProviderName;
        return text;
    }

    public static bool TryParse(string? text, [NotNullWhen(true)] out ContentReference? reference)
    {
        reference = null;
        if (string.IsNullOrWhiteSpace(text)) return false;
        var parts = text.Trim().Split('_', 3);
        if (!int.TryParse(parts[0], NumberStyles.None, CultureInfo.InvariantCulture, out var id)) return false;
        var workId = 0;
        if (parts.Length > 1 && parts[1].Length > 0
            && !int.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out workId)) return false;
        reference = new ContentReference(id, workId, parts.Length > 2 ? parts[2] : null);
        return true;
    }

    public static ContentReference Parse(string text)
        => TryParse(text, out var reference) ? reference : throw new FormatException($"'{text}' is not a content reference.");
}

/// <summary>Reads a content reference from a JSON string ("12_34") or number, writes it as a string.</summary>
public sealed class ContentReferenceJsonConverter : JsonConverter<ContentReference>
{
    public override ContentReference? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        => reader.TokenType switch
        {
            JsonTokenType.Null => null,
            JsonTokenType.Number => new ContentReference(reader.GetInt32()),
            JsonTokenType.String => ContentReference.TryParse(reader.GetString(), out var r) ? r : ContentReference.EmptyReference,
            _ => throw new JsonException("A content reference is a string or a number."),
        };

    public override void Write(Utf8JsonWriter writer, ContentReference value, JsonSerializerOptions options)
        => writer.WriteStringValue(value.ToString());
}

/// <summary>Compares content references, with or without their version.</summary>
public sealed class ContentReferenceComparer : IEqualityComparer<ContentReference>
{
    public static readonly ContentReferenceComparer Default = new(false);
    public static readonly ContentReferenceComparer IgnoreVersion = new(true);

    private readonly bool _ignoreVersion;
    private ContentReferenceComparer(bool ignoreVersion) => _ignoreVersion = ignoreVersion;

    public bool Equals(ContentReference? x, ContentReference? y)
        => x is null ? y is null : x.Equals(y, _ignoreVersion);

    public int GetHashCode(ContentReference obj)
        => _ignoreVersion ? HashCode.Combine(obj.ID, obj.ProviderName?.ToUpperInvariant()) : obj.GetHashCode();
}
