/*
 * Subject area of a logged message: content, content type or media.
 */
namespace Dalnonix.Graph.Cms.Logging
{
    internal enum MessageType
    {
        Content,
        ContentType,
        Media
    }
}
