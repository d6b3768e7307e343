using System.Diagnostics;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;
using FenneRia.Connect.Common;
using FenneRia.Connect.Core.Capabilities;
using FenneRia.Connect.Core.Policy;
using FenneRia.Connect.Core.Registration;
using FenneRia.Connect.Mcp.Hosting;
using FenneRia.Connect.Mcp.Registration;
using FenneRia.Models;
using FenneRia.Persistence.Data;
using FenneRia.Services.Services;
using FenneRia.Services.Services.Operations;
using FenneRia.Services.Services.Orchestration;
using FenneRia.Services.Services.Settings;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace FenneRia.Tests;

/// <summary>
/// Connect end to end: the app's services as Program registers them, with Connect (008) and its MCP
/// endpoint (009) on top, reached by the real bridge (005) through the endpoint's Unix socket.
/// </summary>
[Collection(nameof(TempDataRoot))]
public class McpEndpointTests(TempDataRoot _, StandInFixture fixture) : IClassFixture<StandInFixture>
{
    [Fact]
    public async Task The_bridge_reads_a_scanned_library_through_the_socket_and_gets_refusals_as_MCP_answers()
    {
        var file = Path.Combine(fixture.TenantDir, "sites", "Connect", "Docs", "Reports", "Budget 2025.xlsx");
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        File.WriteAllText(file, new string('b', 1234));
        // Each test gets its own data root. The socket path is derived from that root, so
        // listeners from different tests never share a socket.
        var root = Directory.CreateTempSubdirectory("fenneria-mcp-").FullName;
        using var sp = await JobsTests.SignedIn(Connect(root));
        // The sign-in's site sync stores the site; a site scan indexes its library.
        var site = (await sp.GetRequiredService<IGraphBrowsingService>().GetSitesForCurrentUserAsync()).Single(s => s.SiteName == "Connect");
        sp.GetRequiredService<ISitesService>().SyncUserSites([(site.SiteId, site.SiteName, site.SiteUrl)], StandInFixture.User);
        await sp.GetRequiredService<ISiteScanService>().ScanSitesAsync([site.SiteId], ScanDepth.Standard);
        var driveId = fixture.StandIn.Tenant.Libraries("Connect").Single().DriveId;
        var jobs = sp.GetRequiredService<IJobService>();
        // The scan runs as a job, and its id is taken from the newest scan in the drive's history.
        // The tools below read the index only after that job completes.
        var scanId = jobs.GetJobHistory(driveId, 1, JobType.Scan)[0].JobId;
        Assert.Equal(JobStatus.Completed, await jobs.WaitForTerminalStatusAsync(scanId));
        // The workspace holds a file and two links out of it, which must not be listed.
        var workspace = Directory.CreateDirectory(Path.Combine(root, "workspace")).FullName;
        File.WriteAllText(Path.Combine(workspace, "notes.txt"), "n");
        // One link points at a library file and the other at the whole tenant folder.
        // get_workspace must list notes.txt only and nothing reached through either link.
        File.CreateSymbolicLink(Path.Combine(workspace, "outside.txt"), file);
        Directory.CreateSymbolicLink(Path.Combine(workspace, "tenant"), fixture.TenantDir);
        var listener = sp.GetRequiredService<McpEndpointListener>();
        await listener.StartAsync(CancellationToken.None);

        // The real bridge, started as an AI client starts it, kept open until the replies are in.
        var exe = Path.Combine(AppContext.BaseDirectory, "FenneRia.Connect.Mcp.Bridge" + (OperatingSystem.IsWindows() ? ".exe" : ""));
        // --data-root gives the bridge the same root as the listener, so it finds the same socket
        // path.
        var start = new ProcessStartInfo(exe, ["--mcp-stdio", "--data-root", root])
        {
            RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
        };
        using var bridge = Process.Start(start)!;
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(120));
        // After 120 seconds the bridge is killed so a read that never gets a reply cannot stall
        // the run. The final wait for exit uses the same token.
        using var kill = timeout.Token.Register(() => bridge.Kill());
        // Request ids count up from 1, one per call. Each reply must carry the id of its own
        // request.
        var id = 0;

