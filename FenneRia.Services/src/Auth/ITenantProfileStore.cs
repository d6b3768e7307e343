namespace FenneRia.Services.Services.Auth;

/// <summary>
/// Profiles are matched on kind as well as tenant and account, so one tenant can hold one profile
/// of each kind.
/// </summary>
public enum TenantAuthKind
{
    Delegated,
    ServiceAccount,
    /// <summary>The browser (MSAL) sign-in, as the tenant-session code names the delegated kind.</summary>
    Interactive = Delegated,
}

public interface ITenantProfileStore
{
    /// <summary>Snapshot ordered by last successful activation, newest first.</summary>
    IReadOnlyList<TenantAccountDescriptor> GetAll();

    TenantAccountDescriptor? LastActive { get; }

    /// <summary>Persist the committed profile set and last-active marker. Never stores a secret.</summary>
    void CommitActivated(TenantAccountDescriptor descriptor);

    void Clear();
}
