using System.Text.Json;
using FenneRia.Common;
using FenneRia.Logging;
using FenneRia.Persistence;
using Info = FenneRia.Logging.V2.Info;
using Warning = FenneRia.Logging.V2.Warning;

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
