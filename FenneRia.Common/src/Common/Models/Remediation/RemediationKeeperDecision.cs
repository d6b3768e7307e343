namespace FenneRia.Common.Models.Remediation;

/// <summary>
/// One <c>remediation_keeper_decision</c> row — the user's keeper/drop choice for a group of
/// exact-content duplicates. One row per (drive, group).
/// </summary>
/// <param name="DriveId">The drive the decision applies to.</param>
/// <param name="GroupId">Stable id the quality rule computed per exact-content group.</param>
/// <param name="PayloadJson">JSON carrying the user's keeper/drop choice for this group.</param>
/// <param name="UpdatedUtc">When the decision was last recorded.</param>
public sealed record RemediationKeeperDecision(
    string DriveId,
    string GroupId,
    string PayloadJson,
    DateTimeOffset UpdatedUtc);
