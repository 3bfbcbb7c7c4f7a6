/*
 * Stands in for the host's API: EPiServer.Framework.Web.Resources, the service holding the client
 * resources (scripts, styles) that UI modules require. The plug-in only hands it on.
 */
namespace EPiServer.Framework.Web.Resources;

public interface IClientResourceService
{
}
