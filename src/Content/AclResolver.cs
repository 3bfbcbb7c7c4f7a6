/*
 * Turns a content item's access list into permission strings of the form "r:name:Read" for roles
 * and "u:name:Read" for users. Only user and role entries whose access includes Read produce a
 * string. Content that can't be loaded, or that isn't securable, gets the single everyone-read
 * string instead.
 */
using EPiServer;
using EPiServer.Security;

namespace Dalnonix.Graph.Cms.Content;

internal class AclResolver
{
    private IContentLoader _contentLoader;

    private readonly string[] _read;
    private readonly string[] _everyOneRead;

    public AclResolver(IContentLoader contentLoader)
    {
        _contentLoader = contentLoader;
        _read = new[] { AccessLevel.Read.ToString() };
        // The two arrays are built once and returned as they are, so every caller that gets the
        // fallback receives the same array instance.
        _everyOneRead = new[] { $"r:{EveryoneRole.RoleName}:{AccessLevel.Read}" };
    }

    /// <summary>
    /// Resolves the access control list for a given content.
    /// </summary>
    /// <param name="contentGuid">Content unique identifier</param>
    /// <returns>Access control list</returns>
    ///
    /// <remarks>NOTE: should be used only if <see cref="EPiServer.Core.IContent"/> instance is not possible.</remarks>
    public string[] Resolve(Guid contentGuid)
    {
        // Loads the master-language version; when TryGet finds nothing, the code falls back to
        // everyone-read rather than returning an empty list.
        if (_contentLoader.TryGet<EPiServer.Core.IContent>(contentGuid, new EPiServer.Core.LoaderOptions { EPiServer.Core.LanguageLoaderOption.MasterLanguage() }, out var content))
        {
            return Resolve(content);
        }

        return _everyOneRead;
    }

    public string[] Resolve(EPiServer.Core.IContent content)
    {
        if (content is not IContentSecurable contentSecurable)
            return _everyOneRead;

        // For example, a role "Editors" with Read and Edit gives "r:Editors:Read", and an entry
        // with Edit alone gives nothing, so a list without Read entries returns an empty array.
        return [.. contentSecurable.GetContentSecurityDescriptor().Entries
                .Where(e => e.EntityType is SecurityEntityType.User or SecurityEntityType.Role)
                .SelectMany(FormatEntry)];
    }

    private IEnumerable<string> FormatEntry(AccessControlEntry e)
    {
        foreach (var access in GetIndividualAccessLevels(e.Access))
        {
            yield return $"{FormatEntityType(e.EntityType)}:{e.Name}:{access.Trim()}";
        }
    }

    private IEnumerable<string> GetIndividualAccessLevels(AccessLevel accessLevel)
    {
        // HasFlag passes any level that includes the Read bit, but only Read is ever emitted,
        // never the higher levels.
        if (!accessLevel.HasFlag(AccessLevel.Read)) return [];
        return _read;
    }


    /// <summary>
    /// Any type other than Role maps to "u"; the filter in Resolve lets only User and Role entries
    /// reach this point.
    /// </summary>
    private static string FormatEntityType(SecurityEntityType entityType)
        => entityType switch
        {
            SecurityEntityType.Role => "r",
            _ => "u"
        };
}
