using System.ComponentModel.DataAnnotations;

namespace FenneRia.Models;

/// <summary>
/// One node update inside a cleanup or reclaim batch submitted to the API worker.
/// This is the wire model the web app serialises: <see cref="ItemKey"/> is the
/// reconciliation key only, and raw drive item IDs stay on the far side of the
/// API boundary.
/// </summary>
public record JobDetailItemBatchEntry(
    [Required] JobDetailItemStatus Status,
    [Required] string ItemKey,
    string ItemName,
    string? ErrorMessage);