        async Task<JsonNode> Call(string method, string parameters)
        {
            // With two dollar signs, double braces interpolate and single braces stay literal
            // JSON.
            await bridge.StandardInput.WriteLineAsync($$"""{"jsonrpc":"2.0","id":{{++id}},"method":"{{method}}","params":{{parameters}}}""");
            await bridge.StandardInput.FlushAsync();
            // Each request line gets exactly one reply line. A null line means the bridge closed
            // its output, and the assert message then carries its standard error.
            var line = await bridge.StandardOutput.ReadLineAsync();
            Assert.True(line is not null, line ?? await bridge.StandardError.ReadToEndAsync());
            var reply = JsonNode.Parse(line)!;
            Assert.Equal(id, (int)reply["id"]!);
            return reply;
        }

        // Tool failures come back inside result with isError set, not as JSON-RPC errors. Ok fails
        // the test on such a result and otherwise returns structuredContent.
        async Task<JsonNode> Tool(string name, string arguments) =>
            (await Call("tools/call", $$"""{"name":"{{name}}","arguments":{{arguments}}}"""))["result"]!;

        async Task<JsonNode> Ok(string name, string arguments)
        {
            var result = await Tool(name, arguments);
            Assert.False((bool)result["isError"]!, result.ToJsonString());
            return result["structuredContent"]!;
        }

        var init = await Call("initialize", """{"protocolVersion":"2025-06-18","capabilities":{},"clientInfo":{"name":"test","version":"1"}}""");
        Assert.Equal("fenneria-file-manager", (string)init["result"]!["serverInfo"]!["name"]!);
        // The initialized notification has no id and gets no reply, so nothing is read after it.
        // By now the bridge holds exactly one connection to the listener.
        await bridge.StandardInput.WriteLineAsync("""{"jsonrpc":"2.0","method":"notifications/initialized"}""");
        Assert.Equal(1, listener.ActiveConnections);

        // Unlicensed, with the write switch on, only the 11 read tools are offered.
        var tools = (await Call("tools/list", "{}"))["result"]!["tools"]!.AsArray().Select(tool => (string)tool!["name"]!).Order();
        Assert.Equal(
            ["fenneria_get_index_status", "fenneria_get_item", "fenneria_get_job", "fenneria_get_sync_conflicts",
             "fenneria_get_workspace", "fenneria_list_folder", "fenneria_list_locations", "fenneria_list_syncs",
             "fenneria_refresh_index", "fenneria_search", "fenneria_search_content"],
            tools);

        var row = Assert.Single((await Ok("fenneria_search", $$"""{"query":"budget","scope":"libraries","driveIds":["{{driveId}}"]}"""))["rows"]!.AsArray())!;
        var itemId = (string)row["id"]!;
        Assert.Equal("Budget 2025.xlsx", (string)row["name"]!);
        // A search row's id is the drive id, a pipe, then the item's own id. The "no-pipe" id
        // below fails because it lacks this shape.
        Assert.StartsWith(driveId + "|", itemId);

        var listed = await Ok("fenneria_list_folder", $$"""{"driveId":"{{driveId}}","path":"/Reports"}""");
        Assert.Equal([itemId], listed["items"]!.AsArray().Select(item => (string)item!["id"]!));

        var item = await Ok("fenneria_get_item", $$"""{"id":"{{itemId}}"}""");
        Assert.Equal(("Reports/Budget 2025.xlsx", 1234L, "Connect", "Docs"),
            ((string)item["path"]!, (long)item["sizeBytes"]!, (string)item["siteName"]!, (string)item["libraryName"]!));

        var status = Assert.Single((await Ok("fenneria_get_index_status", $$"""{"driveId":"{{driveId}}"}"""))["statuses"]!.AsArray())!;
        Assert.Equal(("healthy", true), ((string)status["health"]!, (bool)status["isComplete"]!));

        // A refresh queues a new scan of the library, which a client follows with get_job.
        var queued = Assert.Single((await Ok("fenneria_refresh_index", $$"""{"driveIds":["{{driveId}}"]}"""))["jobs"]!.AsArray())!;
        var refreshId = (string)queued["jobId"]!;
        Assert.NotEqual(scanId, refreshId);
        Assert.Equal(JobType.Scan, jobs.GetJobRecord(refreshId)!.JobType);
        Assert.Equal(JobStatus.Completed, await jobs.WaitForTerminalStatusAsync(refreshId));
        var job = await Ok("fenneria_get_job", $$"""{"jobId":"{{refreshId}}"}""");
        Assert.Equal(("completed", true), ((string)job["state"]!, (bool)job["isTerminal"]!));

