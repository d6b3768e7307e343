using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;
using Microsoft.Extensions.Logging;
using FenneRia.Persistence.Data;

namespace FenneRia.Services.Services;

/// <summary>
/// Resolves the current user's installation-scoped local identity and keeps
/// the installation identity table up to date with the latest Entra ID (AAD)
/// claims.
///
/// <para>
/// User identity lives in the installation-scoped database; when a tenant database
/// is initialized, the identity row is mirrored into it.
/// </para>
///
/// <para>Primary key is <c>LocalIdentity</c> (e.g. <c>CONTOSO\bob</c> or plain <c>bob</c> on non-AD machines):
/// same on-prem identity → same row across aliases, sites, and tenants.</para>
/// </summary>
public class UserService : IUserService
{
    private readonly IUserRepository _users;
    private readonly DbConnectionFactory _db;
    private readonly ILogger<UserService> _logger;

    public UserService(IUserRepository users, DbConnectionFactory db, ILogger<UserService> logger)
    {
        _users = users;
        _db = db;
        _logger = logger;
    }

    public string? GetUserIdByEmail(string email) =>
        _users.GetByEmailFromInstallation(email)?.Id;

    /// <summary>
    /// Ensures a track-only row exists for the current OS identity and returns the internal user Id
    /// ('system' when the local identity cannot be resolved).
    /// </summary>
    public string EnsureCurrentUser()
    {
        try
        {
            // Resolution and the upsert both sit inside the try, so any failure returns "system"
            // instead of throwing.
            var localIdentity = ResolveLocalIdentity();
            if (string.IsNullOrEmpty(localIdentity))
            {
                _logger.LogWarning("Could not resolve local identity; falling back to 'system' user");
                return "system";
            }

            // Preserve existing AAD-sourced displayName if any (seeded by a prior silent renewal).
            var userId = _users.UpsertInstallationByLocalIdentity(localIdentity, displayName: null);

            // Mirror into per-tenant DB if engine is up, so Review / Log-out scoping works by email.
            if (_db.IsInitialized)
            {
                var row = _users.GetByIdFromInstallation(userId);
                if (row is not null)
                    _users.MirrorIntoTenant(row.Id, row.LocalIdentity, row.Email, row.DisplayName, row.ObjectId, row.GraphTenantId);
            }

            return userId;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "EnsureCurrentUser failed; falling back to 'system' user");
            return "system";
        }
    }

    public Task<string?> EnsureCurrentUserAsync() => Task.Run<string?>(EnsureCurrentUser);

    /// <summary>Updates email/displayName/objectId/graphTenantId on the current user's identity
    /// row from AAD claims (called after interactive or silent auth). Matches on LocalIdentity so the
    /// claims patch onto the same row as local identity tracking.</summary>
    public string UpdateFromAad(string? email, string? displayName, string? objectId, string? graphTenantId)
    {
        try
        {
            var userId = EnsureCurrentUser();
            // The "system" fallback has no row, so AAD claims are not written for it.
            if (userId == "system") return userId;

            _users.UpdateAadClaimsOnInstallation(userId, email, displayName, objectId, graphTenantId);

            if (_db.IsInitialized)
            {
                var row = _users.GetByIdFromInstallation(userId);
                if (row is not null)
                    _users.MirrorIntoTenant(row.Id, row.LocalIdentity, row.Email, row.DisplayName, row.ObjectId, row.GraphTenantId);
            }
            return userId;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "UpdateFromAad failed; returning 'system'");
            return "system";
        }
    }

    /// <summary>Host OS identity: <c>Domain\User</c> when Windows reports a domain other than the user name, else the plain username.</summary>
    [SuppressMessage("Minor Code Smell", "S4035:Make Environment.UserDomainName comparison case sensitive",
        Justification = "Comparing two DNS-style domain names; case is irrelevant per RFC1035.")]
    internal static string ResolveLocalIdentity()
    {
        var user = Environment.UserName ?? "";
        if (string.IsNullOrEmpty(user)) return "";
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            var domain = Environment.UserDomainName ?? "";
            // Windows reports the machine name as the domain when there is no AD domain; equal
            // domain and user also yield the plain name.
            if (!string.IsNullOrEmpty(domain) && !string.Equals(domain, user, StringComparison.OrdinalIgnoreCase))
                return domain + "\\" + user;
        }
        return user;
    }
}
