/*
 * Immutable record for one user, with nullable sign-in fields, assigned SKU names and estimated
 * annual cost.
 */
namespace FenneRia.Common.Models.Cost;

public sealed record DormantLicenseCandidateDto(
    string UserId,
    string UserPrincipalName,
    DateTime? LastSignInUtc,
    int? DaysSinceLastSignIn,
    IReadOnlyList<string> AssignedSkuNames,
    double EstimatedAnnualCost);
