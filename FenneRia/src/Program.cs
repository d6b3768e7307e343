using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.FileProviders;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using FenneRia.Common;
using FenneRia.Connect.Common;
using FenneRia.Persistence.Configuration;
using FenneRia.Persistence.Data;
using FenneRia.Hosting;
using FenneRia.Async;
using FenneRia.Diagnostics;
using FenneRia.Health;
using FenneRia.Connect;
using FenneRia.Connect.Mcp.Bridge;
using FenneRia.Connect.Core.Registration;
using FenneRia.Shell;
using FenneRia.Connect.Mcp.Hosting;
using FenneRia.Connect.Mcp.Registration;
using FenneRia.Logging;
using FenneRia.Services;
using FenneRia.Services.Feedback;
using FenneRia.Services.Services.SiteGroups;
using FenneRia.Services.Services.Settings;
using FenneRia.Services.Services.Auth;
using FenneRia.Services.Services.Licensing;
using FenneRia.Services.Services.Lifecycle;
using FenneRia.Services.Services.Messaging;
using FenneRia.Services.Services.Observability;
using FenneRia.Services.Services.Operations;
using FenneRia.Services.Services.Orchestration;
using FenneRia.Services.Services.Time;
using FenneRia.Services.Services.Workspace;
using FenneRia.Services.Services.Feedback;
using FenneRia.Services.Services.Search;
using FenneRia.Services.Services.Comparison;
using FenneRia.Services.Services;
using FenneRia.State;
using FenneRia.UI.Feedback;
using FenneRia.Messaging;
using FenneRia.Integration.Graph;
using FenneRia.Integration.Graph.Auth;
using Photino.Blazor;
using Photino.NET;
using Serilog;
using Serilog.Core;
using Serilog.Events;
using Serilog.Formatting.Json;
using Velopack;

namespace FenneRia;

class Program
{
    private static string AppTitle => AppIdentity.DisplayName;

    internal static Photino.NET.PhotinoWindow? MainWindow { get; private set; }

    /// <summary>
    /// Starts a fresh windowed SPFM process detached from the calling one. Used when an AI
    /// client asks our bridge for the UI on a machine that isn't already running one: the
    /// bridge thin process must stay alive for its stdin/stdout transport loop (closing it
    /// would drop the client's connection), so the window has to live in a process of its
    /// own. Best-effort and fire-and-forget — the tools have already completed through the
    /// bridge connection by the time this runs, so a failure here costs nothing but the
    /// auto-open, and the client's explicit <c>tenant_launch_app { "open": true }</c> retries
    /// the same path on the next call. The child takes the normal single-instance branch:
    /// it finds no peer, becomes the primary, and opens its window.
    /// </summary>
    private static void LaunchWindowedInstance()
    {
        // Without a known executable path there is nothing to relaunch, so this throws instead of
        // starting something else.
        var executable = Environment.ProcessPath
                         ?? throw new InvalidOperationException("The running executable's path is unavailable.");

        if (OperatingSystem.IsWindows())
        {
            // Plain spawn: a windowed (WinExe) process detaches from the bridge's console by
            // itself, so there's nothing to suppress with CREATE_NO_WINDOW here.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(executable)
            {
                UseShellExecute = true
            })?.Dispose();
            return;
        }

        // /bin/sh detaches the child fully from the bridge: `"$0" </dev/null &` backgrounds it
        // with stdio cut away, and `$0` receives the executable path as a positional argument
        // (quoted in the script; the path travels in the argv array, not the shell source).
        var info = new System.Diagnostics.ProcessStartInfo("/bin/sh");
        info.ArgumentList.Add("-c");
        // "$0" is the executable path passed as its own argv entry, so the path is never spliced
        // into the script text. The trailing & backgrounds the child, and the redirects cut it off
        // from the bridge's stdio pipes.
        info.ArgumentList.Add("\"$0\" >/dev/null 2>&1 </dev/null &");
        info.ArgumentList.Add(executable);
        // ArgumentList needs UseShellExecute off, so each entry reaches /bin/sh as a separate
        // argument.
        info.UseShellExecute = false;

