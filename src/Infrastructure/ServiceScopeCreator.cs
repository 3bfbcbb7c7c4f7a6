/*
 * Holds one shared principal named "search-indexer" with the search indexer role, and wraps it in
 * a PrincipalScope for a given principal accessor.
 */
using EPiServer.Security;
using System.Security.Principal;

namespace Dalnonix.Graph.Cms.Infrastructure;

internal static class ServiceScopeCreator
{
    public static PrincipalScope CreateScope(PrincipalAccessor principalAccessor)
    {
        return new PrincipalScope(GraphIndexer, principalAccessor);
    }

    public static IPrincipal GraphIndexer { get; } = new GenericPrincipal(new GenericIdentity("search-indexer"), [SearchIndexerRole.RoleName]);
}
