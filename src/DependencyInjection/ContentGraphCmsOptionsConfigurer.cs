/*
 * Copies the media host named in the site's routing settings into the CMS graph options whenever
 * the options system builds them. The routing settings are read through Value only when Configure
 * runs.
 */
using Microsoft.Extensions.Options;
using Dalnonix.Graph.Cms.Configuration;
using EPiServer.Web.Routing;

namespace Dalnonix.Graph.Cms.DependencyInjection
{
    /// <summary>
    /// Configures <see cref="GraphCmsOptions" />.
    /// </summary>
    internal sealed class ContentGraphCmsOptionsConfigurer : IConfigureOptions<GraphCmsOptions>
    {
        private readonly IOptions<RoutingOptions> _routingOptions;

        /// <summary>
        /// Initializes a new instance of <see cref="ContentGraphCmsOptionsConfigurer" />.
        /// </summary>
        /// <param name="routingOptions">RoutingOptions.</param>
        public ContentGraphCmsOptionsConfigurer(IOptions<RoutingOptions> routingOptions)
        {
            _routingOptions = routingOptions;
        }

        /// <summary>
        /// Configures options.
        /// </summary>
        /// <param name="options">GraphCmsOptions.</param>
        public void Configure(GraphCmsOptions options)
        {
            // A null, empty or whitespace-only host leaves options.MediaHost as earlier
            // configuration set it; any other value overwrites it.
            if (!string.IsNullOrWhiteSpace(_routingOptions.Value.MediaHost))
            {
                options.MediaHost = _routingOptions.Value.MediaHost;
            }
        }
    }
}
