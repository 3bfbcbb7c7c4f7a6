using System.Text;

namespace Dalnonix.Graph.Cms.Content.Models;

internal record PublicContentReference
{
    private const string CmsContentScheme = "cms://content";

    public const string VersionQueryParameter = "ver";

    public const string LocaleQueryParameter = "loc";

    /// <summary>
    /// Its empty key makes IsEmpty true, so ToString gives an empty string.
    /// </summary>
    public static readonly PublicContentReference Empty = new(string.Empty);

    private readonly string _key;
    private readonly string _locale;
    private readonly string _version;
    private readonly string _source;

    public PublicContentReference(Guid contentGuid)
        : this($"{contentGuid:N}", string.Empty, string.Empty) { }

    public PublicContentReference(string key)
        : this(key, string.Empty, string.Empty) { }

    public PublicContentReference(string key, string locale)
        : this(key, locale, string.Empty) { }

    public PublicContentReference(string key, string locale, string version)
        : this(key, locale, version, string.Empty) { }

    public PublicContentReference(string key, string locale, string version, string source)
    {
        // The init accessors repeat these checks, so a with expression cannot set a part to null
        // either.
        _key = key ?? throw new ArgumentNullException(nameof(key));
        _locale = locale ?? throw new ArgumentNullException(nameof(locale));
        _version = version ?? throw new ArgumentNullException(nameof(version));
        _source = source ?? throw new ArgumentNullException(nameof(source));
    }

    public string Key
    {
        get => _key;
        init => _key = value ?? throw new ArgumentNullException(nameof(value));
    }

    public string Locale
    {
        get => _locale;
        init => _locale = value ?? throw new ArgumentNullException(nameof(value));
    }

    public string Version
    {
        get => _version;
        init => _version = value ?? throw new ArgumentNullException(nameof(value));
    }

    public string Source
    {
        get => _source;
        init => _source = value ?? throw new ArgumentNullException(nameof(value));
    }

    public override string ToString()
    {
        // Only the key decides emptiness, so locale, version and source are dropped whenever the
        // key is empty.
        if (IsEmpty())
        {
            return string.Empty;
        }

        var stringBuilder = new StringBuilder();

        stringBuilder.Append(CmsContentScheme);
        stringBuilder.Append('/');

        if (HasSource())
        {
            stringBuilder.Append($"{Source}/");
        }

        stringBuilder.Append(Key);

        // The locale branch opens the query with ? so the version follows with &; without a locale
        // the version opens the query itself.
        if (HasLocale())
        {
            // ?loc=<Locale>
            stringBuilder.Append($"?{LocaleQueryParameter}={Locale}");

            // &ver=<Version>
            if (HasVersion())
            {
                stringBuilder.Append($"&{VersionQueryParameter}={Version}");
            }
        }
        else
        {
            // ?ver=<Version>
            if (HasVersion())
            {
                stringBuilder.Append($"?{VersionQueryParameter}={Version}");
            }
        }

        return stringBuilder.ToString();
    }

    public bool HasVersion() => !string.IsNullOrEmpty(Version);

    public bool HasLocale() => !string.IsNullOrEmpty(Locale);

    public bool IsEmpty() => Key.Length == 0;

    public bool HasSource() => !string.IsNullOrEmpty(Source);
}
