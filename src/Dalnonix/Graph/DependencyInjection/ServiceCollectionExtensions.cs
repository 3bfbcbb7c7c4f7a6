/*
 * Registers the add-on's services: mappers for shared content contracts, property converters,
 * internal MVC controllers, and five named HTTP clients. All five clients call the configured
 * gateway with Basic credentials. Every client except the logging one runs an exception handler, a
 * job-id header handler and a standard resilience pipeline; the pipelines differ in rate limits,
 * timeouts and which failures or methods are retried. AddClients and TryAddAndForwardConverter
 * check the collection first, so calling them again adds nothing. The public AddContentGraph
 * overloads all forward to a three-argument form, passing an empty scheme or null conventions for
 * whatever the caller left out.
 */
using System.Net;
using System.Reflection;
using EPiServer.DependencyInjection;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Http.Resilience;
using Microsoft.Extensions.Options;
using Dalnonix.Graph.Core;
using Dalnonix.Graph.Cms;
using Dalnonix.Graph.Cms.Client;
using Dalnonix.Graph.Cms.Configuration;
using Dalnonix.Graph.Cms.Http;
using Dalnonix.Graph.Cms.Conventions;
using Dalnonix.Graph.Cms.Content.Mapping;
using Dalnonix.Graph.Cms.Content.Mapping.Metadata.GlobalContracts;
using Dalnonix.Graph.Core.Configuration;
using GraphExceptionHandler = Dalnonix.Graph.Core.GraphExceptionHandler;

namespace Dalnonix.Graph.DependencyInjection {
    
    public static partial class ServiceCollectionExtensions
    {
        public static IServiceCollection AddContentGraph(
            this IServiceCollection services,
            Action<GraphCmsOptions>? configureOptions = null)
            => services.AddContentGraph(string.Empty, configureOptions, null);

        /// <summary>
        /// A call that omits the conventions argument fits both this overload and the one above;
        /// the priority makes the compiler pick this one instead of reporting an ambiguity.
        /// </summary>
        [System.Runtime.CompilerServices.OverloadResolutionPriority(1)]
        public static IServiceCollection AddContentGraph(this IServiceCollection services, 
            Action<GraphCmsOptions>? configureOptions = null,
            Action<GraphConventionsBuilder>? configureConventions = null)
            => services.AddContentGraph(string.Empty, configureOptions, configureConventions);

        public static IServiceCollection AddContentGraph(this IServiceCollection services, 
            string authenticationScheme,
            Action<GraphCmsOptions>? configureOptions = default)
            => services.AddContentGraph(authenticationScheme, configureOptions, null);

        public static IServiceCollection ConfigureGraphConventions(
            this IServiceCollection services,
            Action<GraphConventionsBuilder> configure)
        {
            ArgumentNullException.ThrowIfNull(services);

            // The builder is not run here; it runs when GraphConventionOptions is first built, and
            // it edits that options instance in place.
            services.Configure<GraphConventionOptions>(options =>
            {
                configure(new GraphConventionsBuilder(options));
            });
            return services;
        }

