/*
 * Immutable record comparing a SKU's seed price with its effective, possibly overridden price.
 */
namespace FenneRia.Common.Models.Cost;

public sealed record SkuPriceRowDto(
    string SkuPartNumber,
    string DisplayName,
    double SeedPrice,
    double EffectivePrice,
    bool IsOverridden);
