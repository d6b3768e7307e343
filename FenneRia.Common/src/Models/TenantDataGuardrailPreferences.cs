namespace FenneRia.Models;

/// <summary>
/// Per-user, per-tenant setting that controls whether switching tenants silently
/// clears open report/archive tabs or first presents a confirmation modal.
/// </summary>
public sealed record TenantDataGuardrailPreferences(
    bool CloseAllOpenTabs,
    bool WarnBeforeClosingTabs);
