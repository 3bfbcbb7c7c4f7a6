/*
 * Declares one shared constant, the prefix named for metadata keys.
 */
namespace Dalnonix.Graph.Cms.Content;

internal class ContentIndexingOptions
{
    public const string MetadataPrefix = "_";
}
