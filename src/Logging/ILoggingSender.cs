/*
 * Sends a typed message; the level defaults to Error when omitted.
 */
namespace Dalnonix.Graph.Cms.Logging
{
    internal interface ILoggingSender
    {
        void Send(MessageType type, string message, string stackTrace = "", MessageLevel level = MessageLevel.Error);
    }
}
