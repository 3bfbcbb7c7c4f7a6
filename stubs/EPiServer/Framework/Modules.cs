/*
 * Stands in for the host's API: EPiServer.Framework.Modules, which turns a path inside a
 * registered UI module into the URL the module is served under.
 */
namespace EPiServer.Framework.Modules;

public interface IModuleResourceResolver
{
    string ResolvePath(string moduleName, string moduleRelativeResourcePath);
}
