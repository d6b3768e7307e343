using FenneRia.Integration.Graph;
using FenneRia.Integration.Graph.Auth;
using FenneRia.Integration.Graph.SharePoint;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using Microsoft.Graph;
using Microsoft.Kiota.Abstractions.Authentication;
using Xunit;

namespace FenneRia.Tests;

/// <summary>Part 010 against the Microsoft 365 stand-in, signed in with the service account's password.</summary>
public sealed class GraphStandInTests(StandInFixture fixture) : IClassFixture<StandInFixture>
{
    private static TokenCredentialProvider ServiceAccount(string password) => new(Options.Create(new GraphOptions
    {
        TenantId = StandInFixture.TenantId, ClientId = "4b9f6c2d-8e1a-4d7b-9c3e-5a6f7b8c9d0e",
        ServiceAccountUsername = StandInFixture.User, ServiceAccountPassword = password,
    }), NullLogger<TokenCredentialProvider>.Instance);

    /// <summary>Graph clients that carry the provider's token, as the app's client factory hands them out.</summary>
    private sealed class ClientFactory(TokenCredentialProvider tokens) : IGraphClientFactory, IAccessTokenProvider
    {
        public GraphServiceClient Create() => new(new BaseBearerTokenAuthenticationProvider(this));
        public Task<string> GetAuthorizationTokenAsync(Uri uri, Dictionary<string, object>? context = null, CancellationToken ct = default) => tokens.GetTokenAsync(ct);
        public AllowedHostsValidator AllowedHostsValidator { get; } = new(["graph.microsoft.com"]);
    }

    [Fact]
    public async Task Library_audience_is_read_and_a_library_is_created_with_the_service_account()
    {
        var service = new GraphSharePointService(new ClientFactory(ServiceAccount(StandInFixture.Password)), NullLogger<GraphSharePointService>.Instance);
        var tenant = fixture.StandIn.Tenant;
        var siteId = tenant.SiteId("Sales");

        var audience = await service.ReadLibraryAudienceAsync(siteId, tenant.Libraries("Sales").Single().DriveId);

        Assert.True(audience.ReadSucceeded);
        Assert.Equal([AudienceGrantKind.AnonymousLink, AudienceGrantKind.DirectGroup, AudienceGrantKind.DirectUser], audience.Grants.Select(g => g.Kind).Order());
        Assert.True(audience.HasAnonymousLink);

        var created = await service.CreateLibraryAsync(siteId, "Contracts");

        Assert.True(Directory.Exists(Path.Combine(fixture.TenantDir, "sites", "Sales", "Contracts")));
        Assert.Equal(tenant.Libraries("Sales").Single(l => l.Name == "Contracts").DriveId, created.DriveId);
    }
}
