/*
 * Stands in for the host's API: EPiServer.DependencyInjection, registration helpers for the
 * service collection.
 */
using Microsoft.Extensions.DependencyInjection;

namespace EPiServer.DependencyInjection;

public static class ServiceCollectionExtensions
{
    /// <summary>
    /// Registers <typeparamref name="TForward"/> as the instance resolved for
    /// <typeparamref name="TService"/>, with the lifetime <typeparamref name="TService"/> was registered with.
    /// </summary>
    public static IServiceCollection Forward<TService, TForward>(this IServiceCollection services)
        where TService : class, TForward
        where TForward : class
    {
        var lifetime = services.LastOrDefault(s => s.ServiceType == typeof(TService))?.Lifetime ?? ServiceLifetime.Transient;
        services.Add(new ServiceDescriptor(typeof(TForward), sp => sp.GetRequiredService<TService>(), lifetime));
        return services;
    }
}
