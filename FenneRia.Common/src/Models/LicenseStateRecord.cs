namespace FenneRia.Models;

/// <summary>
/// The single row of the installation database's LicenseState table, as text: the key is stored
/// protected, tier and status by name, times as round-trip ("o") strings.
/// </summary>
public class LicenseStateRecord
{
    public string? LicenseKey { get; set; }
    public string? InstanceId { get; set; }
    public string? Tier { get; set; }
    public string? Status { get; set; }
    public string? ExpiresAt { get; set; }
    public string? LastValidated { get; set; }
    public string? GraceDeadline { get; set; }
    public string? CustomerEmail { get; set; }
    public string? CustomerName { get; set; }
    public string? ActivatedAt { get; set; }
}
