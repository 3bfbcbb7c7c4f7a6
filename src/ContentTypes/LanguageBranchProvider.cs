/*
 * Collects the language names sent with a full model: languages that content exists in, minus the
 * invariant culture, joined with enabled branches that have a fallback culture. A HashSet removes
 * duplicates.
 */
using System.Globalization;
using EPiServer.DataAbstraction;

namespace Dalnonix.Graph.Cms.ContentTypes;

internal class LanguageBranchProvider
{
    private readonly EPiServer.IContentRepository _contentRepository;
    private readonly ILanguageBranchRepository _languageBranchRepository;

    public LanguageBranchProvider(EPiServer.IContentRepository contentRepository, ILanguageBranchRepository languageBranchRepository)
    {
        _contentRepository = contentRepository;
        _languageBranchRepository = languageBranchRepository;
    }

    public IEnumerable<string> GetLanguageBranches()
    {
        // The invariant culture is skipped because it is not a real site language.
        var strings = _contentRepository.ListLanguageBranches()
                 .Where(x => !CultureInfo.InvariantCulture.Equals(x))
                 .Select(x => x.Name).ToHashSet();

        // UnionWith adds each name only once, so a language found by both sources appears a single
        // time.
        strings.UnionWith(_languageBranchRepository.ListEnabled().Where(x => x.FallbackCulture is not null).Select(x => x.Culture.Name));

        // The HashSet uses the default string comparer, which respects case, and its enumeration
        // order is what MapToModel copies into Languages.
        return strings;
    }
}
