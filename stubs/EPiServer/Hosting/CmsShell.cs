/*
 * Stands in for the host CMS: its UI shell. Each ShellModule of the loaded assemblies is registered
 * under its assembly's name: the controllers of that assembly are served under
 * /EPiServer/{module}/{controller}/{action}, its [RestStore] controllers under
 * /EPiServer/{module}/stores/{store}/{action}, both for CMS users only (episerver:cmsedit); the
 * language files the assembly embeds under lang/ (resources *.lang.*.xml) go to the
 * LocalizationService. Under /cms-standin the shell lists the modules' view models and the menu
 * (items of the [MenuProvider] classes and the [MenuItem] controllers, with their texts translated,
 * that the user's policies and the items' own checks allow), runs a search of the editing UI in
 * an area through the ISearchProvider classes (each result with its provider's category), and
 * makes and reads preview tokens.
 */
using System.Reflection;
using System.Security.Claims;
using EPiServer.Framework.Localization;
using EPiServer.Framework.Web.Resources;
using EPiServer.Security;
using EPiServer.Shell;
using EPiServer.Shell.Modules;
using EPiServer.Shell.Navigation;
using EPiServer.Shell.Search;
using EPiServer.Shell.Services.Rest;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.DependencyInjection;

namespace EPiServer.Hosting;

public static class CmsShell
{
    private static List<Type> Types<T>() => CmsStandInServiceCollectionExtensions.SiteAssemblies()
        .SelectMany(a => a.GetTypes()).Where(t => !t.IsAbstract && typeof(T).IsAssignableFrom(t)).ToList();

    internal static void MapCmsShell(WebApplication app, RouteGroupBuilder cms)
    {
        var modules = Types<ShellModule>().Select(type => (ShellModule)ActivatorUtilities.CreateInstance(app.Services, type)).ToList();
        foreach (var module in modules)
        {
            var assembly = module.GetType().Assembly;
            module.Name = app.Services.GetRequiredService<CmsStandInOptions>().Modules.GetValueOrDefault(assembly.GetName().Name!, assembly.GetName().Name!);
            Paths.ModuleNames[assembly] = module.Name;
            foreach (var languageFile in assembly.GetManifestResourceNames().Where(n => n.Contains(".lang.") && n.EndsWith(".xml")))
            {
                using var stream = assembly.GetManifestResourceStream(languageFile)!;
                app.Services.GetRequiredService<LocalizationService>().AddLanguageFile(stream);
            }

            var root = Paths.ProtectedRootPath.Trim('/') + "/" + module.Name;
            var controllers = assembly.GetTypes().Where(t => !t.IsAbstract && typeof(ControllerBase).IsAssignableFrom(t)).ToList();
            foreach (var store in controllers.Where(t => t.IsDefined(typeof(RestStoreAttribute))))
            {
                app.MapControllerRoute($"{module.Name}.{store.Name}", $"{root}/stores/{store.GetCustomAttribute<RestStoreAttribute>()!.StoreName}/{{action}}/{{id?}}",
                    new { controller = ControllerName(store) }).RequireAuthorization("episerver:cmsedit");
            }

            app.MapControllerRoute(module.Name, root + "/{controller}/{action=Index}/{id?}", null,
                new { controller = string.Join('|', controllers.Select(ControllerName)) }).RequireAuthorization("episerver:cmsedit");
        }

        cms.MapGet("/modules", (IClientResourceService resources) => modules.Select(m => (object)m.CreateViewModel(new ModuleTable(), resources)))
            .RequireAuthorization("episerver:cmsedit");
        cms.MapGet("/menu", async (HttpContext context, IAuthorizationService authorization, LocalizationService localization, CancellationToken cancellationToken) =>
        {
            var items = new List<MenuItem>();
            foreach (var provider in Types<IMenuProvider>().Where(t => t.IsDefined(typeof(MenuProviderAttribute))))
            {
                await foreach (var item in ((IMenuProvider)ActivatorUtilities.CreateInstance(context.RequestServices, provider)).GetMenuItemsAsync(cancellationToken))
                {
                    items.Add(item);
                }
            }

            foreach (var controller in Types<ControllerBase>().Where(t => t.IsDefined(typeof(MenuItemAttribute))))
            {
                var attribute = controller.GetCustomAttribute<MenuItemAttribute>()!;
                items.Add(new UrlMenuItem(attribute.TextResourceKey is { } key ? localization.GetString(key) : attribute.Path, attribute.Path, Paths.ToResource(controller, ControllerName(controller)))
                {
                    SortIndex = attribute.SortIndex, AuthorizationPolicy = controller.GetCustomAttribute<AuthorizeAttribute>()?.Policy,
                });
            }

            var shown = new List<object>();
            foreach (var item in items.OrderBy(i => i.SortIndex))
            {
                if ((item.IsAvailable?.Invoke(context) ?? true)
                    && (item.AuthorizationPolicy is null || (await authorization.AuthorizeAsync(context.User, item.AuthorizationPolicy)).Succeeded))
                {
                    shown.Add(new { item.Text, item.Path, Url = (item as UrlMenuItem)?.Url, item.SortIndex });
                }
            }

            return shown;
        }).RequireAuthorization("episerver:cmsedit");
        // Every concrete ISearchProvider in the site assemblies is built anew for each request and
        // asked here, whether or not it carries a [SearchProvider] attribute, unlike the CMS,
        // which finds its search providers by that attribute.
        cms.MapGet("/search", (HttpContext context, string area, string? q, string? roots, int? max) =>
            Types<ISearchProvider>().Select(type => (ISearchProvider)ActivatorUtilities.CreateInstance(context.RequestServices, type))
                .Where(provider => string.Equals(provider.Area, area, StringComparison.OrdinalIgnoreCase))
                .SelectMany(provider => provider.Search(new Query { SearchQuery = q ?? string.Empty, SearchRoots = roots?.Split(','), MaxResults = max ?? 20 })
                    .Select(r => new { r.Title, r.Url, r.IconCssClass, r.Language, r.Metadata, r.ToolTipElements, provider.Category })))
            .RequireAuthorization("episerver:cmsedit");
        cms.MapPost("/previewtoken", (HttpContext context, [FromServices] PreviewTokenService tokens) =>
                tokens.Protect(new PreviewToken { User = context.User, Expires = DateTimeOffset.UtcNow.AddHours(1) }) is { } token ? Results.Ok(token) : Results.Problem())
            .RequireAuthorization("episerver:cmsedit");
        cms.MapGet("/previewtoken", (string token, [FromServices] PreviewTokenService tokens) => tokens.Unprotect(token) is { } preview
            ? Results.Ok(new
            {
                User = preview.User?.Identity?.Name, preview.Expires,
                Roles = (preview.User as ClaimsPrincipal)?.Claims.Where(c => c.Type is ClaimTypes.Role or "role").Select(c => c.Value),
            })
            : Results.Unauthorized());
    }

    private static string ControllerName(Type controller) => controller.Name.EndsWith("Controller") ? controller.Name[..^"Controller".Length] : controller.Name;
}
