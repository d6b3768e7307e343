/*
 * Carries three optional identifiers for fetching one item; none is required at construction.
 */
using System.Text.Json.Serialization;

namespace FenneRia.Connect.Common.Items;

public sealed record GetItemRequest
{
    public string? Id { get; init; }

    public string? DriveId { get; init; }

    public string? ItemId { get; init; }
}
