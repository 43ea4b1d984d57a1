/*
 * Resolves services lazily by reflection. The first request for a type builds its implementation
 * through its only public constructor, resolving each parameter recursively, and caches the result
 * under the service type. Two service types mapped to one implementation therefore get separate
 * instances.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace LorveDor.Installer.Container;

public sealed class ServiceProvider : IServiceProvider
{
    private readonly Dictionary<Type, object> services = new();
    private readonly Dictionary<Type, Type> serviceTypes = new();

    public ServiceProvider(IServiceCollection serviceCollection)
    {
        foreach (var descriptor in serviceCollection)
        {
            // A repeated service type overwrites the earlier mapping.
            serviceTypes[descriptor.ServiceType] = descriptor.ImplementationType;
        }
    }
    
    public object GetService(Type serviceType)
    {
        if (!services.TryGetValue(serviceType, out var instance))
        {
            instance = CreateInstance(serviceType);

            if (instance is null)
                throw new InvalidOperationException($"Failed to create instance for '{serviceType}'.");

            services[serviceType] = instance;
        }

        return instance;
    }

    private object? CreateInstance(Type serviceType)
    {
        if (!serviceTypes.TryGetValue(serviceType, out var implType))
            throw new InvalidOperationException($"Service type '{serviceType}' not registered.");

        // Single throws unless the implementation has exactly one public constructor.
        var ctor = implType.GetConstructors().Single();
        var args = ctor.GetParameters().Select(GetParameterValue).ToArray();

        return Activator.CreateInstance(implType, args);
    }

    /// <summary>
    /// Tries, in order, an already built instance, then a registered type (which is built now),
    /// then the parameter's default value, and otherwise throws. For example, a constructor with an
    /// unregistered "int retries = 3" receives 3.
    /// </summary>
    private object? GetParameterValue(ParameterInfo parameter)
    {
        if (services.TryGetValue(parameter.ParameterType, out var value))
            return value;

        if (serviceTypes.ContainsKey(parameter.ParameterType))
            return GetService(parameter.ParameterType);
        
        if (parameter.HasDefaultValue)
            return parameter.DefaultValue;

        throw new InvalidOperationException($"Service type '{parameter.ParameterType}' not registered.");
    }
}