        private static IServiceCollection AddClients(this IServiceCollection services)
        {
            // The Marker registration is a sentinel, so a second call returns before adding any
            // named client again.
            if (services.Any(x => x.ServiceType == typeof(Marker)))
            {
                return services;
            }
            
            services.AddSingleton<Marker>(); // hack to detect previous AddClients
            
            // Events logging needs to use an outside-channel, because the graph endpoints add an added second-or-two to response times
            // We need pipelines applied which includes *timeouts* and *retry strategies* 
            // But, we need the individual calls to be quick and not block the customer's main pipeline
            // Therefore, we split the clients here
            services.TryAddTransient<JobIdHeaderHandler>();
            // Handlers run outermost first in the order they are added, so the resilience pipeline
            // sits innermost. Its retries repeat only the inner send, and the two handlers above
            // it see just the final outcome.
            services.AddHttpClient("Dalnonix.Graph.Cms.Client.Default",
                    ConfigureClient)
                .AddHttpMessageHandler<GraphExceptionHandler>()
                .AddHttpMessageHandler<JobIdHeaderHandler>()
                .AddStandardResilienceHandler(ConfigureDefaultResilience);
            
            services.AddHttpClient("Dalnonix.Graph.Cms.Client.ExtendedTimeout", 
                    ConfigureClient)
                .AddHttpMessageHandler<GraphExceptionHandler>()
                .AddHttpMessageHandler<JobIdHeaderHandler>()
                .AddStandardResilienceHandler(options =>
                {
                    // Up to 128 requests run at once and 1024 more wait in the queue; anything
                    // beyond that is rejected by the rate limiter rather than queued.
                    options.RateLimiter.DefaultRateLimiterOptions.PermitLimit = 128;
                    options.RateLimiter.DefaultRateLimiterOptions.QueueLimit = 1024;
                    
                    //extend the retry behaviours of the standard handler to not only retry safe requests
                    options.Retry.ShouldHandle = (args) => IsGraphTransientError(args);
                    
                    //extend the timeout to 4 minutes
                    options.AttemptTimeout.Timeout = TimeSpan.FromMinutes(4);
                    
                    //double the sampling duration of the standard handler, to allow for longer requests
                    options.CircuitBreaker.SamplingDuration = TimeSpan.FromMinutes(8);

                    //extend the total timeout to 12 minutes, to account for 2 attempts
                    options.TotalRequestTimeout.Timeout = TimeSpan.FromMinutes(12);
                });
            
            //Schema calls might do extra-load processing by plugins, which demands a longer timeout than the default
            services.AddHttpClient("Dalnonix.Graph.Cms.Client.Extract",
                    ConfigureClient)
                .AddHttpMessageHandler<GraphExceptionHandler>()
                .AddHttpMessageHandler<JobIdHeaderHandler>()
                .AddStandardResilienceHandler(options =>
                {
                    // ShouldHandle is set after this call, so it overrides any retry predicate
                    // that Configure sets.
                    ExtractClientResilience.Configure(options);
                    
                    //extend the retry behaviours of the standard handler to not only retry safe requests
                    options.Retry.ShouldHandle = IsGraphTransientError;
                });

            services.AddHttpClient("Dalnonix.Graph.Cms.SmoothRebuild.ProvisioningOperationClient",
                    ConfigureClient)
                .AddHttpMessageHandler<GraphExceptionHandler>()
                .AddHttpMessageHandler<JobIdHeaderHandler>()
                .AddStandardResilienceHandler(options =>
                {
                    ConfigureDefaultResilience(options);
                    
                    // Retries still use IsGraphTransientError for safe methods, but POST, PUT,
                    // PATCH and DELETE calls are sent once and never repeated.
                    options.Retry.DisableForUnsafeHttpMethods();
                });

            // This client has no resilience pipeline, so it gets no retries, rate limit or circuit
            // breaker, and the 10-second HttpClient timeout is its only time bound.
            services.AddHttpClient("Dalnonix.Graph.Cms.Logging.LoggingSender",
                    (sp, client) =>
                    {
                        ConfigureClient(sp, client);
                        client.Timeout = TimeSpan.FromSeconds(10);
                })
                .AddHttpMessageHandler<GraphExceptionHandler>()
                .AddHttpMessageHandler<JobIdHeaderHandler>();

            return services;
        }

        private static IServiceCollection AddGlobalContractMappers(this IServiceCollection services)
        {
            // The concrete mappers are registered first so that the enumerable registrations below
            // can resolve them.
            services.TryAddSingleton<GlobalContractsMapper>();

            services.TryAddSingleton<ItemMapper>();
            services.TryAddSingleton<AssetMapper>();
            services.TryAddSingleton<ImageMapper>();
            services.TryAddSingleton<ChangesetMapper>();

            // Each forwarding factory returns the concrete singleton, so resolving ItemMapper
            // directly or through IEnumerable<IContentBaseTypeMapper> yields one shared instance.
            // TryAddEnumerable skips a pair it already holds, so repeated calls add no duplicates.
            services.TryAddEnumerable(ServiceDescriptor.Singleton<IContentBaseTypeMapper, ItemMapper>(sp => sp.GetRequiredService<ItemMapper>()));
            services.TryAddEnumerable(ServiceDescriptor.Singleton<IContentBaseTypeMapper, AssetMapper>(sp => sp.GetRequiredService<AssetMapper>()));
            services.TryAddEnumerable(ServiceDescriptor.Singleton<IContentBaseTypeMapper, ImageMapper>(sp => sp.GetRequiredService<ImageMapper>()));
            services.TryAddEnumerable(ServiceDescriptor.Singleton<IContentBaseTypeMapper, ChangesetMapper>(sp => sp.GetRequiredService<ChangesetMapper>()));
                   
            return services;
        }

