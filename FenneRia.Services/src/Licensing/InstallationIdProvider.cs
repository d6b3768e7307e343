using FenneRia.Persistence.Data;

namespace FenneRia.Services.Services.Licensing;

/// <summary>
/// This installation's id: made once, a new GUID, and kept in the installation settings store
/// under <c>installationId</c>, so every tenant and every later start reports the same id.
/// </summary>
public sealed class InstallationIdProvider(ISettingsRepository settings) : IInstallationIdProvider
{
    private const string Key = "installationId";
    private readonly object _gate = new();
    private string? _id;

    public string GetOrCreate()
    {
        lock (_gate)
        {
            if (_id is not null) return _id;
            var stored = settings.GetInstallationSetting(Key);
            if (string.IsNullOrWhiteSpace(stored))
            {
                stored = Guid.NewGuid().ToString("N");
                settings.SetInstallationSetting(Key, stored);
            }
            return _id = stored;
        }
    }
}
