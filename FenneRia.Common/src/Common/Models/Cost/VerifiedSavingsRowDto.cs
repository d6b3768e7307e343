/*
 * Immutable record for one dated action with its category, display text and savings amount.
 */
namespace FenneRia.Common.Models.Cost;

public sealed record VerifiedSavingsRowDto(
    DateTime DateUtc,
    string Action,
    CostCategory Category,
    string ImpactDisplay,
    double Savings);
