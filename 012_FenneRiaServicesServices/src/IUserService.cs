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
    string? UpdateFromAad(string email, string displayName, string objectId, string graphTenantId);
}
