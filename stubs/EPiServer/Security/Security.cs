/*
 * Stands in for the host's API: EPiServer.Security, access control lists on content, the
 * current principal (from the running scope, else the HTTP request), and preview tokens.
 */
using System.Diagnostics.CodeAnalysis;
using System.Security.Principal;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

namespace EPiServer.Security;

[Flags]
public enum AccessLevel
{
    NoAccess = 0,
    Read = 1,
    Create = 2,
    Edit = 4,
    Delete = 8,
    Publish = 16,
    Administer = 32,
    FullAccess = 63,
}

public enum SecurityEntityType
{
    User = 0,
    Role = 1,
    VisitorGroup = 2,
}

public class AccessControlEntry(string name, AccessLevel access, SecurityEntityType entityType)
{
    public string Name { get; } = name;
    public AccessLevel Access { get; } = access;
    public SecurityEntityType EntityType { get; } = entityType;
}

public class ContentSecurityDescriptor
{
    public IList<AccessControlEntry> Entries { get; set; } = new List<AccessControlEntry>();
}

public interface IContentSecurable
{
    ContentSecurityDescriptor GetContentSecurityDescriptor();
}

public static class EveryoneRole
{
    public const string RoleName = "Everyone";
}

/// <summary>The role of the account that indexes content for search.</summary>
public static class SearchIndexerRole
{
    public const string RoleName = "SearchIndexer";
}

public interface IPrincipalAccessor
{
    IPrincipal Principal { get; set; }
}

/// <summary>The principal of the running scope, else of the current request, else anonymous.</summary>
public class PrincipalAccessor(IHttpContextAccessor? httpContextAccessor = null) : IPrincipalAccessor
{
    private static readonly AsyncLocal<IPrincipal?> Current = new();

    public virtual IPrincipal Principal
    {
        get => Current.Value ?? httpContextAccessor?.HttpContext?.User ?? new GenericPrincipal(new GenericIdentity(string.Empty), []);
        set => Current.Value = value;
    }

    /// <summary>The principal a scope set, without falling back to the request's user.</summary>
    internal IPrincipal? Scoped { get => Current.Value; set => Current.Value = value; }
}

/// <summary>Runs code as another principal until disposed.</summary>
public sealed class PrincipalScope : IDisposable
{
    private readonly PrincipalAccessor _accessor;
    private readonly IPrincipal? _previous;

    public PrincipalScope(IPrincipal principal, PrincipalAccessor accessor)
    {
        // The scope's own value is kept, not the request's user: background work started from a
        // request may outlive it.
        _accessor = accessor;
        _previous = accessor.Scoped;
        accessor.Principal = principal;
    }

    public void Dispose() => _accessor.Scoped = _previous;
}

public class PreviewToken
{
    public IPrincipal? User { get; set; }
    public DateTimeOffset Expires { get; set; }
}

/// <summary>Turns preview tokens into strings and back; a token past its expiry is refused.</summary>
public abstract class PreviewTokenService
{
    protected PreviewTokenService(ILoggerFactory loggerFactory) { }

    protected virtual DateTimeOffset UtcNow => DateTimeOffset.UtcNow;

    public string? Protect(PreviewToken token) => TryProtectPreviewToken(token, out var text) ? text : null;

    public PreviewToken? Unprotect(string text)
        => TryUnprotectPreviewToken(text, out var token) && token.Expires > UtcNow ? token : null;

    protected abstract bool TryProtectPreviewToken(PreviewToken token, [NotNullWhen(true)] out string? protectedToken);

    protected abstract bool TryUnprotectPreviewToken(string protectedToken, [NotNullWhen(true)] out PreviewToken? token);
}
