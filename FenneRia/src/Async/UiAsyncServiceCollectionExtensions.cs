/*
 * Rewrites a service collection so each non-keyed registration of the given interfaces resolves to
 * a UiAsyncProxy around the original implementation. Every interface is validated first, so an
 * unsupported one throws before the collection changes. Then the violation sink is added if
 * absent, and matching descriptors are replaced in place. Type and factory registrations move
 * under a fresh keyed InnerKey that the proxy factory resolves, while instance registrations are
 * wrapped directly; the proxy keeps the original lifetime.
 */
using System.Reflection;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace FenneRia.Async;

public static class UiAsyncServiceCollectionExtensions
{
    /// <summary>
    /// Wraps every non-keyed registration of the given interfaces in a <see cref="UiAsyncProxy"/>.
    /// The original registration is kept under a private key and resolved by the proxy.
    /// </summary>
    public static IServiceCollection DecorateForUiAsync(this IServiceCollection services, params Type[] interfaces)
    {
        ArgumentNullException.ThrowIfNull(services);
        ArgumentNullException.ThrowIfNull(interfaces);

        foreach (var serviceType in interfaces)
        {
            EnsureProxyable(serviceType);
        }

        services.TryAddSingleton<IUiThreadViolationSink, UiThreadViolationReporter>();

        foreach (var serviceType in interfaces)
        {
            for (var i = 0; i < services.Count; i++)
            {
                var descriptor = services[i];
                // The keyed check comes first; it also skips the inner registrations this loop
                // appends to the end of the list.
                if (descriptor.IsKeyedService || descriptor.ServiceType != serviceType)
                {
                    continue;
                }

                // A descriptor whose factory already belongs to a ProxyFactory was decorated
                // earlier, so a second call does not nest proxies.
                if (descriptor.ImplementationFactory?.Target is ProxyFactory)
                {
                    continue;
                }

                // Replacing at the same index keeps the registration's position among others of
                // the same service type.
                services[i] = Decorate(services, descriptor);
            }
        }

        return services;
    }

    private static ServiceDescriptor Decorate(IServiceCollection services, ServiceDescriptor descriptor)
    {
        var serviceType = descriptor.ServiceType;
        var instance = descriptor.ImplementationInstance;
        if (instance is not null)
        {
            return ServiceDescriptor.Describe(
                serviceType,
                new ProxyFactory(serviceType, instance, null).Create,
                descriptor.Lifetime);
        }

        // InnerKey does not override equality, so each decorated descriptor gets its own key,
        // compared by reference; two registrations of one interface never resolve each other's
        // inner service.
        var innerKey = new InnerKey(serviceType);
        var factory = descriptor.ImplementationFactory;
        // The keyed factory ignores the key argument and calls the original factory unchanged.
        services.Add(factory is not null
            ? new ServiceDescriptor(serviceType, innerKey, (provider, _) => factory(provider), descriptor.Lifetime)
            : ServiceDescriptor.DescribeKeyed(serviceType, innerKey, descriptor.ImplementationType!, descriptor.Lifetime));

        return ServiceDescriptor.Describe(
            serviceType,
            new ProxyFactory(serviceType, null, innerKey).Create,
            descriptor.Lifetime);
    }

    private static void EnsureProxyable(Type serviceType)
    {
        ArgumentNullException.ThrowIfNull(serviceType);

        if (!serviceType.IsInterface || serviceType.ContainsGenericParameters)
        {
            throw new ArgumentException($"{serviceType} is not a closed interface type.", nameof(serviceType));
        }

        // The interface and each interface it inherits are checked, since the proxy must implement
        // all of them.
        foreach (var type in serviceType.GetInterfaces().Prepend(serviceType))
        {
            var methods = type.GetMethods(
                BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Static |
                BindingFlags.Public | BindingFlags.NonPublic);
            foreach (var method in methods)
            {
                // Static members with a body need no proxy implementation and are skipped; static
                // abstract ones cannot be generated, so they throw.
                if (method.IsStatic)
                {
                    if (method.IsAbstract)
                    {
                        throw new NotSupportedException(
                            $"{type.Name}.{method.Name} is static abstract; DispatchProxy cannot implement it.");
                    }

                    continue;
                }

                // Plain ref or out parameters pass. A ref return, a ref struct such as Span<T>, or
                // a ref to one is rejected.
                if (method.ReturnType.IsByRef
                    || IsByRefLike(method.ReturnType)
                    || method.GetParameters().Any(parameter => IsByRefLike(parameter.ParameterType)))
                {
                    throw new NotSupportedException(
                        $"{type.Name}.{method.Name} uses a ref return or ref struct; DispatchProxy cannot forward it.");
                }
            }
        }
    }

    private static bool IsByRefLike(Type type) =>
        type.IsByRefLike || type.IsByRef && type.GetElementType()!.IsByRefLike;

    private sealed class InnerKey
    {
        private readonly Type _serviceType;

        public InnerKey(Type serviceType)
        {
            _serviceType = serviceType;
        }

        public override string ToString() => "UiAsync inner " + _serviceType.Name;
    }

    private sealed class ProxyFactory
    {
        private readonly Type _serviceType;
        private readonly object? _instance;
        private readonly object? _innerKey;

        public ProxyFactory(Type serviceType, object? instance, object? innerKey)
        {
            _serviceType = serviceType;
            _instance = instance;
            _innerKey = innerKey;
        }

        /// <summary>
        /// For instance registrations the captured object is used; otherwise the inner registration
        /// is resolved from the same provider that is building the proxy.
        /// </summary>
        public object Create(IServiceProvider provider) =>
            UiAsyncProxy.Create(
                _serviceType,
                _instance ?? provider.GetRequiredKeyedService(_serviceType, _innerKey),
                provider.GetRequiredService<IUiThreadViolationSink>());
    }
}
