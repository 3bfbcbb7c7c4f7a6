/*
 * The three-argument AddContentGraph that the public overloads forward to: binds the options,
 * applies the conventions, adds the HTTP clients and registers every service, mapper, schema
 * modifier, link, hosted service and controller of the add-on. The authentication scheme, when
 * given, is the one the GraphQL proxy's policy authenticates with.
 */
using Dalnonix.Graph.Cms;
using Dalnonix.Graph.Cms.Client;
using Dalnonix.Graph.Cms.Configuration;
using Dalnonix.Graph.Cms.Content;
using Dalnonix.Graph.Cms.Content.Mapping;
using Dalnonix.Graph.Cms.Content.Mapping.Metadata;
using Dalnonix.Graph.Cms.Content.Models.Experiences;
using Dalnonix.Graph.Cms.Content.Models.RichText;
using Dalnonix.Graph.Cms.ContentTypes;
using Dalnonix.Graph.Cms.ContentTypes.Links;
using Dalnonix.Graph.Cms.ContentTypes.Models;
using Dalnonix.Graph.Cms.Conventions;
using Dalnonix.Graph.Cms.DependencyInjection;
using Dalnonix.Graph.Cms.Evaluations;
using Dalnonix.Graph.Cms.Events;
using Dalnonix.Graph.Cms.HostedServices;
using Dalnonix.Graph.Cms.Infrastructure;
using Dalnonix.Graph.Cms.Job;
using Dalnonix.Graph.Cms.Job.ContentSynchronization;
using Dalnonix.Graph.Cms.Json;
using Dalnonix.Graph.Cms.LanguageSettings;
using Dalnonix.Graph.Cms.Logging;
using Dalnonix.Graph.Cms.Media;
using Dalnonix.Graph.Cms.SmoothRebuild;
using Dalnonix.Graph.Cms.UI.Preview;
using Dalnonix.Graph.Cms.UserInfo;
using Dalnonix.Graph.Core;
using Dalnonix.Graph.Core.Client;
using Dalnonix.Graph.Core.Configuration;
using Dalnonix.Graph.Core.Serializer;
using EPiServer.Cms.Shell.UI.Rest.LanguageSettings.Internal;
using EPiServer.DataAbstraction;
using EPiServer.DataAbstraction.Activities;
using EPiServer.DataAbstraction.Events;
using EPiServer.Events;
using EPiServer.Security;
using EPiServer.Validation;
using Microsoft.AspNetCore.Mvc.Razor;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Http;
using Microsoft.Extensions.Options;

namespace Dalnonix.Graph.DependencyInjection;

