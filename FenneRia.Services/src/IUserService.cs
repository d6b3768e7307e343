namespace FenneRia.Services.Services;

public interface IUserService
{
    /// <summary>
    /// Returns null when no user matches the email.
    /// </summary>
    string? GetUserIdByEmail(string email);
    /// <summary>
    /// Returns null when there is no current user to ensure.
    /// </summary>
    string? EnsureCurrentUser();
    /// <summary><see cref="EnsureCurrentUser"/> off the caller's thread, for the UI.</summary>
    Task<string?> EnsureCurrentUserAsync();
    string? UpdateFromAad(string email, string displayName, string objectId, string graphTenantId);
}
