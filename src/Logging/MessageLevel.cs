/*
 * Two severities; Warning is zero, so default(MessageLevel) is Warning, not Error.
 */
namespace Dalnonix.Graph.Cms.Logging
{
    internal enum MessageLevel
    {
        Warning,
        Error
    }
}
