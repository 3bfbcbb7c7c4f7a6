/*
 * Stands in for the host's API: EPiServer.Shell.Navigation, the menu of the CMS UI: providers that
 * yield menu items, and controllers marked as menu items.
 */
using Microsoft.AspNetCore.Http;

namespace EPiServer.Shell.Navigation;

public interface IMenuProvider
{
    IAsyncEnumerable<MenuItem> GetMenuItemsAsync(CancellationToken cancellationToken);
}

/// <summary>Marks a class the host asks for menu items.</summary>
[AttributeUsage(AttributeTargets.Class)]
public class MenuProviderAttribute : Attribute
{
}

/// <summary>Puts the marked controller in the menu at <paramref name="path"/>.</summary>
[AttributeUsage(AttributeTargets.Class | AttributeTargets.Method)]
public class MenuItemAttribute(string path) : Attribute
{
    public string Path { get; } = path;

    public string? TextResourceKey { get; set; }

    public int SortIndex { get; set; }
}

public enum MenuItemBehavior
{
    None,
    Tab
}

public abstract class MenuItem(string text, string path)
{
    public string Text { get; } = text;

    /// <summary>Place in the menu tree, such as "/global/cms/graphiql".</summary>
    public string Path { get; } = path;

    public string? AuthorizationPolicy { get; set; }

    public int SortIndex { get; set; }

    public string? IconName { get; set; }

    public MenuItemBehavior Behavior { get; set; }

    /// <summary>Whether the item shows for a request; null shows it always.</summary>
    public Func<HttpContext, bool>? IsAvailable { get; set; }
}

public class UrlMenuItem(string text, string path, string url) : MenuItem(text, path)
{
    public string Url { get; } = url;
}