public static partial class ServiceCollectionExtensions
{
    /// <summary>
    /// Most registrations use TryAdd or TryAddEnumerable, so a service the host registered before
    /// this call keeps its own implementation, and calling the method again adds no duplicates.
    /// TryAddEnumerable skips only an identical service and implementation pair.
    /// </summary>
    public static IServiceCollection AddContentGraph(this IServiceCollection services,
        string authenticationScheme,
        Action<GraphCmsOptions>? configureOptions,
        Action<GraphConventionsBuilder>? configureConventions)
    {
        // Only services is checked; a null scheme or null option actions are accepted.
        ArgumentNullException.ThrowIfNull(services);

        var cmsOptions = services.AddOptions<GraphCmsOptions>();
        // The caller's action is registered here, before ContentGraphCmsOptionsConfigurer below.
        // Options setups run in registration order, so on the first call the configurer runs after
        // the caller's values are set.
        if (configureOptions is not null)
            cmsOptions.Configure(configureOptions);
        // All three option classes bind the same configuration section, and each takes only the
        // keys that match its own properties; for example, AppKey, AllowSendingLogs and
        // IncludeExpiredContentInEditorSearch all sit side by side in that section.
        services.AddOptions<GraphOptions>().BindConfiguration(GraphConfigurationConstants.ConfigurationSectionName);
        services.AddOptions<GraphLoggingOptions>().BindConfiguration(GraphConfigurationConstants.ConfigurationSectionName);
        services.AddOptions<GraphSearchProviderOptions>().BindConfiguration(GraphConfigurationConstants.ConfigurationSectionName);
        // Added with TryAddEnumerable, so repeated calls do not run this configurer twice on the
        // same options.
        services.TryAddEnumerable(ServiceDescriptor.Singleton<IConfigureOptions<GraphCmsOptions>, ContentGraphCmsOptionsConfigurer>());
        services.TryAddEnumerable(ServiceDescriptor.Singleton<IConfigureOptions<HttpClientFactoryOptions>, JobIdToHeaderClientConfigurer>());
        if (configureConventions is not null)
            services.ConfigureGraphConventions(configureConventions);

        // The proxy's policy always requires an authenticated user. With a null or empty scheme it
        // names no scheme of its own and relies on the host's default authentication.
        services.AddAuthorization(options => options.AddPolicy("ProxyAuthorizationPolicy", policy =>
        {
            if (!string.IsNullOrEmpty(authenticationScheme))
                policy.AddAuthenticationSchemes(authenticationScheme);
            policy.RequireAuthenticatedUser();
        }));

        services.AddHttpContextAccessor();
        // Uses the system clock unless a TimeProvider is already registered, for example a fake
        // one.
        services.TryAddSingleton(TimeProvider.System);
        // Transient because the HTTP client factory resolves a fresh handler for each handler
        // chain it builds, and one DelegatingHandler instance cannot be shared between chains.
        services.TryAddTransient<GraphExceptionHandler>();
        services.AddClients();
        // GraphExceptionHandler is added to this client's chain, so rejections thrown by handlers
        // inside it reach GraphClient's callers as HttpRequestException with 503, 429 or 504.
        services.AddHttpClient(GraphConfigurationConstants.ClientName, ConfigureClient)
            .AddHttpMessageHandler<GraphExceptionHandler>();
        // Same setup as the standard client, then Timeout is set to 4 minutes after
        // ConfigureClient runs, so it wins over any timeout that method sets. GraphClient uses
        // this client for the proxy's raw stream queries.
        services.AddHttpClient(GraphConfigurationConstants.ClientWithExtendedTimeoutName, (sp, client) =>
            {
                ConfigureClient(sp, client);
                client.Timeout = TimeSpan.FromMinutes(4);
            })
            .AddHttpMessageHandler<GraphExceptionHandler>();

        services.TryAddSingleton<IGraphSerializerOptionsFactory, JsonSerializerOptionsFactory>();
        services.TryAddSingleton<ISyncClient, SyncClient>();
        services.TryAddSingleton<IGraphClient, GraphClient>();
        services.TryAddSingleton<ILoggingSender, LoggingSender>();
        // One DefaultTaskRunner instance serves as the concrete service, as ITaskRunner and as the
        // hosted service, because both forwards resolve this singleton; the hosted service
        // therefore starts and stops the same object that other services receive.
        services.TryAddSingleton<DefaultTaskRunner>();
        // If the host already registered an ITaskRunner, that one is injected instead, while
        // DefaultTaskRunner still runs as a hosted service.
        services.TryAddSingleton<ITaskRunner>(sp => sp.GetRequiredService<DefaultTaskRunner>());
        services.AddHostedService(sp => sp.GetRequiredService<DefaultTaskRunner>());
        services.TryAddSingleton<IGraphPortalAvailabilityChecker, GraphPortalAvailabilityChecker>();
        services.TryAddSingleton<IGraphSynchronizationContextAccessor, GraphSynchronizationContextAccessor>();
        services.TryAddSingleton<GraphRequestHeadersProvider>();
        services.TryAddSingleton<IUserInfoResolver, UserInfoResolver>();
        services.TryAddSingleton<PreviewTokenService, JwtPreviewTokenService>();

        // Content types and conventions.
        services.TryAddSingleton<GraphConventionEvaluator>();
        // ActivatorUtilities fills the constructor from the provider but uses the
        // GraphConventionEvaluator passed here, matched by its type.
        services.TryAddSingleton<IIndexingEvaluator>(sp => ActivatorUtilities.CreateInstance<FeatureBasedGraphIndexingEvaluator>(
            sp, sp.GetRequiredService<GraphConventionEvaluator>()));
        services.TryAddSingleton<GraphConventionStore>();
        services.TryAddSingleton<ConventionComputedFieldMapper>();
        // By default the host starts hosted services one at a time in registration order, so
        // ConventionsHostedService starts before ContentTypeBaseProviderValidator, and both start
        // after DefaultTaskRunner above.
        services.AddHostedService<ConventionsHostedService>();
        services.AddHostedService<ContentTypeBaseProviderValidator>();
        services.TryAddSingleton<MappedContentTypeRepository>();
        services.TryAddSingleton<ContentTypeBaseSchemaResolver>();
        services.TryAddSingleton<GraphContentTypeDefinitions>();
        services.TryAddSingleton<ContentSchemaRepository>();
        services.TryAddSingleton<ContentTypeMapper>();
        services.TryAddSingleton<LanguageBranchProvider>();
        services.TryAddSingleton<GraphLinkResolver>();
        services.TryAddSingleton<IContentTypeIndexer, ContentTypeIndexer>();
        // Added beside the platform's other content type validators rather than replacing them.
        services.TryAddEnumerable(ServiceDescriptor.Singleton<IValidate<ContentType>, ContentTypeValidator>());
        // Resolved as an IEnumerable, the modifiers come back in this registration order.
        services.TryAddEnumerable(ServiceDescriptor.Singleton<IContentSchemaModifier, RemoveEmptyPropertiesSchemaModifier>());
        services.TryAddEnumerable(ServiceDescriptor.Singleton<IContentSchemaModifier, VariationSchemaModifier>());
        services.TryAddEnumerable(ServiceDescriptor.Singleton<IContentSchemaModifier, GraphReferenceSchemaModifier>());
        // Four link kinds; TryAddEnumerable lets the host register more IGraphLink implementations
        // beside them.
        services.TryAddEnumerable(ServiceDescriptor.Singleton<IGraphLink, DefaultGraphLink>());
        services.TryAddEnumerable(ServiceDescriptor.Singleton<IGraphLink, ItemsGraphLink>());
        services.TryAddEnumerable(ServiceDescriptor.Singleton<IGraphLink, AssetsGraphLink>());
        services.TryAddEnumerable(ServiceDescriptor.Singleton<IGraphLink, PathGraphLink>());

        // Content documents.
        services.TryAddEnumerable(ServiceDescriptor.Singleton<IContentIndexingRoot, SiteContentIndexingRoot>());
        services.TryAddSingleton<IContentIndexer, ContentIndexer>();
        services.TryAddSingleton<IContentIndexingLoader, ContentIndexingLoader>();
        services.TryAddSingleton<IContentReferenceResolver, ContentReferenceResolver>();
        services.TryAddSingleton<IContentSizeTracker, ContentSizeTracker>();
        // A singleton like the rest of this block, so each service is built once and shared by all
        // indexing runs.
        services.TryAddSingleton<ContentConverter>();
        services.TryAddSingleton<ContentMapper>();
        services.TryAddSingleton<CustomPropertyFilter>();
        // A singleton, so handlers attached to ContentIndexed stay attached for the application's
        // lifetime, and every indexer run raises the same event.
        services.TryAddSingleton<ContentIndexEvents>();
        services.TryAddSingleton<FallbackLanguageEvaluator>();
        services.TryAddSingleton<PropertyMapperResolver>();
        services.TryAddSingleton<PropertyValueMapper>();
        services.TryAddSingleton<ContentFeatureMapper>();
        services.TryAddSingleton<ContentBaseTypeMapper>();
        services.TryAddSingleton<AclResolver>();
        services.TryAddSingleton<DefaultValueMapper>();
        services.TryAddSingleton<ContentPathResolver>();
        services.TryAddSingleton<FallbackAwareContentItemLoader>();
        services.TryAddSingleton<PublicUrlResolver>();
        services.TryAddSingleton<GraphUrlResolver>();
        services.TryAddSingleton<PermanentUrlMapper>();
        services.TryAddSingleton<PermanentLinkCacheWarmup>();
        services.TryAddSingleton<ParallelReferenceProducer>();
        services.TryAddSingleton<StructuredJsonWriter>();
        services.TryAddSingleton<LayoutConverter>();
        services.TryAddSingleton<IndexedContentPropertiesConverter>();
        // Base-type mappers are enumerated in this registration order; each one reports through
        // IsBaseTypeSupported which content bases it covers.
        services.TryAddEnumerable(ServiceDescriptor.Singleton<IContentBaseTypeMapper, ContentUrlMapper>());
        services.TryAddEnumerable(ServiceDescriptor.Singleton<IContentBaseTypeMapper, ContentMediaBaseTypeMapper>());
        services.TryAddEnumerable(ServiceDescriptor.Singleton<IContentBaseTypeMapper, PageBaseTypeMapper>());
        services.TryAddEnumerable(ServiceDescriptor.Singleton<IContentBaseTypeMapper, CategoriesBaseTypeMapper>());
        services.TryAddEnumerable(ServiceDescriptor.Singleton<IContentBaseTypeMapper, CompositionBaseTypeMapper>());
        services.TryAddEnumerable(ServiceDescriptor.Singleton<IContentFeatureMapper, LocalizationContentFeatureMapper>());
        services.AddGlobalContractMappers();
        services.TryAddAndForwardConverter<BlockMapper>()
            .TryAddAndForwardConverter<CategoryMapper>()
            .TryAddAndForwardConverter<CollectionListMapper>()
            .TryAddAndForwardConverter<ContentAreaMapper>()
            .TryAddAndForwardConverter<ContentAreaItemMapper>()
            .TryAddAndForwardConverter<LinkItemMapper>()
            .TryAddAndForwardConverter<MultipleValueMapper>()
            .TryAddAndForwardConverter<PageTypeMapper>()
            .TryAddAndForwardConverter<UrlMapper>()
            .TryAddAndForwardConverter<XhtmlStringMapper>()
            .TryAddAndForwardConverter<ContentReferenceIndexer>()
            .TryAddAndForwardConverter<LinkItemCollectionIndexer>()
            .TryAddAndForwardConverter<JsonIndexer>()
            .TryAddAndForwardConverter<JsonStringListIndexer>()
            .TryAddAndForwardConverter<JsonIntegerListIndexer>()
            .TryAddAndForwardConverter<JsonDoubleListIndexer>()
            .TryAddAndForwardConverter<JsonDateListIndexer>()
            .TryAddAndForwardConverter<JsonContentReferenceListIndexer>();

        // Media.
        services.TryAddSingleton<MediaInfoStore>();
        // The media info sources, cache and sidecar store are singletons, so every mapper that
        // reads media info shares them and the MediaInfoStore registered above.
        services.TryAddSingleton<BlobMetadataMediaInfoSource>();
        services.TryAddSingleton<SidecarMediaInfoSource>();
        services.TryAddSingleton<MediaInfoCache>();
        services.TryAddSingleton<MediaSidecarStore>();
        services.TryAddSingleton<MediaTextExtractor>();

        // Events, jobs and smooth rebuild.
        services.TryAddSingleton<EventIndexer>();
        // EventIndexer is registered once, and each of the four subscriber interfaces forwards to
        // that instance, so one object receives all these event kinds. Registering them by type
        // instead would create four separate instances.
        services.TryAddSingleton<IEventSubscriber<ContentTypeDeletedEvent>>(sp => sp.GetRequiredService<EventIndexer>());
        services.TryAddSingleton<IEventSubscriber<ContentTypeBatchSavedEvent>>(sp => sp.GetRequiredService<EventIndexer>());
        services.TryAddSingleton<IEventSubscriber<EPiServer.Core.CommonDraftAssignedEvent>>(sp => sp.GetRequiredService<EventIndexer>());
        services.TryAddSingleton<IEventSubscriber<EPiServer.ContentSources.ContentSourceItemsEvent>>(sp => sp.GetRequiredService<EventIndexer>());
        services.TryAddSingleton<IContentEventSourceResolver, ContentEventSourceResolver>();
        services.TryAddSingleton<DeltaSynchronizationJobStore>();
        services.TryAddSingleton<IndexingJournalService>();
        services.TryAddSingleton<ContentIndexingJobService>();
        services.TryAddSingleton<DeltaSynchronizationJobService>();
        services.TryAddEnumerable(ServiceDescriptor.Singleton<ITruncateRestriction, DeltaSynchronizationActivityTruncateRestriction>());
        services.TryAddSingleton<ISmoothRebuildStateStore, SmoothRebuildStateStore>();
        services.TryAddSingleton<ISmoothRebuildClient, SmoothRebuildClient>();
        services.TryAddSingleton<IProvisioningOperationClient, ProvisioningOperationClient>();
        services.TryAddSingleton<SmoothRebuildService>();
        // The host's repository is wrapped: the decorator takes the host's instance as its inner one.
        var hostLanguages = services.LastOrDefault(d => d.ServiceType == typeof(IGlobalFallbackLanguageRepository));
        // Takes the last registration, the one a single resolve returns, and wraps it only when it
        // names a concrete type; factory or instance registrations are left as they are. A second
        // call of this method finds the decorator's factory descriptor, whose ImplementationType
        // is null, so it does not wrap twice.
        if (hostLanguages?.ImplementationType is { } hostLanguagesType)
        {
            // The host's type is registered again under itself with its original lifetime; TryAdd
            // leaves an existing registration alone. The interface then maps to a factory that
            // builds GraphGlobalFallbackLanguageRepository around the resolved host instance, so a
            // singleton host type gives a singleton decorator holding the singleton inner
            // repository. Earlier registrations of the interface stay in place.
            services.Remove(hostLanguages);
            services.TryAdd(new ServiceDescriptor(hostLanguagesType, hostLanguagesType, hostLanguages.Lifetime));
            services.Add(new ServiceDescriptor(typeof(IGlobalFallbackLanguageRepository), sp =>
                ActivatorUtilities.CreateInstance<GraphGlobalFallbackLanguageRepository>(sp, sp.GetRequiredService(hostLanguagesType)), hostLanguages.Lifetime));
        }

        services.AddInternalMvcControllers<ContentGraphCmsModule>();
        // Appended after the existing formats, so the default locations are searched first; {1} is
        // the controller name and {0} the view name, for example /UI/Views/Home/Index.cshtml.
        services.Configure<RazorViewEngineOptions>(options => options.ViewLocationFormats.Add("/UI/Views/{1}/{0}.cshtml"));
        // Returns the same collection so calls can be chained.
        return services;
    }
}
