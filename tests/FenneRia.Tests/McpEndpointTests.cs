using System.Diagnostics;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Text.Json.Nodes;
using FenneRia.Connect.Common;
using FenneRia.Connect.Mcp.Hosting;
using FenneRia.Connect.Mcp.Registration;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace FenneRia.Tests;

public class McpEndpointTests
{
    private static readonly Type[] Capabilities =
    [
        typeof(ISearchCapability), typeof(ICatalogCapability), typeof(IItemCapability), typeof(IIndexCapability),
        typeof(IJobCapability), typeof(IMutationCapability), typeof(IWorkspaceCapability), typeof(ISyncCapability),
    ];

    [Fact]
    public async Task Bridge_ThroughTheSocket_GetsTheReadToolsAndErrorsAsMcpAnswers()
    {
        var (services, listener, root) = await StartAsync(enabled: true);
        var socket = ConnectEndpoint.SocketPath(root);
        Assert.Equal(socket, listener.EndpointDescription);

        // The real bridge, started as an AI client starts it.
        var exe = Path.Combine(AppContext.BaseDirectory, "FenneRia.Connect.Mcp.Bridge" + (OperatingSystem.IsWindows() ? ".exe" : ""));
        var start = new ProcessStartInfo(exe, ["--mcp-stdio", "--data-root", root])
        {
            RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
        };
        using var bridge = Process.Start(start)!;
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(60));
        using var kill = timeout.Token.Register(() => bridge.Kill());

        async Task<JsonNode> Call(int id, string method, string parameters)
        {
            await bridge.StandardInput.WriteLineAsync(
                $$"""{"jsonrpc":"2.0","id":{{id}},"method":"{{method}}","params":{{parameters}}}""");
            await bridge.StandardInput.FlushAsync();
            var line = await bridge.StandardOutput.ReadLineAsync();
            Assert.True(line is not null, line ?? await bridge.StandardError.ReadToEndAsync());
            var reply = JsonNode.Parse(line)!;
            Assert.Equal(id, (int)reply["id"]!);
            return reply;
        }

        var init = await Call(1, "initialize",
            """{"protocolVersion":"2025-06-18","capabilities":{},"clientInfo":{"name":"test","version":"1"}}""");
        Assert.Equal("fenneria-file-manager", (string)init["result"]!["serverInfo"]!["name"]!);
        await bridge.StandardInput.WriteLineAsync("""{"jsonrpc":"2.0","method":"notifications/initialized"}""");
        Assert.Equal(1, listener.ActiveConnections);

        // Unlicensed, the write switch on or not, only the 11 read tools are offered.
        var tools = (await Call(2, "tools/list", "{}"))["result"]!["tools"]!.AsArray()
            .Select(tool => (string)tool!["name"]!).Order().ToArray();
        Assert.Equal(
            ["fenneria_get_index_status", "fenneria_get_item", "fenneria_get_job", "fenneria_get_sync_conflicts",
             "fenneria_get_workspace", "fenneria_list_folder", "fenneria_list_locations", "fenneria_list_syncs",
             "fenneria_refresh_index", "fenneria_search", "fenneria_search_content"],
            tools);

        var gated = await Call(3, "tools/call", """{"name":"fenneria_create_folder","arguments":{"driveId":"d","name":"x"}}""");
        Assert.Equal(-32602, (int)gated["error"]!["code"]!);

        var badScope = (await Call(4, "tools/call", """{"name":"fenneria_search","arguments":{"scope":"everywhere"}}"""))["result"]!;
        Assert.True((bool)badScope["isError"]!);
        Assert.Equal(CapabilityErrorCode.InvalidArgument, Enum.Parse<CapabilityErrorCode>((string)badScope["structuredContent"]!["code"]!));

        // A capability that throws is answered as Internal with a correlation id, never a stack.
        var failed = (await Call(5, "tools/call", """{"name":"fenneria_list_syncs","arguments":{}}"""))["result"]!;
        Assert.Equal(CapabilityErrorCode.Internal, Enum.Parse<CapabilityErrorCode>((string)failed["structuredContent"]!["code"]!));
        Assert.NotNull(failed["structuredContent"]!["correlationId"]);
        Assert.DoesNotContain("NotSupported", failed.ToJsonString());

        bridge.StandardInput.Close();
        await bridge.WaitForExitAsync(timeout.Token);
        Assert.Equal(0, bridge.ExitCode);

        await listener.StopAsync(CancellationToken.None);
        Assert.True(services.GetRequiredService<ConnectShutdownSignal>().IsShuttingDown);
        Assert.False(File.Exists(socket));
    }

    [Fact]
    public async Task Listener_ClosesAForeignPrologue_AndDoesNotBindWhenDisabled()
    {
        var (_, listener, root) = await StartAsync(enabled: true);
        using (var client = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified))
        {
            await client.ConnectAsync(new UnixDomainSocketEndPoint(ConnectEndpoint.SocketPath(root)));
            await client.SendAsync(Encoding.UTF8.GetBytes("OTHER-MCP/1 1.0.0 42\n"));
            var received = await client.ReceiveAsync(new byte[256], SocketFlags.None).WaitAsync(TimeSpan.FromSeconds(30));
            Assert.Equal(0, received);
        }

        Assert.Equal(0, listener.ActiveConnections);
        await listener.StopAsync(CancellationToken.None);

        var (_, disabled, disabledRoot) = await StartAsync(enabled: false);
        Assert.Null(disabled.EndpointDescription);
        Assert.False(File.Exists(ConnectEndpoint.SocketPath(disabledRoot)));
    }

    /// <summary>Registers and starts the listener the way the app does, over capabilities no test reaches.</summary>
    private static async Task<(ServiceProvider, McpEndpointListener, string)> StartAsync(bool enabled)
    {
        var root = Directory.CreateTempSubdirectory("fenneria-mcp-").FullName;
        var services = new ServiceCollection().AddLogging();
        foreach (var capability in Capabilities)
        {
            services.AddSingleton(capability, DispatchProxy.Create(capability, typeof(Unreached)));
        }

        services.AddSingleton<IConnectWriteGate>(new Gates());
        services.AddSingleton<IConnectEntitlementGate>(new Gates());
        services.AddFenneRiaConnectMcp(options =>
        {
            options.SocketPath = ConnectEndpoint.SocketPath(root);
            options.ServerVersion = "1.0.0";
        });

        var provider = services.BuildServiceProvider();
        provider.GetRequiredService<McpEndpointOptions>().Enabled = enabled;
        var listener = provider.GetRequiredService<McpEndpointListener>();
        await listener.StartAsync(CancellationToken.None);
        return (provider, listener, root);
    }

    /// <summary>The write switch is on and the write licence is missing.</summary>
    private sealed class Gates : IConnectWriteGate, IConnectEntitlementGate
    {
        public bool WritesEnabled => true;

        public bool WriteToolsEntitled => false;
    }

    /// <summary>Stands in for the 008 capabilities, which are not built yet: every call throws.</summary>
    public class Unreached : DispatchProxy
    {
        protected override object? Invoke(MethodInfo? targetMethod, object?[]? args) =>
            throw new NotSupportedException(targetMethod?.Name);
    }
}
