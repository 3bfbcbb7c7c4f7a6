/*
 * Adds JobIdHeaderHandler to the handler pipeline of exactly two named HttpClient
 * registrations, so their requests pass through it. Every other name, including the default one
 * that the parameterless overload forwards, is left unchanged.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Http;
using Microsoft.Extensions.Options;

using Dalnonix.Graph.Cms.Http;

namespace Dalnonix.Graph.Cms.DependencyInjection;

internal sealed class JobIdToHeaderClientConfigurer : IConfigureNamedOptions<HttpClientFactoryOptions>
{
    public void Configure(HttpClientFactoryOptions options)
    {
        Configure(Options.DefaultName, options);
    }

    public void Configure(string name, HttpClientFactoryOptions options)
    {
        if (name == "Dalnonix.Graph.Core.GraphClient.Client" ||
            name == "Dalnonix.Graph.Core.GraphClient.Client.Extended")
        {
            // The handler is resolved from the builder's service provider each time a pipeline is
            // built, not once when options are configured.
            options.HttpMessageHandlerBuilderActions.Add(b =>
                 b.AdditionalHandlers.Add(b.Services.GetRequiredService<JobIdHeaderHandler>()));
        }
    }
}