        private static IServiceCollection TryAddAndForwardConverter<TConverter>(this IServiceCollection services) where TConverter : class, IPropertyMapper
        {
            // Once a converter type is registered, it is neither added nor forwarded a second
            // time, so IPropertyMapper never receives a duplicate entry for it.
            if (services.Any(s => s.ServiceType == typeof(TConverter)))
                return services;

            services.AddSingleton<TConverter>();
            // Makes IPropertyMapper resolve to the same TConverter singleton instead of creating a
            // second instance.
            services.Forward<TConverter, IPropertyMapper>();

            return services;
        }

        private static IMvcBuilder AddInternalMvcControllers<TControllerAssembly>(this IServiceCollection services)
        {
            // Returns the MVC builder so callers can keep configuring it; the feature provider
            // decides which controllers the type argument's assembly contributes.
            var controllers = services.AddControllers();

            controllers.ConfigureApplicationPartManager(manager =>
            {
                manager.FeatureProviders.Add(new InternalMvcControllerFeatureProvider<TControllerAssembly>());
            });

            return controllers;
        }

        private static void ConfigureClient(IServiceProvider serviceProvider, HttpClient client)
        {
            // This runs each time the factory creates one of these clients, so options are read at
            // that moment and not at registration.
            var options = serviceProvider.GetRequiredService<IOptions<GraphOptions>>();
            // The key and secret are joined with a colon, encoded as UTF-8 and then Base64; for
            // example, key "a" and secret "b" give "a:b", which becomes "YTpi".
            var auth = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(options.Value.AppKey + ":" + options.Value.Secret));

            client.BaseAddress = options.Value.GatewayAddress;
            // The version comes from the assembly holding this code, not from the host
            // application.
            client.DefaultRequestHeaders.UserAgent.ParseAdd($"DalnonixGraph/{Assembly.GetExecutingAssembly().GetName().Version} (.NET)");
            client.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Basic", auth);
        }

        private static void ConfigureDefaultResilience(HttpStandardResilienceOptions options)
        {
            //support very big traffic spikes
            options.RateLimiter.DefaultRateLimiterOptions.PermitLimit = 128;
            // These are the same burst limits the extended-timeout client uses, so changing them
            // here does not change that client.
            options.RateLimiter.DefaultRateLimiterOptions.QueueLimit = 1024;
            
            //extend the retry behaviours of the standard handler to not only retry safe requests
            options.Retry.ShouldHandle = IsGraphTransientError;
            
            //default configuration for StandardHandler
            //https://learn.microsoft.com/en-us/dotnet/core/resilience/http-resilience?tabs=dotnet-cli#standard-resilience-handler
            
            //but, changed timeouts to address cold-start issues:
            options.AttemptTimeout.Timeout = TimeSpan.FromSeconds(20);
            
            //double the sampling duration of the standard handler, to allow for longer requests
            options.CircuitBreaker.SamplingDuration = TimeSpan.FromSeconds(40);
            options.TotalRequestTimeout.Timeout = TimeSpan.FromSeconds(120);
        }
        
        /// <summary>
        /// status codes that require some time to become resolved
        /// </summary>
        private static ValueTask<bool> IsGraphTransientError(Polly.Retry.RetryPredicateArguments<HttpResponseMessage> args)
        {
            // When the attempt threw instead of returning a response, Result is null, the pattern
            // fails and the decision falls through to the standard predicate.
            if (args.Outcome.Result is { StatusCode: HttpStatusCode.ServiceUnavailable or (HttpStatusCode)522 or (HttpStatusCode)524 })
            {
                return ValueTask.FromResult(true);
            }
            
            // This handles the remaining cases, such as exceptions and other status codes, the
            // same way the standard handler would.
            return ValueTask.FromResult(HttpClientResiliencePredicates.IsTransient(args.Outcome));
        }

        /// <summary>
        /// The type carries no members; its presence in the collection is the only thing AddClients
        /// checks.
        /// </summary>
        class Marker
        {
        }
     }
}
