/*
 * Mutable summary of a dormant-license analysis, holding the threshold, the currency (USD by
 * default), flags, totals and candidate rows.
 */
namespace FenneRia.Common.Models.Cost;

public sealed class DormantLicensesSummaryDto
{
    public int ThresholdDays { get; set; }
    public string CurrencyCode { get; set; } = "USD";
    public bool HasAnalysis { get; set; }
    public bool IsTenantWide { get; set; }
    public int TotalDormantUsers { get; set; }
    public double TotalPotentialAnnualSavings { get; set; }
    /// <summary>
    /// Starts as an empty list, so callers can add rows without a null check.
    /// </summary>
    public List<DormantLicenseCandidateDto> Candidates { get; set; } = new();
    /// <summary>
    /// Starts as the sign-in-activity gate with its flag false, naming AuditLog.Read.All and
    /// explaining the requirement.
    /// </summary>
    public CapabilityStatusDto Capability { get; set; } = new(CostCapabilityGate.SignInActivity, false, "AuditLog.Read.All", "Dormant-license detection requires read access to sign-in activity (AuditLog.Read.All) plus Microsoft Entra ID P1/P2 for the data.");
}
