using FenneRia.Common.Models.Remediation;

namespace FenneRia.Persistence.Data;

/// <summary>
/// Tenant-scoped duplicate keeper decisions so bulk actions survive app restarts.
/// </summary>
public interface IDuplicateDecisionStore
{
    /// <summary>
    /// Reads keeper decisions for one drive.
    /// </summary>
    IReadOnlyList<RemediationKeeperDecision> GetDecisions(string driveId);

    /// <summary>
    /// Persists the decisions of one duplicate group on a drive.
    /// </summary>
    void SaveDecisions(string driveId, string groupId, string payloadJson);
}
