/*
 * Stands in for the host's API: EPiServer.Url (a URL value) and EPiServer.UrlBuilder (a URL,
 * absolute or root-relative, whose scheme, host and port can be changed before it is printed).
 */
namespace EPiServer;

public class Url
{
    private readonly string _text;

    public Url(string text) => _text = text;

    public override string ToString() => _text;
}

public class UrlBuilder
{
    private string _pathAndRest = string.Empty;

    public UrlBuilder(string? url)
    {
        url ??= string.Empty;
        if (!url.StartsWith('/') && Uri.TryCreate(url, UriKind.Absolute, out var uri) && uri.Host.Length > 0)
        {
            Scheme = uri.Scheme;
            Host = uri.Host;
            Port = uri.IsDefaultPort ? -1 : uri.Port;
            _pathAndRest = uri.PathAndQuery + uri.Fragment;
        }
        else
        {
            _pathAndRest = url;
        }
    }

    public string? Scheme { get; set; }
    public string? Host { get; set; }
    /// <summary>-1 for the scheme's default port.</summary>
    public int Port { get; set; } = -1;

    public bool HasAuthorityPart => !string.IsNullOrEmpty(Host);

    public Uri Uri => new(ToString(), HasAuthorityPart ? UriKind.Absolute : UriKind.Relative);

    public override string ToString()
    {
        if (!HasAuthorityPart) return _pathAndRest;
        var port = Port < 0 ? string.Empty : ":" + Port;
        var path = _pathAndRest.StartsWith('/') ? _pathAndRest : "/" + _pathAndRest;
        return $"{Scheme ?? Uri.UriSchemeHttp}://{Host}{port}{path}";
    }

    public static implicit operator string(UrlBuilder builder) => builder.ToString();
}
