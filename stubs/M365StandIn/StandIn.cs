// Stand-in for Microsoft 365, not the real service: an HTTP proxy on 127.0.0.1 that takes
// CONNECT host:443 and serves each tunnel over HTTPS with a certificate for that host signed by
// its own CA, and routes the requests to sign-in, Graph or SharePoint by host.
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.Extensions.Logging;

namespace M365StandIn;

public sealed class StandIn : IAsyncDisposable
{
    private static readonly string[] MachineRoots = ["/etc/ssl/certs/ca-certificates.crt", "/etc/pki/tls/certs/ca-bundle.crt", "/etc/ssl/cert.pem"];
    private const string CaName = "CN=M365 Stand-in Development CA";

    // One CA for the process: .NET keeps the trust file it has read for a while, so stand-ins
    // started one after another in one process (a test fixture per class) must sign alike.
    private static readonly Lazy<X509Certificate2> SharedCa = new(() =>
    {
        using var caKey = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var caRequest = new CertificateRequest(CaName, caKey, HashAlgorithmName.SHA256);
        caRequest.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
        caRequest.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.KeyCertSign | X509KeyUsageFlags.CrlSign, true));
        caRequest.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(caRequest.PublicKey, false));
        return caRequest.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
    });

    private readonly X509Certificate2 _ca;
    private readonly ConcurrentDictionary<string, X509Certificate2> _leaves = new(StringComparer.OrdinalIgnoreCase);
    private readonly TcpListener _proxy;
    private readonly CancellationTokenSource _stop = new();
    private readonly bool _log;
    private WebApplication _app = null!;
    private int _httpsPort;

    private StandIn(int port, X509Certificate2 ca, bool log)
    {
        _ca = ca;
        _log = log;
        _proxy = new TcpListener(IPAddress.Loopback, port);
        _proxy.Start();
    }

    /// <summary>The CA certificate (PEM) the stand-in signs its host certificates with.</summary>
    public string CaPath { get; private init; } = "";

    /// <summary>The machine's root certificates plus the CA: the file for SSL_CERT_FILE.</summary>
    public string BundlePath { get; private init; } = "";

    public Tenant Tenant { get; private init; } = null!;

    /// <summary>Listens on 127.0.0.1:<paramref name="port"/> and writes ca.pem and ca-bundle.pem to <paramref name="certDir"/>.</summary>
    public static async Task<StandIn> StartAsync(int port, string tenantDir, string certDir, bool log = false)
    {
        var ca = SharedCa.Value;
        var standIn = new StandIn(port, ca, log)
        {
            CaPath = Path.Combine(certDir, "ca.pem"), BundlePath = Path.Combine(certDir, "ca-bundle.pem"), Tenant = new Tenant(tenantDir),
        };
        Directory.CreateDirectory(certDir);
        var caPem = ca.ExportCertificatePem() + "\n";
        var roots = MachineRoots.FirstOrDefault(File.Exists) is { } machine ? File.ReadAllText(machine) + "\n" : "";
        File.WriteAllText(standIn.CaPath, caPem);
        File.WriteAllText(standIn.BundlePath, roots + caPem);
        await standIn.StartServersAsync();
        return standIn;
    }

    private async Task StartServersAsync()
    {
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions { ContentRootPath = AppContext.BaseDirectory });
        builder.Logging.ClearProviders();
        builder.WebHost.ConfigureKestrel(k =>
        {
            k.Limits.MaxRequestBodySize = null;
            k.Listen(IPAddress.Loopback, 0, l => l.UseHttps(h => h.ServerCertificateSelector = (_, host) => Leaf(host ?? "localhost")));
        });
        _app = builder.Build();
        var signIn = new SignIn(Tenant);
        var graph = new Graph(Tenant);
        var sharePoint = new SharePoint(Tenant, graph);
        _app.Run(ctx => ServeAsync(ctx, signIn, graph, sharePoint));
        await _app.StartAsync();
        _httpsPort = new Uri(_app.Services.GetRequiredService<Microsoft.AspNetCore.Hosting.Server.IServer>()
            .Features.Get<IServerAddressesFeature>()!.Addresses.First()).Port;
        _ = AcceptAsync();
    }

    /// <summary>A certificate for one host name, signed by the CA, made once per host.</summary>
    private X509Certificate2 Leaf(string host) => _leaves.GetOrAdd(host, h =>
    {
        var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var request = new CertificateRequest("CN=" + h, key, HashAlgorithmName.SHA256);
        var names = new SubjectAlternativeNameBuilder();
        names.AddDnsName(h);
        request.CertificateExtensions.Add(names.Build());
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, false));
        request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension([new Oid("1.3.6.1.5.5.7.3.1")], false));
        using var cert = request.Create(_ca, DateTimeOffset.UtcNow.AddDays(-1), _ca.NotAfter.AddDays(-1), RandomNumberGenerator.GetBytes(16));
        return cert.CopyWithPrivateKey(key);
    });

    private async Task AcceptAsync()
    {
        while (!_stop.IsCancellationRequested)
        {
            TcpClient client;
            try { client = await _proxy.AcceptTcpClientAsync(_stop.Token); }
            catch (Exception) when (_stop.IsCancellationRequested) { return; }
            _ = TunnelAsync(client);
        }
    }

    /// <summary>Answers CONNECT host:443 and joins the tunnel to the HTTPS listener; refuses anything else.</summary>
    private async Task TunnelAsync(TcpClient client)
    {
        using (client)
        {
            try
            {
                var stream = client.GetStream();
                var head = new StringBuilder();
                while (!head.ToString().EndsWith("\r\n\r\n") && head.Length < 16384)
                {
                    var b = stream.ReadByte();
                    if (b < 0) return;
                    head.Append((char)b);
                }
                var line = head.ToString().Split("\r\n")[0].Split(' ');
                if (line.Length < 3 || line[0] != "CONNECT" || !line[1].EndsWith(":443"))
                {
                    await stream.WriteAsync("HTTP/1.1 405 Method Not Allowed\r\nContent-Length: 0\r\nConnection: close\r\n\r\n"u8.ToArray());
                    return;
                }
                if (_log) Console.WriteLine($"CONNECT {line[1]}");
                using var upstream = new TcpClient();
                await upstream.ConnectAsync(IPAddress.Loopback, _httpsPort);
                await stream.WriteAsync("HTTP/1.1 200 Connection Established\r\n\r\n"u8.ToArray());
                var inner = upstream.GetStream();
                await Task.WhenAny(stream.CopyToAsync(inner, _stop.Token), inner.CopyToAsync(stream, _stop.Token));
            }
            catch (Exception e) when (e is IOException or SocketException or OperationCanceledException) { }
        }
    }

    private async Task ServeAsync(HttpContext ctx, SignIn signIn, Graph graph, SharePoint sharePoint)
    {
        using var body = new MemoryStream();
        await ctx.Request.Body.CopyToAsync(body);
        var host = ctx.Request.Host.Host.ToLowerInvariant();
        var target = ctx.Features.Get<IHttpRequestFeature>()!.RawTarget;
        var r = Req.Parse(ctx.Request.Method, "https://" + host, target, body.ToArray(), ctx.Request.Headers);
        Reply reply;
        try
        {
            lock (Tenant)
            {
                reply = host switch
                {
                    "login.microsoftonline.com" or "login.windows.net" or "login.microsoft.com" => signIn.Handle(r),
                    "graph.microsoft.com" => ServeGraph(r, signIn, graph),
                    _ when host == Tenant.SharePointHost => SharePoint.IsOpen(r.Path) ? sharePoint.Handle(r)
                        : sharePoint.Handle(r with { Caller = signIn.Validate(ctx.Request.Headers.Authorization, "https://" + host) ?? throw Unauthorized() }),
                    _ => throw new ApiError(404, "NotFound", $"The stand-in does not serve {host}."),
                };
            }
        }
        catch (ApiError e)
        {
            reply = host.StartsWith("login.") ? Reply.Ok(new System.Text.Json.Nodes.JsonObject
            {
                ["error"] = e.Code, ["error_description"] = e.Message, ["error_codes"] = new System.Text.Json.Nodes.JsonArray(e.Message.StartsWith("AADSTS") ? [int.Parse(e.Message[6..e.Message.IndexOf(':')])] : []),
                ["timestamp"] = Tenant.Time(DateTime.UtcNow), ["trace_id"] = Guid.NewGuid().ToString(), ["correlation_id"] = Guid.NewGuid().ToString(),
            }, e.Status) : host == Tenant.SharePointHost ? SharePoint.Error(e) : Graph.Error(e);
            if (e.Status == 401) ctx.Response.Headers.WWWAuthenticate = "Bearer";
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or FormatException or System.Text.Json.JsonException)
        {
            reply = Graph.Error(new ApiError(e is FormatException or System.Text.Json.JsonException ? 400 : 500, "generalException", e.Message));
        }
        if (_log) Console.WriteLine($"{r.Method} {host}{target} -> {reply.Status}");
        await reply.WriteAsync(ctx);
    }

    private static ApiError Unauthorized() => new(401, "InvalidAuthenticationToken", "Access token is empty, expired or not for this tenant and resource.");

    /// <summary>Graph answers v1.0 and beta alike, to a signed-in caller with a Graph token.</summary>
    private static Reply ServeGraph(Req r, SignIn signIn, Graph graph)
    {
        var slash = r.Path.IndexOf('/');
        if (slash < 0 || r.Path[..slash] is not ("v1.0" or "beta")) throw new ApiError(404, "NotFound", "Unknown Graph version.");
        var caller = signIn.Validate(r.Headers.Authorization, "https://graph.microsoft.com") ?? throw Unauthorized();
        return graph.Handle(r with { Path = r.Path[(slash + 1)..], Caller = caller });
    }

    public async ValueTask DisposeAsync()
    {
        _stop.Cancel();
        _proxy.Stop();
        await _app.StopAsync();
        await _app.DisposeAsync();
    }
}
