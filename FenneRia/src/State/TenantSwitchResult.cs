namespace FenneRia.State;

/// <summary>
/// Outcome of preparing to switch tenants (<see cref="ConnectionState.BeginTenantSwitchAsync"/>).
/// </summary>
public sealed record TenantSwitchResult(bool Succeeded, string? Error = null);
