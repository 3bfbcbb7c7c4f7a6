/*
 * Stands in for the host's API: EPiServer.ServiceLocation, background contexts (work run outside
 * a request, optionally as a given principal) and service lookups on an IServiceProvider.
 */
using System.Diagnostics.CodeAnalysis;
using System.Security.Principal;
using Microsoft.Extensions.DependencyInjection;

namespace EPiServer.ServiceLocation;

/// <summary>A context for work outside a request; disposing it restores the previous one.</summary>
public interface IBackgroundContext : IDisposable
{
}

public interface IBackgroundContextFactory
{
    IBackgroundContext Create();

    IBackgroundContext Create(IPrincipal principal);
}

public static class ServiceProviderExtensions
{
    /// <summary>Gets the registered instance of <typeparamref name="TService"/>; false when there is none.</summary>
    public static bool TryGetExistingInstance<TService>(this IServiceProvider serviceProvider, [NotNullWhen(true)] out TService? instance)
        where TService : class
    {
        instance = serviceProvider.GetService<TService>();
        return instance is not null;
    }
}
