/*
 * Stands in for the host's API: EPiServer.Core.IContentVersionRepository, the versions of content
 * (each language and status), as the host keeps them.
 */
using EPiServer.DataAbstraction;

namespace EPiServer.Core;

public interface IContentVersionRepository
{
    IEnumerable<ContentVersion> List(ContentReference contentLink);
    IEnumerable<ContentVersion> List(ContentReference contentLink, string languageBranch);
    IEnumerable<ContentVersion> List(VersionFilter filter, int startIndex, int maxRows, out int totalCount);
    IEnumerable<ContentVersion> List(BatchVersionFilter filter);
    ContentVersion? Load(ContentReference contentLink);
    ContentVersion? LoadPublished(ContentReference contentLink, string? languageBranch);
    ContentVersion? LoadCommonDraft(ContentReference contentLink, string? languageBranch, string? variation);
}
