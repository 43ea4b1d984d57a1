/*
 * Registration helpers that check their arguments and append a ServiceDescriptor, plus
 * BuildServiceProvider and a typed GetRequiredService. Nothing records a lifetime: "singleton"
 * behaviour comes from ServiceProvider caching each instance it creates.
 */
using System;

namespace LorveDor.Installer.Container;

internal static class ServiceExtensions
{
    private static IServiceCollection Add(IServiceCollection collection, Type serviceType, Type implementationType)
    {
        if (serviceType is null)
            throw new ArgumentNullException(nameof(serviceType));

        if (implementationType is null)
            throw new ArgumentNullException(nameof(implementationType));

        var descriptor = new ServiceDescriptor(
            ServiceType: serviceType,
            ImplementationType: implementationType);

        collection.Add(descriptor);
        return collection;
    }

    public static IServiceCollection AddSingleton(this IServiceCollection services, Type serviceType, Type implementationType)
    {
        if (services is null)
            throw new ArgumentNullException(nameof(services));

        return Add(services, serviceType, implementationType);
    }

    public static IServiceCollection AddSingleton<TService, TImplementation>(this IServiceCollection services)
        where TService : class
        where TImplementation : class, TService
    {
        return AddSingleton(services, typeof(TService), typeof(TImplementation));
    }
    
    public static IServiceCollection AddSingleton<TService>(this IServiceCollection services)
        where TService : class
    {
        // Registers the type as its own implementation.
        return AddSingleton(services, typeof(TService), typeof(TService));
    }

    public static IServiceProvider BuildServiceProvider(this IServiceCollection services)
    {
        // The provider copies the registrations when it is constructed, so descriptors added
        // afterwards are not seen.
        return new ServiceProvider(services);
    }

    public static TService GetRequiredService<TService>(this IServiceProvider provider) 
        where TService : class
    {
        // Throws ArgumentNullException when the provider is null or the resolved object is not a
        // TService; an unregistered type already fails inside ServiceProvider with
        // InvalidOperationException.
        return (provider?.GetService(typeof(TService)) as TService) ?? throw new ArgumentNullException(nameof(provider));
    }
}
