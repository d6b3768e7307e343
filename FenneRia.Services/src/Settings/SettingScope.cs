namespace FenneRia.Services.Services.Settings;

/// <summary>
/// Tenant and Installation decide where a setting is stored.
/// </summary>
public enum SettingScope
{
    /// <summary>Follows the app across tenants.</summary>
    Tenant,
    /// <summary>Belongs to this install regardless of sign-in.</summary>
    Installation,
}
