/*
 * Holds a fixed array of service interface types drawn from the service, integration, persistence,
 * policy and shell namespaces, along with a small reporter class. The array has no logic of its
 * own. The reporter implements IUiThreadViolationSink by handing every report straight to the
 * static UiThread.ReportViolation, which puts that static call behind an interface.
 */
using FenneRia.Services.Services;
using FenneRia.Services.Services.Auth;
using FenneRia.Services.Services.Comparison;
using FenneRia.Services.Services.Licensing;
using FenneRia.Services.Services.Lifecycle;
using FenneRia.Services.Services.Observability;
using FenneRia.Services.Services.Operations;
using FenneRia.Services.Services.Search;
using FenneRia.Services.Services.Settings;
using FenneRia.Services.Services.SiteGroups;
using FenneRia.Services.Services.Time;
using FenneRia.Services.Services.Workspace;
using FenneRia.Integration.Graph;
using FenneRia.Persistence.Data;
using FenneRia.Connect.Core.Policy;
using FenneRia.Shell;
using FenneRia.Services.Services.Feedback;
using FenneRia.Services.Services.Orchestration;
using FenneRia.Services.Feedback;
using FenneRia.Common;

namespace FenneRia.Async;

internal static class ExplorerUiAsyncServices
{
    /// <summary>
    /// Entries are interface types, not implementations. The collection expression builds this
    /// Type[] once, when the static class is initialised. Listing an interface here is how it is
    /// named as one of the decorated services, and order has no effect on how this code uses the
    /// array.
    /// </summary>
    internal static readonly Type[] Decorated =
    [
        typeof(ISettingsService),
        typeof(ISitesService),
        typeof(IJobService),
        typeof(IDisplayTimeService),
        typeof(IAnalysisService),
        typeof(IUpdateService),
        typeof(IFileManagerSearchService),
        typeof(IExternalUrlLauncher),
        typeof(ILocalFileWriter),
        typeof(ISiteScanService),
        typeof(ISiteGroupService),
        typeof(IGraphDriveService),
        typeof(IDriveIndexQueryService),
        typeof(IUserService),
        typeof(ITermsService),
        typeof(ISearchDispatcher),
        typeof(IFileTransferService),
        typeof(IFeedbackService),
        typeof(IExplorerBehaviorService),
        typeof(IAuthService),
        typeof(ITenantDbMigrationService),
        typeof(ISyncService),
        typeof(ISiteRepository),
        typeof(IRecycleBinService),
        typeof(IRecycleBinRestoreService),
        typeof(IRecycleBinCacheService),
        typeof(IReconciliationExecutionService),
        typeof(IGraphBrowsingService),
        typeof(IExportService),
        typeof(IDriveIndexRepository),
        typeof(IComparisonJobDispatcher),
        typeof(IAppRestartService),
        typeof(ICrashReportService),
        typeof(IFileManagerWorkspaceSessionStore),
        typeof(IPostLoginInitializer),
        typeof(IFileBrowsingService),
        typeof(IWorkspaceTransferService),
        typeof(IPendingCrashPromptService),
        typeof(IDiagnosticBundleBuilder),
        typeof(IWindowCloseBehaviorProvider),
        typeof(IConnectWorkspace),
        typeof(ILicenseService)
    ];
}

/// <summary>
/// Stateless, so one instance can be shared by any number of callers.
/// </summary>
public sealed class UiThreadViolationReporter : IUiThreadViolationSink
{
    public void Report(string access, string callSite)
    {
        // Both strings are passed through unchanged; this class applies no filtering or
        // deduplication.
        UiThread.ReportViolation(access, callSite);
    }
}
