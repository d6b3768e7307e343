/*
 * Registers the shared Connect services as singletons through TryAdd, so any service type a host
 * registered earlier keeps the host's registration. Each interface that has a concrete
 * registration resolves through that concrete singleton, so both names yield one instance.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using FenneRia.Connect.Common;
using FenneRia.Connect.Core.Capabilities;
using FenneRia.Connect.Core.Policy;

namespace FenneRia.Connect.Core.Registration
{
    /// <summary>
    /// Registers the shared Connect runtime — capability services, policy, configuration — for both app 
    /// hosts and the MCP server.
    /// </summary>
    public static class ConnectServiceCollectionExtensions
    {
        public static IServiceCollection AddFenneRiaConnect(this IServiceCollection services, string dataRoot)
        {
            // Code that takes ConnectShutdownSignal directly and code that takes the interface
            // share one instance and therefore one shutdown state.
            services.TryAddSingleton<ConnectShutdownSignal>();
            services.TryAddSingleton<IConnectShutdownSignal>(sp => sp.GetRequiredService<ConnectShutdownSignal>());

            services.TryAddSingleton<IConnectWriteGate, SettingsWriteGate>();
            services.TryAddSingleton<IConnectEntitlementGate, LicenseEntitlementGate>();

            // The factory captures dataRoot, and ConnectWorkspace places its default folder under
            // it when no override is configured.
            services.TryAddSingleton(sp => new ConnectWorkspace(sp.GetRequiredService<FenneRia.Services.Services.Settings.ISettingsService>(), dataRoot));
            services.TryAddSingleton<IConnectWorkspace>(sp => sp.GetRequiredService<ConnectWorkspace>());

            // Constructor injection fills CapabilityPolicy's auth, settings and site repository
            // from registrations this method does not add.
            services.TryAddSingleton<CapabilityPolicy>();
            services.TryAddSingleton<ICapabilityPolicy>(sp => sp.GetRequiredService<CapabilityPolicy>());

            // Capability-area services. Registered here, in one place, rather than left to whichever host happens to 
            // resolve one.
            services.TryAddSingleton<ISearchCapability, SearchCapability>();
            services.TryAddSingleton<ICatalogCapability, CatalogCapability>();
            services.TryAddSingleton<IItemCapability, ItemCapability>();
            // IndexCapability also needs ISiteScanService and a logger, neither of which is
            // registered here.
            services.TryAddSingleton<IIndexCapability, IndexCapability>();
            services.TryAddSingleton<IJobCapability, JobCapability>();
            services.TryAddSingleton<IMutationCapability, MutationCapability>();
            services.TryAddSingleton<IWorkspaceCapability, WorkspaceCapability>();
            services.TryAddSingleton<ISyncCapability, SyncCapability>();

            // The same collection is returned so that registrations can be chained.
            return services;
        }
    }
}
