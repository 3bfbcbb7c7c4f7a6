// Stand-in of the host CMS (EPiServer.*): namespaces the plug-in imports that hold none of the types it uses.
namespace EPiServer.Cms.Shell.Internal { internal static class NamespaceMarker { } }
namespace EPiServer.Cms.Shell.UI.Rest.NavigationMenu { internal static class NamespaceMarker { } }
namespace EPiServer.Core.Routing.Pipeline { internal static class NamespaceMarker { } }
namespace EPiServer.Globalization { internal static class NamespaceMarker { } }
namespace EPiServer.Logging { internal static class NamespaceMarker { } }
namespace EPiServer.PlugIn { internal static class NamespaceMarker { } }