        var files = (await Ok("fenneria_get_workspace", "{}"))["files"]!.AsArray().Select(f => (string)f!["path"]!);
        Assert.Equal(["notes.txt"], files);

        // A write tool is unknown unlicensed; a bad argument is a tool error with its code.
        var gated = await Call("tools/call", $$$"""{"name":"fenneria_create_folder","arguments":{"driveId":"{{{driveId}}}","name":"x"}}""");
        // A tool that was never listed fails the whole call with an error. A bad argument to a
        // listed tool instead comes back as a result with isError set.
        Assert.Equal(-32602, (int)gated["error"]!["code"]!);
        var badId = await Tool("fenneria_get_item", """{"id":"no-pipe"}""");
        Assert.True((bool)badId["isError"]!);
        Assert.Equal(CapabilityErrorCode.InvalidArgument, Enum.Parse<CapabilityErrorCode>((string)badId["structuredContent"]!["code"]!));

        var syncs = await Ok("fenneria_list_syncs", "{}");
        Assert.Empty(syncs["syncs"]!.AsArray());

        // Closing standard input ends the bridge, which must then exit with code 0 within the
        // timeout.
        bridge.StandardInput.Close();
        await bridge.WaitForExitAsync(timeout.Token);
        Assert.Equal(0, bridge.ExitCode);

