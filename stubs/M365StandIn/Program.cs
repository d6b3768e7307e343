// Stand-in for Microsoft 365 (Entra ID sign-in, Microsoft Graph, SharePoint REST) for running
// and testing the app without the real service: serves a tenant folder through a local proxy.
// Usage: M365StandIn <port> <tenant folder> [certificate folder]
using System.Runtime.InteropServices;
using M365StandIn;

if (args.Length < 2 || !int.TryParse(args[0], out var port))
{
    Console.Error.WriteLine("usage: M365StandIn <port> <tenant folder> [certificate folder]");
    return 2;
}
var certDir = args.Length > 2 ? args[2] : Path.Combine(Path.GetTempPath(), $"m365-standin-{port}");
await using var standIn = await StandIn.StartAsync(port, args[1], certDir, log: true);
Console.WriteLine($"Serving tenant {standIn.Tenant.Name} ({standIn.Tenant.TenantId}) from {standIn.Tenant.Root}. Point the app at it with:");
Console.WriteLine($"  HTTPS_PROXY=http://127.0.0.1:{port} NO_PROXY=localhost,127.0.0.1 SSL_CERT_FILE={standIn.BundlePath}");
var stop = new TaskCompletionSource();
using var interrupt = PosixSignalRegistration.Create(PosixSignal.SIGINT, c => { c.Cancel = true; stop.TrySetResult(); });
using var terminate = PosixSignalRegistration.Create(PosixSignal.SIGTERM, c => { c.Cancel = true; stop.TrySetResult(); });
await stop.Task;
return 0;
