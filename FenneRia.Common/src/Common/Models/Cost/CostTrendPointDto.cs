/*
 * Immutable positional record pairing a timestamp with one double value.
 */
namespace FenneRia.Common.Models.Cost;

public sealed record CostTrendPointDto(
    DateTime AtUtc,
    double Value);
