/*
 * Stands in for the host CMS: its start. AddCmsStandIn registers the host's in-memory services and
 * its sign-in: a cookie that /cms-standin/signin?user=..&roles=a,b[&instancePermissions=url] sets
 * (the host's sign-in services are not rebuilt), with the policies episerver:cmsadmin (role CmsAdmins) and
 * episerver:cmsedit (CmsEditors or CmsAdmins). Once every hosted service has started, the host runs
 * the initialization modules of the loaded assemblies, announces the content type scan
 * (SynchronizationCompleted) just before InitComplete, and starts the job scheduler.
 */
using System.Reflection;
using System.Security.Claims;
using System.Text.Json.Serialization;
using EPiServer.Applications;
using EPiServer.Cms.FeatureManagement;
using EPiServer.Cms.Shell.UI.Rest.LanguageSettings.Internal;
using EPiServer.Cms.Shell.UI.Rest;
using EPiServer.Construction;
using EPiServer.ContentBindings;
using EPiServer.ContentSources;
using EPiServer.Core.Html.StringParsing;
using EPiServer.Core;
using EPiServer.Data.Dynamic;
using EPiServer.DataAbstraction.Activities;
using EPiServer.DataAbstraction.RuntimeModel;
using EPiServer.DataAbstraction;
using EPiServer.DataAccess.Internal;
using EPiServer.Enterprise;
using EPiServer.Framework.Blobs;
using EPiServer.Framework.Cache;
using EPiServer.Framework.Initialization;
using EPiServer.Framework.Localization;
using EPiServer.Framework.Modules;
using EPiServer.Framework.Web.Resources;
using EPiServer.Framework;
using EPiServer.Scheduler;
using EPiServer.Security;
using EPiServer.ServiceLocation;
using EPiServer.Shell;
using EPiServer.VisualBuilder;
using EPiServer.Web.Routing;
using EPiServer.Web;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace EPiServer.Hosting;

public static class CmsStandInServiceCollectionExtensions
{
    public const string AuthenticationScheme = "CmsStandIn";

    public static IServiceCollection AddCmsStandIn(this IServiceCollection services, Action<CmsStandInOptions>? configure = null)
    {
        var options = new CmsStandInOptions();
        configure?.Invoke(options);
        services.AddSingleton(options);
        services.AddMemoryCache();
        services.AddHttpContextAccessor();
        Forward<ActivityLog>(services, typeof(IActivityQueryService));
        Forward<ContentTypeStore>(services, typeof(IContentTypeRepository));
        Forward<PropertyDefinitions>(services, typeof(IPropertyDefinitionRepository), typeof(IPropertyDefinitionTypeRepository), typeof(IPropertyDataFactory));
        Forward<ContentStore>(services, typeof(IContentRepository), typeof(IContentLoader), typeof(Core.IContentVersionRepository), typeof(IPermanentLinkMapper),
            typeof(IContentEvents), typeof(IContentModelUsage), typeof(IContentProviderManager), typeof(IPublishedStateAssessor), typeof(IContentSecurityEvents), typeof(IDataImportEvents));
        Forward<SiteResolver>(services, typeof(IApplicationResolver), typeof(IApplicationRepository), typeof(IUrlResolver));
        Forward<LanguageBranchRepository>(services, typeof(ILanguageBranchRepository), typeof(IContentLanguageSettingsHandler));
        // Registered by type, so the plug-in can wrap it around the LanguageBranchRepository singleton.
        services.AddSingleton<IGlobalFallbackLanguageRepository, LanguageBranchRepository>();
        Forward<ExternalContent>(services, typeof(IContentBinder), typeof(IContentBindingLoader), typeof(IContentSourceRegistry));
        Forward<ShellServices>(services, typeof(IFeatureEvaluator), typeof(IClientResourceService), typeof(IModuleResourceResolver), typeof(ICompositionMapper));
        Forward<ScheduledJobs>(services, typeof(IScheduledJobRepository), typeof(IScheduledJobExecutor));
        Forward<PrincipalAccessor>(services, typeof(IPrincipalAccessor));
        Forward<ModelScan>(services, typeof(IContentTypeModelScannerEvents));
        services.AddSingleton<ContentAssetHelper, ContentAssets>();
        services.AddSingleton<ILinkAttributeMatch, LinkAttributes>();
        services.AddSingleton<ISynchronizedObjectInstanceCache, MemoryObjectCache>();
        services.AddSingleton<IBlobFactory>(new FileBlobFactory(options.BlobPath ?? Path.Combine(Path.GetTempPath(), "cms-standin-blobs")));
        services.AddSingleton<IBackgroundContextFactory, BackgroundContextFactory>();
        services.AddSingleton(LocalizationService.Current);
        foreach (var type in new[] { typeof(DynamicDataStoreFactory), typeof(AncestorReferencesLoader), typeof(CategoryRepository), typeof(ProjectRepository),
            typeof(PropertyValueConverterFactory), typeof(EditUrlResolver), typeof(UIDescriptorRegistry), typeof(ContextCache), typeof(CurrentContentContext) })
        {
            services.AddSingleton(type);
        }

        services.AddHostedService<CmsStandInHost>();
        services.ConfigureHttpJsonOptions(json => json.SerializerOptions.Converters.Add(new JsonStringEnumConverter()));

        services.AddAuthentication(AuthenticationScheme).AddCookie(AuthenticationScheme, cookie =>
        {
            cookie.Events.OnRedirectToLogin = context => Status(context.Response, StatusCodes.Status401Unauthorized);
            cookie.Events.OnRedirectToAccessDenied = context => Status(context.Response, StatusCodes.Status403Forbidden);
        });
        services.AddAuthorization(authorization =>
        {
            authorization.AddPolicy("episerver:cmsadmin", policy => policy.RequireRole("CmsAdmins"));
            authorization.AddPolicy("episerver:cmsedit", policy => policy.RequireRole("CmsEditors", "CmsAdmins"));
        });
        return services;
    }