        System.Diagnostics.Process.Start(info)?.Dispose();
    }

    /// <summary>
    /// Brings the window to the foreground. Called from destinations triggered by a click
    /// (starting an interactive login, picking a tenant) because the OS refuses to raise
    /// another app's window on your behalf — Claude Desktop flashing "SPFM is ready" in the
    /// dock is exactly that refusal, and a silent "Add tenant" gets ignored for the same
    /// reason. Best-effort: every call here has already finished by the time the user is
    /// looking at the system browser, hands busy elsewhere; if raising misbehaves the
    /// toolbar's display-scaling flip remains the manual fallback.
    /// </summary>
    internal static void BringToFront()
    {
        // Every failure is swallowed. Raising the window is never worth an exception on the login
        // or tenant-pick path that calls this.
        try
        {
            // macOS: Photino.NET's WindowShow only *unhides* the app (NSApp.unhide) without
            // making its window key or raising it, so the pre-built window stays behind
            // whatever app is focused — including the generic Chromium window the OIDC
            // login just came through. The only reliable raiser from outside is the
            // frontmost flag on our own process, which activates the app and raises its
            // key window together.
            if (OperatingSystem.IsMacOS())
            {
                var pid = Environment.ProcessId;
                // The pid is an integer, so the only changing part of this AppleScript is numeric.
                // The started process is neither awaited nor disposed.
                System.Diagnostics.Process.Start(
                    "osascript",
                    $"-e \"tell application \\\"System Events\\\" to set frontmost of (first process whose unix id is {pid}) to true\"");
            }
            // Windows: SetTopMost(true) then (false) from a click handler is the
            // established foregrounding idiom there (rumps and friends do the same).
            // Linux ignores foregrounding hints regularly, so it gets no extra call.
            else if (OperatingSystem.IsWindows())
            {
                MainWindow?.SetTopMost(true);
                // The topmost flag is cleared 200 ms later on a pool thread, so the window rises
                // once without staying above other apps.
                _ = Task.Delay(200).ContinueWith(_ => MainWindow?.SetTopMost(false));
            }
        }
        catch
        {
            // No window, no console, or no AppleScript — the toolbar flip still works.
        }
    }

    [STAThread]
    static int Main(string[] args)
    {
        // stdio-mcp mode: this process is an AI client's transport pipe, not a desktop
        // app. It must divert before anything single-instance- or UI-shaped happens — the
        // running UI instance would otherwise focus itself and "exit" on the client's
        // behalf, which is exactly backwards for a launcher.
        if (StdioBridge.IsRequested(args))
        {
            // This returns before AppIdentity.Configure, Velopack and the single-instance guard
            // run, so a bridge process never claims the instance lock or hooks the update flow.
            return StdioBridge.RunAsync(args, LaunchWindowedInstance).GetAwaiter().GetResult();
        }

        AppIdentity.Configure("GALNERIO", "GALNERIO", "FenneRia File Manager");

        // Velopack's hooks run before the single-instance check, so install and update invocations
        // are handled even when a copy is already running.
        VelopackApp.Build().Run();

        // A null guard means another process holds the instance lock.
        var singleInstance = SingleInstanceGuard.TryAcquire(AppIdentity.DataRoot,AppIdentity.AppName);
        // Exit only when the running copy was actually signalled. If the lock was not won and the
        // signal also failed, this process carries on with singleInstance null and opens its own
        // window.
        if (singleInstance is null && SingleInstanceGuard.TrySignalExistingInstance(AppIdentity.DataRoot,AppIdentity.AppName))
        {
            return 0;
        }

        StartBlazorApp(args,singleInstance);
        return 0;
    }

    /// <summary>
    /// Builds the Photino Blazor host, wires logging and services, starts the hosted
    /// services and runs the main window until it closes.
    /// </summary>
    private static void StartBlazorApp(string[] args, SingleInstanceGuard? singleInstance)
    {
        var appFiles = new ManifestEmbeddedFileProvider(typeof(Program).Assembly, "wwwroot");
        var feedbackFiles = new ManifestEmbeddedFileProvider(typeof(FenneRia.UI.Feedback.AssemblyMarker).Assembly, "wwwroot");
        // The app's own wwwroot is listed first, so its assets come before same-named feedback
        // assets.
        var fileProvider = new CompositeFileProvider(appFiles, feedbackFiles);
        var appBuilder = PhotinoBlazorAppBuilder.CreateDefault(fileProvider, args);

        // appsettings.json is embedded in the assembly, not read from disk, so a missing resource
        // is a build fault and stops startup.
        using var settingsStream = typeof(Program).Assembly.GetManifestResourceStream("FenneRia.appsettings.json")
                                   ?? throw new InvalidOperationException("Embedded appsettings.json not found.");
        var configuration = new ConfigurationBuilder().AddJsonStream(settingsStream).Build();

        var logDirectory = Path.Combine(AppIdentity.DataRoot, "logs");
        // Debug is the level at startup. The switch is registered so it can be changed at run time
        // without rebuilding the logger.
        var levelSwitch = new LoggingLevelSwitch(LogEventLevel.Debug);
        appBuilder.Services.AddSingleton(levelSwitch);

        // In-memory log buffer shared by the log drawer and the feedback log excerpt.
        var logService = new LogService();
        appBuilder.Services.AddSingleton(logService);
        appBuilder.Services.AddSingleton<DrawerOverlayCoordinator>();
        appBuilder.Services.AddSingleton<LogDrawerState>();
        appBuilder.Services.AddSingleton<JobsDrawerState>();
        appBuilder.Services.AddSingleton<FeedbackUiState>();

        // Serilog.Log.Logger is set before ConfigureExplorerServices runs, because that method
        // logs warnings about the feedback URI and key through the static logger.
        Serilog.Log.Logger = new LoggerConfiguration()
            .MinimumLevel.ControlledBy(levelSwitch)
            .MinimumLevel.Override("Microsoft", LogEventLevel.Warning)
            .MinimumLevel.Override("System.Net.Http.HttpClient", LogEventLevel.Warning)
            .Enrich.FromLogContext()
            .WriteTo.File(
                new JsonFormatter(),
                Path.Combine(logDirectory, "spfm-.jsonl"),
                restrictedToMinimumLevel: LogEventLevel.Verbose,
                fileSizeLimitBytes: 50L * 1024 * 1024,
                rollingInterval: RollingInterval.Day,
                rollOnFileSizeLimit: true,
                retainedFileCountLimit: 7)
            .WriteTo.Sink(new LogServiceSink(logService))
            .CreateLogger();

        appBuilder.Services.AddLogging(lb => lb.AddSerilog());

        ConfigureExplorerServices(appBuilder.Services, configuration);

        appBuilder.RootComponents.Add<App>("#app");
        // Decoration runs after all registrations so it wraps the final service descriptors.
        appBuilder.Services.DecorateForUiAsync(ExplorerUiAsyncServices.Decorated);

        var app = appBuilder.Build();

        // The consent source is a delegate, so each check reads the current installation setting
        // instead of the value at startup.
        app.Services.GetRequiredService<TelemetryConsent>().BindSource(
            () => app.Services.GetRequiredService<ISettingsService>().GetInstallationBool("feedbackTelemetryOptIn", false));

        var lifetime = app.Services.GetService<IHostApplicationLifetime>() as PhotinoHostApplicationLifetime;
        var applicationLifecycle = app.Services.GetRequiredService<ApplicationLifecycle>();
        var shutdownLogger = app.Services.GetRequiredService<ILogger<Program>>();
        var mcpOptions = app.Services.GetRequiredService<McpEndpointOptions>();

        ConnectTelemetry.ObserveConnections(
            () => app.Services.GetRequiredService<McpEndpointListener>().ActiveConnections);

        var settings = app.Services.GetRequiredService<ISettingsService>();
        // Installation settings are loaded in full before the MCP flag is read below and before
        // the hosted services start.
        settings.WarmInstallationAsync().GetAwaiter().GetResult();
        // The MCP endpoint is on by default. The flag has to be set before McpEndpointListener
        // starts in the runner below.
        mcpOptions.Enabled = settings.GetInstallationBool("connectMcpEnabled", true);

        // These services are started in this order, and the runner is also handed the
        // hosted-service stop deadline for shutdown.
        var hostedServiceRunner = new PhotinoHostedServiceRunner(
            new IHostedService[]
            {
                applicationLifecycle,
                app.Services.GetRequiredService<FenneRia.Services.Services.Messaging.MessagingService>(),
                app.Services.GetRequiredService<StartupRecoveryService>(),
                app.Services.GetRequiredService<LicenseStartupLoader>(),
                app.Services.GetRequiredService<McpEndpointListener>(),
                app.Services.GetRequiredService<SyncScheduler>()
            },
            lifetime,
            app.Services.GetRequiredService<ILogger<PhotinoHostedServiceRunner>>(),
            FileManagerShutdownBudget.HostedServiceStopDeadline);
        // Blocking start: the window is not built until every hosted service has started.
        hostedServiceRunner.StartAsync(CancellationToken.None).GetAwaiter().GetResult();
        // The lifetime is a safe cast, so when IHostApplicationLifetime is not the Photino type,
        // nothing is signalled.
        lifetime?.SignalStarted();

        app.MainWindow
            .SetTitle(AppTitle)
            .SetUseOsDefaultSize(false)
            .SetSize(1440, 900)
            .SetResizable(true)
            .SetContextMenuEnabled(false)
            .SetDevToolsEnabled(false)
            .Center();
        // Set before any window-close or foreground path can run, so BringToFront has a window to
        // act on.
        MainWindow = app.MainWindow;

        // These int flags stand in for booleans so Volatile and Interlocked can be used across the
        // UI thread, the pool and the watchdog.
        var shutdownStarted = 0;
        var shutdownCompleted = 0;
        var allowClose = 0;
        var exitRequested = 0;

        var shell = app.Services.GetRequiredService<IDesktopShellAdapter>();
        var closeBehavior = app.Services.GetRequiredService<IWindowCloseBehaviorProvider>();

        void ShowAndRaise()
        {
            shell.ShowMainWindow();
            BringToFront();
        }

        void RequestExit()
        {
            // The flag is set before Close, so the closing handler sees an explicit exit and does
            // not hide the window to the background.
            Volatile.Write(ref exitRequested, 1);
            // Close is marshalled to the window's thread, because RequestExit can be called from
            // tray or shell callbacks on other threads.
            app.MainWindow.Invoke(() => app.MainWindow.Close());
        }

        async Task RunShutdownAsync()
        {
            // Offer the force-quit escape hatch once shutdown has been running a while.
            _ = Task.Run(async () =>
            {
                try
                {
                    // If shutdown is still running after 5 seconds, the force-quit option is
                    // offered. When shutdown has finished by then, nothing is signalled.
                    await Task.Delay(TimeSpan.FromSeconds(5));
                    if (Volatile.Read(ref shutdownCompleted) == 0)
                    {
                        applicationLifecycle.SignalForceQuitAvailable();
                    }
                }
                catch
                {
                }
            });

            // The watchdog calls Environment.Exit(0) if shutdownCompleted is still 0 when the
            // process deadline passes, so a hung shutdown cannot keep the process alive.
            var watchdog = new ProcessShutdownWatchdog(
                TimeProvider.System,
                app.Services.GetRequiredService<ILogger<ProcessShutdownWatchdog>>(),
                () => Environment.Exit(0));
            // This call is not awaited; the watchdog runs alongside the graceful shutdown below.
            watchdog.RunAsync(
                FileManagerShutdownBudget.ProcessDeadline,
                () => Volatile.Read(ref shutdownCompleted) == 1,
                default);

            try
            {
                // Coordinated app shutdown runs first, under its own deadline, and only then are
                // the hosted services stopped.
                await app.Services.GetRequiredService<FileManagerShutdownCoordinator>()
                    .ShutdownAsync(FileManagerShutdownBudget.CoordinationDeadline, default)
                    .ConfigureAwait(false);
                await hostedServiceRunner.ShutdownAsync(CancellationToken.None).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                shutdownLogger.LogError(ex, "Shutdown failed while closing FenneRia");
            }
            finally
            {
                // allowClose is set in finally, so even a failed shutdown lets the next Close
                // succeed instead of being vetoed again.
                Volatile.Write(ref allowClose, 1);
                try
                {
                    app.MainWindow.Invoke(() => app.MainWindow.Close());
                }
                catch (Exception ex)
                {
                    shutdownLogger.LogError(ex, "Failed to close the Photino window after shutdown");
                    // The log is flushed before exiting, because Environment.Exit here skips the
                    // finally block around app.Run.
                    Serilog.Log.CloseAndFlush();
                    Environment.Exit(0);
                }
            }
        }

        // A second launch signals this instance to show and raise its window. Listening starts
        // before the window runs.
        singleInstance?.BeginListening(ShowAndRaise, shutdownLogger);

        app.MainWindow.WindowCreatedHandler += (_, _) =>
            shell.Attach(app.MainWindow, new DesktopShellCallbacks(ShowAndRaise, RequestExit));

        applicationLifecycle.ForceQuitRequested += () =>
        {
            shutdownLogger.LogWarning("Force quit requested during shutdown");
            Serilog.Log.CloseAndFlush();
            Environment.Exit(0);
        };

        // Photino keeps the window open when the handler returns true. Only the Close action lets
        // the window actually close.
        app.MainWindow.RegisterWindowClosingHandler((_, _) =>
        {
            switch (WindowCloseDecision.For(
                        Volatile.Read(ref allowClose) == 1,
                        Volatile.Read(ref exitRequested) == 1,
                        shell.CanBackground,
                        closeBehavior.Current))
            {
                case WindowCloseAction.Close:
                    return false;
                case WindowCloseAction.Background:
                    shell.HideMainWindow();
                    return true;
                default:
                    applicationLifecycle.SignalShutdownRequested();
                    // The exchange lets the first close attempt start shutdown. Repeated close
                    // clicks just re-signal the request and are refused.
                    if (Interlocked.Exchange(ref shutdownStarted, 1) == 0)
                    {
                        // Shutdown runs off the UI thread so the window keeps pumping. The final
                        // Close is sent back through Invoke.
                        _ = Task.Run(RunShutdownAsync);
                    }
                    return true;
            }
        });

        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
        {
            try
            {
                if (e.ExceptionObject is Exception ex)
                {
                    // Crash recording is best-effort. Any failure here must not stop the
                    // fatal-error dialog below.
                    app.Services.GetService<ICrashReportService>()?.RecordBackendCrash(ex, "AppDomain.UnhandledException");
                }
            }
            catch
            {
            }

            app.MainWindow.ShowMessage(
                "Fatal error",
                e.ExceptionObject?.ToString() ?? "Unknown error",
                PhotinoDialogButtons.Ok,
                PhotinoDialogIcon.Info);
        };

        TaskScheduler.UnobservedTaskException += (_, e) =>
        {
            try
            {
                app.Services.GetService<ICrashReportService>()?.RecordBackendCrash(e.Exception, "TaskScheduler.UnobservedTaskException (non-fatal)");
            }
            catch
            {
            }

            // Marking the exception observed keeps an unobserved task fault non-fatal, after it
            // has been recorded.
            e.SetObserved();
        };

        UiThread.ViolationLogged = (access, callSite) =>
            Serilog.Log.Warning("{Access} on the UI thread from {CallSite}; it must run off the UI thread", access, callSite);
        // The current thread is recorded as the UI thread, so blocking access from it is logged
        // through the callback above.
        UiThread.Register(Environment.CurrentManagedThreadId);

        try
        {
            app.Run();
        }
        finally
        {
            // This also runs when app.Run exits without the close handler's shutdown, so hosted
            // services are stopped either way.
            hostedServiceRunner.ShutdownAsync(CancellationToken.None).GetAwaiter().GetResult();
            if (singleInstance is not null)
            {
                singleInstance.DisposeAsync().AsTask().GetAwaiter().GetResult();
            }

            shell.Dispose();
            // The cast goes through object because the app's static type is not known here to
            // implement IDisposable.
            if ((object)app is IDisposable disposableApp)
            {
                disposableApp.Dispose();
            }

            Serilog.Log.CloseAndFlush();
            // This is set last, after the log flush, so the watchdog only stands down once cleanup
            // has fully run.
            Volatile.Write(ref shutdownCompleted, 1);
        }
    }

    /// <summary>
    /// Composition-root hook: wires the explorer shell's app state coordinators on top of
    /// the service layer registered by <see cref="ConfigureServices"/>.
    /// </summary>
    internal static void ConfigureExplorerServices(
        IServiceCollection services,
        Microsoft.Extensions.Configuration.IConfiguration configuration)
    {
        // Register the testable service layer once (options/settings, databases, auth,
        // graph, repositories, business services).
        ConfigureServices(services, configuration);

        services.AddSingleton<AppState>();
        services.AddSingleton<SelectionState>();
        services.AddSingleton<WorkspaceRequestCoordinator>();
        services.AddSingleton<WorkspaceBrowseCoordinator>();
        // Registered explicitly so the window-close shutdown path can resolve it as a plain
        // service.
        services.AddSingleton<FileManagerShutdownCoordinator>();
        services.AddSingleton<WorkspaceBrowseSnapshotCache>();
        services.AddSingleton<WorkspaceThumbnailCache>();
        services.AddSingleton<WorkspaceStore>();
        // TenantSessionCoordinator is the legacy login/logout state machine plus the
        // per-tenant DB resolver. Registered as a concrete singleton so the App.razor
        // Dispose lifecycle keeps working.
        services.AddSingleton<TenantSessionCoordinator>();
        // ITenantSessionCoordinator is the new multi-tenant router contract. Forwards
        // to the concrete coordinator so existing service/MCP resolution paths work
        // unchanged.
        services.AddSingleton<ITenantSessionCoordinator>(sp =>
            sp.GetRequiredService<TenantSessionCoordinator>());
        services.AddSingleton<BrowseStatsState>();
        services.AddSingleton<ToastService>();
        services.AddSingleton<ContextMenuState>();
        services.AddSingleton<JobsState>();
        services.AddSingleton<CrashRecoveryState>();
        // The crash recovery state doubles as the orphan-recovery sink, and both names share one
        // instance.
        services.AddSingleton<IOrphanRecoverySink>(sp => sp.GetRequiredService<CrashRecoveryState>());
        services.AddSingleton<SearchState>();
        services.AddSingleton<IFileManagerSearchService, FileManagerSearchService>();
        services.AddSingleton<ISearchResultsStore, SearchResultsStore>();
        services.AddSingleton<ISearchDispatcher, SearchDispatcher>();
        // Process-lifetime search observability → OTel counters/histograms.
        services.AddSingleton<ISearchTelemetry, OpenTelemetrySearchTelemetry>();
        services.AddSingleton<SiteGroupsState>();
        services.AddSingleton<ILogLevelController, SerilogLogLevelController>();
        services.AddSingleton<ISessionSettings, SessionSettings>();
        services.AddSingleton<ISettingsService, SettingsService>();
        services.AddSingleton<IDisplayTimeService, DisplayTimeService>();
        services.AddSingleton<KeyboardShortcutsService>();
        services.AddSingleton<LocalFileService>();
        services.AddSingleton<ISitesService, SitesService>();
    }

    /// <summary>
    /// Composition root entry point for the file-manager DI container.
    /// </summary>
    internal static void ConfigureServices(
        IServiceCollection services,
        Microsoft.Extensions.Configuration.IConfiguration configuration)
    {
        services.AddSingleton(configuration);

        TelemetryRegistration.AddSpfmTelemetry(services, configuration);

        services.Configure<FenneRia.Integration.Graph.GraphOptions>(configuration.GetSection("Graph"));
        services.AddSingleton<IValidateOptions<FenneRia.Integration.Graph.GraphOptions>, GraphOptionsValidator>();

        services.AddSingleton<CredentialStore>();
        // The interface forwards to the concrete singleton so there is a single credential store.
        services.AddSingleton<ICredentialStore>(sp => sp.GetRequiredService<CredentialStore>());

        // Persisted per-tenant login registry (one account per tenant) — feeds AuthService and
        // the configured-tenant list in SettingsService.
        services.AddSingleton<ITenantProfileStore, TenantProfileStore>();

        services.AddSingleton<AuthService>(sp =>
        {
            var svc = new AuthService(
                sp.GetRequiredService<IOptions<GraphOptions>>(),
                sp.GetRequiredService<ILoggerFactory>(),
                sp.GetRequiredService<ICredentialStore>(),
                sp.GetRequiredService<ISettingsService>(),
                sp.GetRequiredService<IHttpClientFactory>(),
                sp.GetRequiredService<ITenantProfileStore>());
            // Foreground the window when an interactive login finishes, so the next thing
            // the user sees is SPFM rather than staring at the tenant chooser in a browser.
            svc.OnInteractiveLoginComplete = Program.BringToFront;
            return svc;
        });
        // Every token and client interface forwards to the one AuthService singleton, so tokens
        // and cached state are shared.
        services.AddSingleton<IGraphAccessTokenProvider>(sp => sp.GetRequiredService<AuthService>());
        services.AddSingleton<IResourceScopedTokenProvider>(sp => sp.GetRequiredService<AuthService>());
        services.AddSingleton<IUserDelegatedTokenProvider>(sp => sp.GetRequiredService<AuthService>());
        services.AddSingleton<IGraphClientFactory>(sp => sp.GetRequiredService<AuthService>());
        services.AddSingleton<IAuthService>(sp => sp.GetRequiredService<AuthService>());

        // Named Graph clients with a capped connection pool; timeouts come from the
        // performance options.
        services
            .AddHttpClient("GraphBrowseNav")
            .ConfigurePrimaryHttpMessageHandler(() => new System.Net.Http.SocketsHttpHandler
            {
                MaxConnectionsPerServer = 4,
                PooledConnectionLifetime = TimeSpan.FromMinutes(5),
            })
            .ConfigureHttpClient((sp, c) =>
            {
                var perf = sp.GetRequiredService<IPerformanceOptionsProvider>();
                // The timeout is read from the performance options each time a client is created.
                c.Timeout = TimeSpan.FromSeconds(perf.Current.BrowseTimeoutSeconds);
            });
        services
            .AddHttpClient("GraphBrowseBulk")
            .ConfigurePrimaryHttpMessageHandler(() => new System.Net.Http.SocketsHttpHandler
            {
                MaxConnectionsPerServer = 4,
                PooledConnectionLifetime = TimeSpan.FromMinutes(5),
            })
            .ConfigureHttpClient((sp, c) =>
            {
                var perf = sp.GetRequiredService<IPerformanceOptionsProvider>();
                c.Timeout = TimeSpan.FromSeconds(perf.Current.BulkTimeoutSeconds);
            });
        // Typed HttpClient for the recycle bin service.
        services.AddHttpClient<IRecycleBinService, RecycleBinService>();
        services.AddSingleton<CrashReportService>();
        services.AddSingleton<ICrashReportService>(sp =>
            sp.GetRequiredService<CrashReportService>());

        var feedbackOptions = configuration.GetSection("Feedback");
        var feedbackApiKey = feedbackOptions["ProductApiKey"];
        var feedbackFunctionKey = feedbackOptions["FunctionKey"];
        // Transport hardening: a non-loopback backend URI must use HTTPS. A plain-HTTP
        // endpoint lets a network attacker read or replay crash/feedback reports server-side
        // even though the bundle itself is encrypted at rest. Loopback (dev/localhost) stays
        // HTTP-able so the existing local-dev feedback loop keeps working. On an insecure URI we
        // disable remote feedback (report bundles still record locally) rather than throwing
        // and breaking app startup.
        Uri? feedbackApiBaseUri = null;
        var rawBaseUri = feedbackOptions["BaseUri"];
        if (!string.IsNullOrWhiteSpace(rawBaseUri))
        {
            // This is an absolute-URI parse with no TryCreate, so a malformed BaseUri throws here
            // and stops startup.
            var candidate = new Uri(rawBaseUri, UriKind.Absolute);
            // Loopback may use any scheme. Any other host must use HTTPS, or the URI is dropped
            // and remote feedback stays off while local report bundles are still kept.
            if (candidate.IsLoopback || string.Equals(candidate.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
            {
                feedbackApiBaseUri = candidate;
            }
            else
            {
                Serilog.Log.Warning(
                    "Feedback backend base URI uses insecure scheme {Scheme}; HTTPS is required for non-loopback endpoints. Feedback submission is disabled until this is corrected.",
                    candidate.Scheme);
            }
        }

        services.AddFenneRiaFeedback(o =>
        {
            o.ProductKey = "fenneria-file-manager";
            o.ProductName = AppIdentity.DisplayName;
            o.ProductVersion = AppVersion.Current;
            o.PendingReportsDirectory = Path.Combine(AppIdentity.DataRoot, "feedback", "pending-reports");
            o.CrashReportsDirectory = Path.Combine(AppIdentity.DiagnosticsRoot, "crash-reports");
            o.ApiBaseUri = feedbackApiBaseUri;
            // Blank keys become null, so later code sees one "not configured" state instead of
            // telling null apart from whitespace.
            o.ProductApiKey = string.IsNullOrWhiteSpace(feedbackApiKey) ? null : feedbackApiKey;
            o.FunctionKey = string.IsNullOrWhiteSpace(feedbackFunctionKey) ? null : feedbackFunctionKey;
        });
        services.AddSingleton<IFeedbackSettingsStore, FenneRia.Services.Services.Feedback.SettingsFeedbackStore>();
        services.AddSingleton<IProductFeedbackContextProvider, FileManagerProductContextProvider>();
        services.AddSingleton<PendingCrashPromptService>();
        services.AddSingleton<IPendingCrashPromptService>(sp =>
            sp.GetRequiredService<PendingCrashPromptService>());

        services.AddSingleton<IInstallationIdProvider, InstallationIdProvider>();

        // The feedback HTTP client is registered only when a usable base URI survived the scheme
        // check above.
        if (feedbackApiBaseUri is not null)
        {
            if (string.IsNullOrWhiteSpace(feedbackApiKey))
            {
                Serilog.Log.Warning(
                    "Feedback backend base URI is configured but no product API key is set; the backend will reject submissions with UnauthorizedProductKey and reports will queue/save locally until a product key is configured.");
            }

            // A missing, non-numeric, zero or negative TimeoutSeconds falls back to 30 seconds, so
            // the feedback client never gets a zero or negative timeout.
            var feedbackTimeoutSeconds = int.TryParse(feedbackOptions["TimeoutSeconds"], out var parsedTimeoutSeconds) && parsedTimeoutSeconds > 0
                ? parsedTimeoutSeconds
                : 30;

            services.AddHttpClient<IFeedbackBackendClient, FeedbackBackendClient>(http =>
            {
                http.Timeout = TimeSpan.FromSeconds(feedbackTimeoutSeconds);
            }).RemoveAllLoggers();
        }

        // Diagnostic providers, wired once and resolved by the feedback service/composer:
        //  - Recent jobs: which jobs ran recently and how they ended.
        //  - Recent log lines: the in-memory log buffer, passed through the privacy sanitizer.
        services.TryAddEnumerable(ServiceDescriptor.Singleton<IDiagnosticContextProvider, RecentJobsDiagnosticProvider>());
        services.AddSingleton<IRecentLogSource>(sp =>
            new LogServiceRecentLogSource(sp.GetRequiredService<LogService>()));
        services.TryAddEnumerable(ServiceDescriptor.Singleton<IDiagnosticContextProvider, LogExcerptDiagnosticProvider>(
            sp => new LogExcerptDiagnosticProvider(
                sp.GetRequiredService<FenneRia.Services.Feedback.IPrivacySanitizer>(),
                sp.GetRequiredService<IRecentLogSource>())));

        // FenneRia.Connect — the AI automation surface. Transport-agnostic CORE (port
        // contracts + use cases + tenant resolution), in-process for the shell's own use;
        // headless reuse (galnerio-mcp) registers the same extension without the shell.
        services.AddFenneRiaConnect(AppIdentity.DataRoot);

        // Both connect sinks stay resolvable: the audit sink for AuditService.ConnectAuthored
        // (feeds the Activity panel), the composite for ConnectService's explicit process-wide
        // telemetry fallback.
        services.AddSingleton<AuditServiceConnectSink>();
        // Audit entries go to both the Activity-panel sink and process telemetry.
        services.AddSingleton<FenneRia.Connect.Common.IConnectAuditSink>(sp =>
            new CompositeConnectSink(
                new IConnectAuditSink[]
                {
                    sp.GetRequiredService<AuditServiceConnectSink>(),
                    new TelemetryConnectSink()
                },
                sp.GetRequiredService<ILogger<CompositeConnectSink>>()));

        // The MCP transport: the stdio bridge proxies AI-client JSON-RPC to this process's
        // FenneRia.Connect.Mcp host (a Unix socket on macOS/Linux, a Windows named pipe on
        // Windows).
        services.AddFenneRiaConnectMcp(options =>
        {
            // The socket path comes from the data root and the pipe name from the app name, so
            // these must match what StdioBridge connects to.
            options.SocketPath = ConnectEndpoint.SocketPath(AppIdentity.DataRoot);
            options.PipeName = ConnectEndpoint.PipeName(AppIdentity.AppName);
            options.ServerVersion = AppVersion.Current;
        });

        // Composition-root shell adapter: attached to the main window at startup and used to
        // hide or show it.
        services.AddSingleton<IDesktopShellAdapter>(sp =>
            DesktopShellAdapterFactory.Create(
                sp.GetRequiredService<ISettingsService>(),
                sp.GetRequiredService<ILoggerFactory>()));

        // The root close/minimize behavior gate (Platform/Desktop, DESIGN.md §5.2).
        services.AddSingleton<WindowCloseBehaviorProvider>();
        services.AddSingleton<IWindowCloseBehaviorProvider>(sp =>
            sp.GetRequiredService<WindowCloseBehaviorProvider>());

        // Graph operations service (Phase 8.1).
        services.AddSingleton<GraphBrowsingService>();
        services.AddSingleton<IGraphBrowsingService>(
            sp => sp.GetRequiredService<GraphBrowsingService>());
        services.AddSingleton<IFileBrowsingService, FileBrowsingService>();
        services.AddSingleton<IComparisonHierarchyMaterializer, ComparisonHierarchyMaterializer>();
        services.AddSingleton<IHierarchyComparisonService, HierarchyComparisonService>();
        services.AddSingleton<IReconciliationPlanner, ReconciliationPlanner>();
        services.AddSingleton<IReconciliationValidator, ReconciliationValidator>();
        services.AddSingleton<IReconciliationExecutionService, ReconciliationExecutionService>();
        services.AddSingleton<IComparisonJobDispatcher, ComparisonJobDispatcher>();

        services.AddSingleton<IWorkspaceTransferService, WorkspaceTransferService>();
        services.AddSingleton<WorkspaceTransferCoordinator>();

        // Transfer throttling (DESIGN.md §5.4): account-wide, cross-instance gate below the
        // per-host bulkhead. Also the per-account signal sink for every pacing caller.
        services.AddSingleton<ITransferThrottle, TransferThrottle>();

        // File transfers (DESIGN.md §5.4.2): single-item Download / Upload / Sync
        // orchestrations backing FILE_MANAGER_DESIGN.md §3.4.4 / §3.4.5 / §3.4.6.
        services.AddSingleton<IFileTransferService, FileTransferService>();
        services.AddSingleton<FenneRia.Persistence.Data.ISyncRepository, FenneRia.Persistence.Data.SyncRepository>();
        services.AddSingleton<ILocalContentSearch, LocalContentSearch>();
        services.AddSingleton<ISyncExecutionService, SyncExecutionService>();
        services.AddSingleton<ISyncService, SyncService>();
        services.AddSingleton<SyncScheduler>();

        // Export service (DESIGN.md §5.8).
        services.AddSingleton<IExportService, ExportService>();

        services.AddSingleton<FenneRia.Services.Services.Operations.DownloadWorkListEnumerator>();
        services.AddSingleton<IGraphWriteService>(
            sp => new GraphWriteService(sp.GetRequiredService<GraphBrowsingService>()));
        services.AddSingleton<FenneRia.Services.Services.IGraphDriveService, GraphDriveService>();

        // Shell utility for the primary webUrl action — kept off the drive-service
        // facade (not a Graph verb).
        services.AddSingleton<IExternalUrlLauncher, ExternalUrlLauncher>();

        services.AddSingleton<ILocalFileWriter, LocalFileWriter>();

        services.AddSingleton<IExplorerBehaviorService, ExplorerBehaviorService>();

        // Persistence: Cache DTO + SQLite databases (settings, user data).
        services.AddOptions<CacheOptions>()
            .Bind(configuration.GetSection("Cache"))
            .ValidateDataAnnotations();

        services.AddSingleton<DbConnectionFactory>();
        services.AddSingleton<SettingsRepository>();
        services.AddSingleton<ISettingsRepository>(sp => sp.GetRequiredService<SettingsRepository>());
        // Session restore (LAYOUT_RESTORE_DESIGN_V2.md): the lightweight per-account snapshot of
        // the applet-free workspace state, so a relaunch puts every sidebar cabinet back where it
        // was immediately — one singleton row per account in its tenant DB (the tenant is the
        // scope, never a keyed column).
        services.AddSingleton<FileManagerWorkspaceSessionRepository>();
        services.AddSingleton<IFileManagerWorkspaceSessionRepository>(sp => sp.GetRequiredService<FileManagerWorkspaceSessionRepository>());
        services.AddSingleton<IFileManagerWorkspaceSessionStore, FileManagerWorkspaceSessionStore>();
        services.AddSingleton<DriveIndexRepository>();
        services.AddSingleton<IDriveIndexRepository>(sp => sp.GetRequiredService<DriveIndexRepository>());
        // Analysis history (DESIGN.md §5.3.1) — per-scan, per-node counts +
        // aggregate-progress telemetry, keyed per account like every other table.
        services.AddSingleton<AnalysisRepository>();
        services.AddSingleton<IAnalysisRepository>(sp => sp.GetRequiredService<AnalysisRepository>());
        services.AddSingleton<IDriveIndexQueryService, DriveIndexQueryService>();

        // Recycle Bin read-through cache + on-demand metadata + explicit restore.
        // RecycleBinCacheService mirrors IDriveIndexQueryService; metadata and restore are
        // on-demand per item (docs/recycle_bin/RECYCLE_BIN_CACHING_DESIGN.md §2.3, §10).
        services.AddSingleton<IRecycleBinCacheService, RecycleBinCacheService>();
        services.AddSingleton<IRecycleBinRestoreService, RecycleBinRestoreService>();

        services.AddSingleton<AnalyticsAggregatesRepository>();
        services.AddSingleton<IAnalyticsAggregatesRepository>(sp =>
            sp.GetRequiredService<AnalyticsAggregatesRepository>());

        services.AddSingleton<UploadProgressState>();
        services.AddSingleton<ChunkedUploadService>();

        // Account-scoped history only. Secrets and Graph access tokens are intentionally excluded.
        services.AddSingleton<FenneRia.Persistence.Data.AuditLogRepository>();
        services.AddSingleton<FenneRia.Persistence.Data.IAuditLogRepository>(sp => sp.GetRequiredService<FenneRia.Persistence.Data.AuditLogRepository>());
        services.AddSingleton<IAuditService, AuditService>();

        // Concrete first, then forwarded — same multi-tenant pattern as the coordinators
        // (CONNECT_DESIGN.md §11.1, decision 9).
        services.AddSingleton<AnalysisService>(sp => new AnalysisService(
            sp.GetRequiredService<IAnalysisRepository>(),
            sp.GetRequiredService<IAnalyticsAggregatesRepository>(),
            sp.GetRequiredService<ILogger<AnalysisService>>(),
            sp.GetRequiredService<ISettingsService>(),
            sp.GetRequiredService<IJobService>()));
        services.AddSingleton<IAnalysisService>(sp => sp.GetRequiredService<AnalysisService>());

        services.AddSingleton<FenneRia.Services.Services.Messaging.MessagingService>();
        services.AddSingleton<FenneRia.Messaging.IMessagingService>(sp => sp.GetRequiredService<FenneRia.Services.Services.Messaging.MessagingService>());
        // Registered as a hosted service through the same singleton, so the started service is the
        // one injected elsewhere.
        services.AddHostedService(sp => sp.GetRequiredService<FenneRia.Services.Services.Messaging.MessagingService>());
        services.AddSingleton<FenneRia.Persistence.Data.JobRepository>();
        services.AddSingleton<FenneRia.Persistence.Data.IJobRepository>(sp => sp.GetRequiredService<FenneRia.Persistence.Data.JobRepository>());
        // The fifth-from-last and later arguments are resolved with GetService, so a missing user
        // or settings service gives null instead of failing.
        services.AddSingleton<JobService>(sp => new JobService(
            sp.GetRequiredService<FenneRia.Persistence.Data.IJobRepository>(),
            sp.GetRequiredService<ISiteRepository>(),
            sp.GetRequiredService<IDriveIndexRepository>(),
            sp.GetRequiredService<FenneRia.Messaging.IMessagingService>(),
            sp.GetRequiredService<ILogger<JobService>>(),
            sp.GetService<IUserService>(),
            sp.GetService<ISettingsService>(),
            null,
            sp));
        services.AddSingleton<IJobService>(sp => sp.GetRequiredService<JobService>());
        services.AddSingleton<ScanExecutionService>();
        services.AddSingleton<IScanExecutionService>(sp => sp.GetRequiredService<ScanExecutionService>());
        services.AddSingleton<IJobFactory, ScanJobFactory>();
        // Several IJobFactory registrations accumulate. Consumers that resolve them all get every
        // factory.
        services.AddSingleton<IJobFactory, DownloadJobFactory>();
        services.AddSingleton<IJobFactory, ExportJobFactory>();
        services.AddSingleton<IJobFactory, UploadJobFactory>();
        services.AddSingleton<IJobFactory, WorkspaceTransferJobFactory>();
        services.AddSingleton<IJobFactory, AnalysisRecoveryJobFactory>();
        services.AddSingleton<IJobFactory, SyncJobFactory>();
        services.AddSingleton<ISiteBrowseService, SiteBrowseService>();
        // The scan's permission and exposure steps resolve these when "includePermissions" is on.
        services.AddHttpClient<FenneRia.Services.Services.Accessibility.IPermissionSource, FenneRia.Services.Services.Accessibility.SearchPermissionSource>();
        services.AddSingleton<FenneRia.Services.Services.Accessibility.IPermissionAcquisitionService, FenneRia.Services.Services.Accessibility.PermissionAcquisitionService>();
        services.AddSingleton<IPermissionGrantRepository, PermissionGrantRepository>();
        services.AddSingleton<IExposureFindingRepository, ExposureFindingRepository>();
        services.AddSingleton<IExceptionRuleRepository, ExceptionRuleRepository>();
        services.AddSingleton<FenneRia.Services.Services.Protect.IExposureAnalysisService, FenneRia.Services.Services.Protect.ExposureAnalysisService>();
        // Registered concrete-first so App.razor can resolve the MigratePendingSchemasAsync
        // method, which the forwarding interface hides.
        // Day-1 of a multi-tenant login awaits this before SettingsService.LoadAsync, so
        // legacy pre-tenancy tables are migrated into the tenant folder before Settings
        // reads try to open them.
        services.AddSingleton<TenantDbMigrationService>();
        services.AddSingleton<ITenantDbMigrationService>(sp => sp.GetRequiredService<TenantDbMigrationService>());
        services.AddSingleton<TermsRepository>();
        services.AddSingleton<ITermsRepository>(sp => sp.GetRequiredService<TermsRepository>());
        services.AddSingleton<ITermsService, TermsService>();
        services.AddSingleton<UserRepository>();
        services.AddSingleton<IUserRepository>(sp => sp.GetRequiredService<UserRepository>());
        // Concrete registered first, then forwarded — downstream consumers receive the same
        // singleton instance.
        services.AddSingleton<UserService>();
        services.AddSingleton<IUserService>(sp => sp.GetRequiredService<UserService>());
        services.AddSingleton<SiteRepository>();
        services.AddSingleton<ISiteRepository>(sp => sp.GetRequiredService<SiteRepository>());
        services.AddSingleton<SiteGroupRepository>();
        services.AddSingleton<ISiteGroupRepository>(sp => sp.GetRequiredService<SiteGroupRepository>());
        services.AddSingleton<ISiteGroupService, SiteGroupService>();
        services.AddSingleton<RecycleBinSnapshotRepository>();
        services.AddSingleton<IRecycleBinSnapshotRepository>(sp => sp.GetRequiredService<RecycleBinSnapshotRepository>());
        services.AddSingleton<RecycleBinItemsRepository>();
        services.AddSingleton<IRecycleBinItemsRepository>(sp => sp.GetRequiredService<RecycleBinItemsRepository>());

        // Licensing infrastructure.
        // Licensing domain services, repository, and HttpClient (Slice 3).
        // LicenseStartupLoader runs on every startup to check license state (Slice 13).
        // Options are bound before DI registration so the provider constructor can inject
        // IOptions<FenneRiaLicensingOptions> (BaseAddress, ProductId, PublicKey).
        services.Configure<FenneRiaLicensingOptions>(configuration.GetSection("FenneRiaLicensing"));
        services.Configure<LicenseGateOptions>(configuration.GetSection("LicenseGate"));

        services.AddSingleton<LicenseRepository>();

        // Response verifier: ECDSA-P256-SHA256 against the static public key baked into
        // FenneRiaLicenseProvider.PublicKeyBase64 (overridable via options for tests).
        services.AddSingleton<ILicenseResponseVerifier, EcdsaResponseVerifier>();

        // Typed HttpClient — placeholder BaseAddress; provider overrides per-call via ActivationBaseAddress.
        services.AddHttpClient<ILicenseProvider, FenneRiaLicenseProvider>();

        services.AddSingleton<LicenseService>();
        // HasEnhanced element binds to this interface, not to any concrete license type.
        services.AddSingleton<ILicenseService>(sp => sp.GetRequiredService<LicenseService>());
        services.AddSingleton<LicenseStartupLoader>();

        // Application lifecycle.
        // PhotinoHostApplicationLifetime stays a concrete singleton; IHostApplicationLifetime is
        // forwarded to the same instance, which the hosted-service runner signals at startup
        // and shutdown.
        services.AddSingleton<FenneRia.Hosting.PhotinoHostApplicationLifetime>();
        // Host lifetime requests resolve to the same Photino lifetime instance that the runner
        // signals.
        services.AddSingleton<Microsoft.Extensions.Hosting.IHostApplicationLifetime>(
            sp => sp.GetRequiredService<FenneRia.Hosting.PhotinoHostApplicationLifetime>());

        // ApplicationLifecycle adds the .NET-runtime shutdown signaling that the Photino-specific
        // PhotinoHostApplicationLifetime intentionally omits, plus a ForceQuit fallback if
        // the graceful close hangs. IApplicationLifecycle stays concrete-first then forwards.
        services.Configure<ApplicationLifecycleOptions>(
            configuration.GetSection("ApplicationLifecycle"));
        services.AddSingleton<ApplicationLifecycle>();
        services.AddSingleton<IApplicationLifecycle>(sp => sp.GetRequiredService<ApplicationLifecycle>());
        // The lifecycle is also a hosted service, backed by the same singleton as the interface.
        services.AddHostedService(sp => sp.GetRequiredService<ApplicationLifecycle>());
        services.AddSingleton<IAppRestartService, AppRestartService>();

        // Velopack-hosted self-update client.
        services.Configure<FenneRia.Services.Services.Operations.UpdateOptions>(configuration.GetSection("Updates"));
        services.AddSingleton<IUpdateClient, UpdateClient>();
        services.AddSingleton<UpdateService>();
        services.AddSingleton<IUpdateService>(sp => sp.GetRequiredService<UpdateService>());

        // Performance thresholds (DoD §Performance Targets). Default-bound to
        // PerformanceOptions.Defaults so safety thresholds and timeouts are overridable
        // without rebuilding.
        services.Configure<PerformanceOptions>(configuration.GetSection("Performance"));
        services.AddSingleton<IPerformanceOptionsProvider, PerformanceOptionsProvider>();

        // Retention service (DoD §Release gates) — opt-in cleanup of the diagnostics log
        // directory and old crash-report folders. See RETENTION_DESIGN.md.
        services.Configure<FenneRia.Persistence.Configuration.RetentionOptions>(
            configuration.GetSection("Retention"));
        services.AddSingleton<DataRetentionService>();

        // StartupRecoveryService is sync-by-default but defers the actual cleanup to
        // DeferredAfterUiPing so the first paint of the TitleBar / NavMenu / landing
        // card is not blocked. The hosted-service wrapper owns the orchestrator lifetime
        // and waits for the mount signaler before invoking RecoverOrphanedJobsAsync.
        services.AddSingleton<StartupRecoveryService>();
        // The hosted service and the injected StartupRecoveryService are one instance.
        services.AddHostedService(sp => sp.GetRequiredService<StartupRecoveryService>());

        // SiteScanService — orchestrates a deep scan for a specific site (Phase 8.5).
        services.AddSingleton<SiteScanService>();
        services.AddSingleton<ISiteScanService>(sp => sp.GetRequiredService<SiteScanService>());

        // PostLoginInitializer — fire-and-forget team metadata enrichment after a tenant
        // login.
        services.AddSingleton<PostLoginInitializer>();
        services.AddSingleton<IPostLoginInitializer>(sp =>
            sp.GetRequiredService<PostLoginInitializer>());

        // Background-task monitoring for the deadlock detector + health endpoint.
        services.AddSingleton<BackgroundTaskMonitor>();

        // Health checks (DESIGN.md §11).
        services.AddHealthChecks()
            .AddCheck<LivenessHealthCheck>("liveness", tags: ["live"])
            .AddCheck<SqliteHealthCheck>("sqlite")
            .AddCheck<GraphApiHealthCheck>("graph-api")
            .AddCheck<BackgroundTaskHealthCheck>("background-tasks");
    }

    /// <summary>
    /// Feeds the most recent in-memory log lines to the feedback log excerpt.
    /// </summary>
    private sealed class LogServiceRecentLogSource : IRecentLogSource
    {
        private readonly LogService _logs;

        public LogServiceRecentLogSource(LogService logs)
        {
            _logs = logs ?? throw new ArgumentNullException(nameof(logs));
        }

        public IReadOnlyList<string> GetRecentLines(int maxLines)
        {
            // Zero or a negative count asks for nothing, so an empty list comes back before the
            // buffer is read.
            if (maxLines <= 0)
            {
                return Array.Empty<string>();
            }

            var entries = _logs.Entries;
            // Keeps only the newest maxLines entries. With 120 entries and maxLines 50, start is
            // 70 and lines 70..119 are returned; with 30 entries, start is 0 and all 30 are
            // returned.
            var start = entries.Count > maxLines ? entries.Count - maxLines : 0;
            // The capacity equals the exact number of lines to be copied, so the list never grows.
            var lines = new List<string>(entries.Count - start);
            for (var i = start; i < entries.Count; i++)
            {
                var entry = entries[i];
                lines.Add($"[{entry.Level}] {entry.Message}");
            }

            return lines;
        }
    }
}
