/*
 * Stands in for the host's API: EPiServer.Shell, URLs of module resources, the registry of UI
 * descriptors for content types, and the ordering contract of UI providers.
 */
using System.Collections.Concurrent;
using System.Reflection;
using EPiServer.Core;

namespace EPiServer.Shell;

public static class Paths
{
    /// <summary>Root under which the UI modules are served.</summary>
    public const string ProtectedRootPath = "/EPiServer/";

    /// <summary>Module name per assembly, filled by the host as it registers the modules; an assembly without one uses its own name.</summary>
    internal static ConcurrentDictionary<Assembly, string> ModuleNames { get; } = new();

    /// <summary>URL of <paramref name="moduleRelativeResourcePath"/> in the module that holds <paramref name="moduleType"/>.</summary>
    public static string ToResource(Type moduleType, string moduleRelativeResourcePath)
    {
        var assembly = moduleType.Assembly;
        var moduleName = ModuleNames.TryGetValue(assembly, out var name) ? name : assembly.GetName().Name;
        return $"{ProtectedRootPath}{moduleName}/{moduleRelativeResourcePath.TrimStart('/')}";
    }
}

/// <summary>Describes content types to the editing UI.</summary>
public class UIDescriptorRegistry
{
}

public static class UIDescriptorRegistryExtensions
{
    /// <summary>The identifier the UI knows the content's type by: its full type name in lower case.</summary>
    public static string GetTypeIdentifier(this IContent content, UIDescriptorRegistry registry) =>
        content.GetType().FullName!.ToLowerInvariant();
}

/// <summary>Something the UI lists in order; lower values come first.</summary>
public interface ISortable
{
    int SortOrder { get; }
}