    private static void Forward<TService>(IServiceCollection services, params Type[] serviceTypes) where TService : class
    {
        services.AddSingleton<TService>();
        foreach (var serviceType in serviceTypes) services.AddSingleton(serviceType, sp => sp.GetRequiredService<TService>());
    }

    /// <summary>
    /// Signs the caller in with the user name and comma-separated roles it names. With
    /// instancePermissions (the address of the user's portal instance permissions) the user comes as
    /// from the hosting platform's identity: type "oid", that claim and an access token.
    /// </summary>
    internal static Task SignInAsync(HttpContext context, string user, string? roles, string? instancePermissions = null)
    {
        var claims = (roles ?? string.Empty).Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(role => new Claim(ClaimTypes.Role, role)).Prepend(new Claim(ClaimTypes.Name, user));
        if (instancePermissions is null)
            return context.SignInAsync(AuthenticationScheme, new ClaimsPrincipal(new ClaimsIdentity(claims, AuthenticationScheme)));

        var properties = new AuthenticationProperties();
        properties.StoreTokens([new AuthenticationToken { Name = "access_token", Value = Guid.NewGuid().ToString("N") }]);
        return context.SignInAsync(AuthenticationScheme, new ClaimsPrincipal(new ClaimsIdentity(claims.Append(new Claim("instance_permissions", instancePermissions)), "oid")), properties);
    }

    /// <summary>The loaded assemblies built on the host's API (the plug-in's, the site's), where the host looks for modules, models and jobs.</summary>
    internal static IEnumerable<Assembly> SiteAssemblies() => AppDomain.CurrentDomain.GetAssemblies()
        .Where(a => !a.IsDynamic && a.GetReferencedAssemblies().Any(r => r.Name == typeof(IContent).Assembly.GetName().Name));

    private static Task Status(HttpResponse response, int statusCode)
    {
        response.StatusCode = statusCode;
        return Task.CompletedTask;
    }
}

/// <summary>The content type scan: the types come from the models when the store is built; this announces it.</summary>
public sealed class ModelScan : IContentTypeModelScannerEvents
{
    public event EventHandler? SynchronizationCompleted;

    public void Completed() => SynchronizationCompleted?.Invoke(this, EventArgs.Empty);
}

internal sealed class CmsStandInHost(IServiceProvider services, ModelScan modelScan, ScheduledJobs jobs) : IHostedLifecycleService
{
    private readonly CancellationTokenSource _stopping = new();
    private InitializationEngine? _engine;

    public Task StartingAsync(CancellationToken cancellationToken) => Task.CompletedTask;
    public Task StartAsync(CancellationToken cancellationToken) => Task.CompletedTask;
    public Task StoppingAsync(CancellationToken cancellationToken) => Task.CompletedTask;

    public async Task StartedAsync(CancellationToken cancellationToken)
    {
        _engine = new InitializationEngine(services, CmsStandInServiceCollectionExtensions.SiteAssemblies().Prepend(typeof(IContent).Assembly));
        _engine.InitComplete += (_, _) => modelScan.Completed();
        await Task.Run(_engine.Initialize, cancellationToken);
        _ = jobs.RunScheduleAsync(_stopping.Token);
    }

    public Task StopAsync(CancellationToken cancellationToken)
    {
        _stopping.Cancel();
        // The host may be stopped twice at once (by its owner and by Run's shutdown): uninitialize once.
        Interlocked.Exchange(ref _engine, null)?.Uninitialize();
        return Task.CompletedTask;
    }

    public Task StoppedAsync(CancellationToken cancellationToken) => Task.CompletedTask;
}
