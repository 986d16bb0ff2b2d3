/*
 * Extends IServiceCollection with two registration styles. Named methods add a NamedDescriptor
 * that maps the service type to the implementation and carries a string name, then also register
 * the implementation as itself so it can be resolved directly. Multi-interface methods register
 * the concrete type once and forward each interface to it through factory lambdas. Each method
 * returns the same collection, so calls can be chained. The default container reads only a
 * NamedDescriptor's type, lifetime and factory; the Name is visible only to code that inspects the
 * descriptors in the collection.
 */
using System.Diagnostics.CodeAnalysis;
using Microsoft.Extensions.DependencyInjection;

namespace Cyverex.ServiceManager.Common.Contracts.Dependency;

/// <summary>
/// 命名的依赖注入
/// </summary>
public sealed class NamedDescriptor : ServiceDescriptor
{
    /// <summary>
    /// Type-mapped form: the container builds implementationType with the given lifetime when
    /// serviceType is requested.
    /// </summary>
    public NamedDescriptor(string name, Type serviceType, Type implementationType, ServiceLifetime lifetime) : base(
        serviceType, implementationType, lifetime)
    {
        Name = name;
    }

    /// <summary>
    /// Instance form: the base constructor fixes the lifetime to singleton and hands out this exact
    /// object.
    /// </summary>
    public NamedDescriptor(string name, Type serviceType, object instance) : base(serviceType, instance)
    {
        Name = name;
    }

    /// <summary>
    /// Factory form: the delegate is called per the lifetime, e.g. once per scope for Scoped.
    /// </summary>
    public NamedDescriptor(string name, Type serviceType, Func<IServiceProvider, object> factory,
        ServiceLifetime lifetime) : base(serviceType, factory, lifetime)
    {
        Name = name;
    }

    /// <summary>
    /// Get-only and set only in the constructors, so a descriptor's name cannot change after it is
    /// added.
    /// </summary>
    public string Name { get; }
}

public static class DependencyExtension
{
    public static IServiceCollection AddTransient<TService, TImplementation>( this IServiceCollection services, string name) where TService : class where TImplementation : class, TService
    {
        services.Add(new NamedDescriptor(name, typeof(TService), typeof(TImplementation), ServiceLifetime.Transient));
        // Registers the concrete type as itself too, so consumers can ask for TImplementation
        // directly; calling this twice with different names adds the concrete registration twice.
        services.AddTransient<TImplementation>();
        return services;
    }

    /// <summary>
    /// The attribute tells trimming analysis to keep implementationType's public constructors,
    /// which the container calls by reflection.
    /// </summary>
    public static IServiceCollection AddTransient(this IServiceCollection services, Type serviceType, [DynamicallyAccessedMembers(DynamicallyAccessedMemberTypes.PublicConstructors)]Type implementationType, string name)
    {
        services.Add(new NamedDescriptor(name, serviceType, implementationType, ServiceLifetime.Transient));
        services.AddTransient(implementationType);
        return services;
    }

    public static IServiceCollection AddScoped<TService, TImplementation>(this IServiceCollection services, string name) where TService : class where TImplementation : class, TService
    {
        services.Add(new NamedDescriptor(name, typeof(TService), typeof(TImplementation), ServiceLifetime.Scoped));
        services.AddScoped<TImplementation>();
        return services;
    }

    public static IServiceCollection AddSingleton<TService, TImplementation>(this IServiceCollection services, string name) where TService : class where TImplementation : class, TService
    {
        services.Add(new NamedDescriptor(name, typeof(TService), typeof(TImplementation), ServiceLifetime.Singleton));
        services.AddSingleton<TImplementation>();
        return services;
    }

    /// <summary>
    /// Both interfaces resolve through the single TImplementation registration, so the same
    /// singleton object is returned for TService1, TService2 and TImplementation.
    /// </summary>
    public static IServiceCollection AddSingletons<TService1, TService2, TImplementation>(this IServiceCollection services)
        where TService1 : class where TService2 : class where TImplementation : class, TService1, TService2
    {
        services.AddSingleton<TImplementation>();
        // Without this forwarding, a separate AddSingleton<TService1, TImplementation> would build
        // a second, independent instance.
        services.AddSingleton<TService1>(sp => sp.GetRequiredService<TImplementation>());
        services.AddSingleton<TService2>(sp => sp.GetRequiredService<TImplementation>());
        return services;
    }

    /// <summary>
    /// Forwarding here only routes construction through TImplementation; because it is transient,
    /// each resolution of either interface still yields a new object.
    /// </summary>
    public static IServiceCollection AddTransients<TService1, TService2, TImplementation>(this IServiceCollection services)
        where TService1 : class where TService2 : class where TImplementation : class, TService1, TService2
    {
        services.AddTransient<TImplementation>();
        services.AddTransient<TService1>(sp => sp.GetRequiredService<TImplementation>());
        services.AddTransient<TService2>(sp => sp.GetRequiredService<TImplementation>());
        return services;
    }

    /// <summary>
    /// Same as the two-interface overload, extended to a third interface.
    /// </summary>
    public static IServiceCollection AddTransients<TService1, TService2, TService3, TImplementation>(this IServiceCollection services)
        where TService1 : class where TService2 : class where TService3 : class where TImplementation : class, TService1, TService2, TService3
    {
        services.AddTransient<TImplementation>();
        services.AddTransient<TService1>(sp => sp.GetRequiredService<TImplementation>());
        services.AddTransient<TService2>(sp => sp.GetRequiredService<TImplementation>());
        services.AddTransient<TService3>(sp => sp.GetRequiredService<TImplementation>());
        return services;
    }
}
