/*
 * Registers the MCP endpoint listener and its defaults in a dependency injection container. The
 * configure callback runs at once on a fresh options object, which is registered as a singleton.
 * The listener is built lazily from the container and pulls every capability, both gates, the
 * audit sink, the shutdown signal and the logger factory, so the caller must register those before
 * it is first resolved.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using FenneRia.Connect.Common;
using FenneRia.Connect.Mcp.Hosting;

namespace FenneRia.Connect.Mcp.Registration;

/// <summary>
/// Registers the MCP endpoint host. Consumers configure <see cref="McpEndpointOptions"/> and supply the
/// capability singletons through their own container.
/// </summary>
public static class McpServiceCollectionExtensions
{
    public static IServiceCollection AddFenneRiaConnectMcp(this IServiceCollection services,
        Action<McpEndpointOptions> configure)
    {
        var options = new McpEndpointOptions();
        configure(options);

        // TryAdd keeps any earlier registration, so on a second call configure still runs but its
        // options are discarded; the null audit sink is only a fallback.
        services.TryAddSingleton(options);
        services.TryAddSingleton<IConnectAuditSink>(NullConnectAuditSink.Instance);
        services.TryAddSingleton<ConnectShutdownSignal>();
        // The status interface resolves to the listener singleton itself, so both share one
        // instance.
        services.TryAddSingleton<IMcpEndpointStatus>(sp => sp.GetRequiredService<McpEndpointListener>());
        services.TryAddSingleton<McpEndpointListener>(sp => new McpEndpointListener(
            sp.GetRequiredService<McpEndpointOptions>(),
            sp.GetRequiredService<ISearchCapability>(),
            sp.GetRequiredService<ICatalogCapability>(),
            sp.GetRequiredService<IItemCapability>(),
            sp.GetRequiredService<IIndexCapability>(),
            sp.GetRequiredService<IJobCapability>(),
            sp.GetRequiredService<IMutationCapability>(),
            sp.GetRequiredService<IWorkspaceCapability>(),
            sp.GetRequiredService<ISyncCapability>(),
            sp.GetRequiredService<IConnectWriteGate>(),
            sp.GetRequiredService<IConnectEntitlementGate>(),
            sp.GetRequiredService<IConnectAuditSink>(),
            sp.GetRequiredService<ConnectShutdownSignal>(),
            sp.GetRequiredService<Microsoft.Extensions.Logging.ILoggerFactory>()));

        return services;
    }
}