        // Stopping the listener raises the shutdown signal and deletes the socket file.
        await listener.StopAsync(CancellationToken.None);
        Assert.True(sp.GetRequiredService<ConnectShutdownSignal>().IsShuttingDown);
        Assert.False(File.Exists(ConnectEndpoint.SocketPath(root)));
    }

    [Fact]
    public async Task The_policy_refuses_every_write_class_unlicensed_and_names_the_write_switch_first()
    {
        var context = new CapabilityContext("c1");
        using (var signedOut = ServicesCoreTests.Services(Connect(Directory.CreateTempSubdirectory("fenneria-mcp-").FullName)))
        {
            // Signed out, even Read is refused, and the reason given is sign-in rather than
            // licence.
            Assert.Equal(CapabilityErrorCode.SignInRequired, signedOut.GetRequiredService<ICapabilityPolicy>().Authorize(RiskClass.Read, context)!.Code);
        }

        using var sp = await JobsTests.SignedIn(Connect(Directory.CreateTempSubdirectory("fenneria-mcp-").FullName));
        var policy = sp.GetRequiredService<ICapabilityPolicy>();
        RiskClass[] writes = [RiskClass.ManagedWrite, RiskClass.DestructiveWrite, RiskClass.Write, RiskClass.NonDestructiveCreate,
            RiskClass.LocalWrite, RiskClass.RemoteWrite, RiskClass.Admin, RiskClass.Destructive];
        // Unlicensed, all eight write classes give LicenseRequired. Read and Operation get null,
        // which means allowed.
        Assert.All(writes, risk => Assert.Equal(CapabilityErrorCode.LicenseRequired, policy.Authorize(risk, context)!.Code));
        Assert.Equal(CapabilityErrorCode.LicenseRequired, policy.AuthorizeEntitlement(context)!.Code);
        Assert.Null(policy.Authorize(RiskClass.Read, context));
        Assert.Null(policy.Authorize(RiskClass.Operation, context));

        // With the write switch off, every write class reports WriteDisabled instead of
        // LicenseRequired, so the switch is checked first.
        sp.GetRequiredService<ISettingsService>().SetInstallation("connectWriteEnabled", "false");
        Assert.All(writes, risk => Assert.Equal(CapabilityErrorCode.WriteDisabled, policy.Authorize(risk, context)!.Code));
        // Turned back on, which is the state the bridge test expects when it lists tools with the
        // switch on.
        sp.GetRequiredService<ISettingsService>().SetInstallation("connectWriteEnabled", "true");
    }

    /// <summary>The job the copy tool queues (the tool itself needs the write licence, which no test has).</summary>
    [Fact]
    public async Task A_copy_job_copies_an_indexed_folder_with_its_files_within_the_library()
    {
        var dir = Path.Combine(fixture.TenantDir, "sites", "Copies", "Docs");
        Directory.CreateDirectory(Path.Combine(dir, "Plans", "2025"));
        File.WriteAllText(Path.Combine(dir, "Plans", "2025", "q1.txt"), "quarter one");
        using var sp = await JobsTests.SignedIn(FilesTests.Files);
        var driveId = fixture.StandIn.Tenant.Libraries("Copies").Single().DriveId;
        var jobs = sp.GetRequiredService<IJobService>();
        await sp.GetRequiredService<ISiteScanService>().ScanLibraryAsync(driveId);
        Assert.Equal(JobStatus.Completed, await jobs.WaitForTerminalStatusAsync(jobs.GetJobHistory(driveId, 1, JobType.Scan)[0].JobId));
        var index = sp.GetRequiredService<IDriveIndexRepository>();
        var plans = index.QueryItems(driveId).Single(i => i.Name == "Plans");

        // Copies Plans to the library root under a new name. The job is queued directly, without
        // the copy tool.
        var copy = new CopyItemJob(new CopyItemJobRequest(driveId, plans.Id, index.GetRootFolderId(driveId), "Plans", "Plans copy"),
            sp.GetRequiredService<IGraphDriveService>(), index);
        Assert.Equal(JobStatus.Completed, await jobs.WaitForTerminalStatusAsync(jobs.QueueJobs(copy)[0]));

        // The copy includes the nested 2025 folder and its file, and the source is left in place.
        Assert.Equal("quarter one", File.ReadAllText(Path.Combine(dir, "Plans copy", "2025", "q1.txt")));
        Assert.Equal("quarter one", File.ReadAllText(Path.Combine(dir, "Plans", "2025", "q1.txt")));
    }

    [Fact]
    public async Task Listener_ClosesAForeignPrologue_AndDoesNotBindWhenDisabled()
    {
        var (listener, root) = await StartAsync(enabled: true);
        using (var client = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified))
        {
            await client.ConnectAsync(new UnixDomainSocketEndPoint(ConnectEndpoint.SocketPath(root)));
            // Not the bridge's prologue. The listener closes the connection, so the receive ends
            // with 0 bytes instead of running into the 30-second wait.
            await client.SendAsync(Encoding.UTF8.GetBytes("OTHER-MCP/1 1.0.0 42\n"));
            var received = await client.ReceiveAsync(new byte[256], SocketFlags.None).WaitAsync(TimeSpan.FromSeconds(30));
            Assert.Equal(0, received);
        }

        Assert.Equal(0, listener.ActiveConnections);
        await listener.StopAsync(CancellationToken.None);

        var (disabled, disabledRoot) = await StartAsync(enabled: false);
        // A disabled endpoint has no description and never creates its socket file.
        Assert.Null(disabled.EndpointDescription);
        Assert.False(File.Exists(ConnectEndpoint.SocketPath(disabledRoot)));
    }

    /// <summary>Starts the listener over the app's services, signed out, as the app does at start.</summary>
    private static async Task<(McpEndpointListener, string)> StartAsync(bool enabled)
    {
        var root = Directory.CreateTempSubdirectory("fenneria-mcp-").FullName;
        var provider = ServicesCoreTests.Services(Connect(root));
        // Enabled is set on the options before the listener is resolved and started.
        provider.GetRequiredService<McpEndpointOptions>().Enabled = enabled;
        var listener = provider.GetRequiredService<McpEndpointListener>();
        await listener.StartAsync(CancellationToken.None);
        return (listener, root);
    }

    /// <summary>
    /// The services Connect reaches and Connect itself, registered as Program registers them, with
    /// <paramref name="root"/> as the data root.
    /// </summary>
    private static Action<IServiceCollection> Connect(string root) => s =>
    {
        FilesTests.Files(SearchTests.Search(s));
        s.AddSingleton<IGraphWriteService>(sp => new GraphWriteService(sp.GetRequiredService<GraphBrowsingService>()));
        s.AddSingleton<ISyncRepository, SyncRepository>().AddSingleton<ILocalContentSearch, LocalContentSearch>();
        s.AddSingleton<ISyncExecutionService, SyncExecutionService>().AddSingleton<ISyncService, SyncService>();
        s.AddFenneRiaConnect(root);
        s.AddFenneRiaConnectMcp(options =>
        {
            // The socket path comes from the same root that the tests pass to the bridge as
            // --data-root.
            options.SocketPath = ConnectEndpoint.SocketPath(root);
            options.ServerVersion = "1.0.0";
        });
    };
}
