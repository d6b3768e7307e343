/*
 * Immutable record for one labelled storage slice with its byte size, percentage share and color.
 */
namespace FenneRia.Common.Models.Cost;

public sealed record StorageCategorySliceDto(
    string Label,
    long Bytes,
    double PercentOfTotal,
    string Color);
