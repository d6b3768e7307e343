/*
 * Keeps tenant account profiles and the last-active marker as one JSON document in the
 * installation setting tenantAccountProfiles. Every public member reads the whole document afresh
 * under one lock, and each write replaces the whole document. A missing, blank or malformed
 * setting reads as an empty state, which the next commit overwrites.
 */
using System.Text.Json;
using FenneRia.Persistence;
using FenneRia.Services.Services.Settings;

namespace FenneRia.Services.Services.Auth;

internal sealed class TenantProfileState
{
    /// <summary>
    /// CommitActivated resets this to 2 on every write, whatever version was read.
    /// </summary>
    public int Version { get; set; } = 2;
    public List<TenantAccountDescriptor> Profiles { get; set; } = new();
    public string? LastActiveTenantId { get; set; }
    public TenantAuthKind? LastActiveAuthKind { get; set; }
    public string? LastActiveAccountLocator { get; set; }
}

public sealed class TenantProfileStore : ITenantProfileStore
{
    /// <summary>
    /// Web defaults write camelCase property names.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    private readonly object _gate;
    ISettingsService aps;

    public TenantProfileStore(ISettingsService settings)
    {
        aps = settings;
        _gate = new object();
    }

    public IReadOnlyList<TenantAccountDescriptor> GetAll()
    {
        // Newest LastUsedUtc first; ties are ordered by FriendlyName ignoring case, so "alpha"
        // comes before "Beta".
        lock (_gate)
            return Read().Profiles
                .OrderByDescending(profile => profile.LastUsedUtc)
                .ThenBy(profile => profile.FriendlyName, StringComparer.OrdinalIgnoreCase)
                .ToList();
    }

    public TenantAccountDescriptor? LastActive
    {
        get
        {
            lock (_gate)
            {
                var state = Read();
                // Exact match on kind, tenant and locator first; if none, the most recently used
                // profile of the last-active tenant; otherwise null.
                return state.Profiles.FirstOrDefault(profile =>
                           state.LastActiveAuthKind == profile.AuthKind &&
                           string.Equals(state.LastActiveTenantId, profile.TenantId, StringComparison.OrdinalIgnoreCase) &&
                           string.Equals(state.LastActiveAccountLocator, profile.AccountLocator, StringComparison.OrdinalIgnoreCase))
                       ?? state.Profiles
                           .Where(profile => string.Equals(state.LastActiveTenantId, profile.TenantId, StringComparison.OrdinalIgnoreCase))
                           .OrderByDescending(profile => profile.LastUsedUtc)
                           .FirstOrDefault();
            }
        }
    }

    public void CommitActivated(TenantAccountDescriptor descriptor)
    {
        ArgumentNullException.ThrowIfNull(descriptor);
        lock (_gate)
        {
            var state = Read();
            state.Version = 2;
            // Drops every entry with the same key, ignoring case, so after the commit exactly one
            // entry has it.
            state.Profiles.RemoveAll(profile =>
                profile.AuthKind == descriptor.AuthKind &&
                string.Equals(profile.TenantId, descriptor.TenantId, StringComparison.OrdinalIgnoreCase) &&
                string.Equals(profile.AccountLocator, descriptor.AccountLocator, StringComparison.OrdinalIgnoreCase));
            // The copy is stamped with the current UTC time, which GetAll and the LastActive
            // fallback order by.
            state.Profiles.Add(descriptor with { LastUsedUtc = DateTimeOffset.UtcNow });
            state.LastActiveTenantId = descriptor.TenantId;
            state.LastActiveAuthKind = descriptor.AuthKind;
            state.LastActiveAccountLocator = descriptor.AccountLocator;
            aps.SetInstallation("tenantAccountProfiles",
                JsonSerializer.Serialize(state, JsonOptions));
        }
    }

    public void Clear()
    {
        lock (_gate)
            aps.SetInstallation("tenantAccountProfiles",
                JsonSerializer.Serialize(new TenantProfileState(), JsonOptions));
    }

    private TenantProfileState Read()
    {
        var raw = aps.GetInstallation("tenantAccountProfiles");
        if (string.IsNullOrWhiteSpace(raw)) return new();
        try
        {
            var state = JsonSerializer.Deserialize<TenantProfileState>(raw, JsonOptions) ?? new();
            // A document whose profiles are null would leave the list null; this restores an empty
            // one.
            state.Profiles ??= new();
            return state;
        }
        catch (JsonException)
        {
            // Malformed JSON counts as empty instead of throwing.
            return new();
        }
    }
}
