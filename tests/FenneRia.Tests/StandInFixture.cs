using System.Net.Sockets;
using M365StandIn;
using Xunit;

namespace FenneRia.Tests;

/// <summary>
/// Starts the Microsoft 365 stand-in in-process on the port and certificate folder that
/// FenneRia.Tests.runsettings points HTTPS_PROXY and SSL_CERT_FILE at, over a small tenant:
/// site "Sales" with library "Documents" whose root has a user, a group and an anonymous-link grant.
/// </summary>
public sealed class StandInFixture : IAsyncLifetime
{
    public const string TenantId = "0c7d2e91-4a5b-4f3c-8d6e-1f2a3b4c5d6e";
    public const string User = "megan@fenneria-test.onmicrosoft.com";
    public const string Password = "Correct-Horse-1";

    public string TenantDir { get; } = Directory.CreateTempSubdirectory("m365-tenant-").FullName;
    public StandIn StandIn { get; private set; } = null!;

    public async Task InitializeAsync()
    {
        Directory.CreateDirectory(Path.Combine(TenantDir, "sites", "Sales", "Documents"));
        File.WriteAllText(Path.Combine(TenantDir, "tenant.json"), $$"""
            { "tenantId": "{{TenantId}}", "name": "fenneria-test",
              "users": [ { "userPrincipalName": "{{User}}", "password": "{{Password}}", "displayName": "Megan Bowen" } ] }
            """);
        File.WriteAllText(Path.Combine(TenantDir, "permissions.json"), $$"""
            { "Sales/Documents": [ { "roles": [ "owner" ], "user": "{{User}}" }, { "roles": [ "write" ], "group": "Sales Members" },
                                   { "roles": [ "read" ], "link": "anonymous", "type": "view" } ] }
            """);
        // Another test run on this machine may hold the fixed port for a while.
        for (var attempt = 0; ; attempt++)
        {
            try { StandIn = await StandIn.StartAsync(48365, TenantDir, "/tmp/m365-standin-tests"); return; }
            catch (SocketException) when (attempt < 120) { await Task.Delay(1000); }
        }
    }

    public async Task DisposeAsync()
    {
        await StandIn.DisposeAsync();
        Directory.Delete(TenantDir, recursive: true);
    }
}
