/*
 * Answer to a report submission: the server report id, a status string, the receipt time and an
 * optional message.
 */
using System;

namespace FenneRia.Feedback.Common;
public sealed record CreateFeedbackReportResponse
{
    public required string ReportId { get; init; }
    public required string Status { get; init; }
    public DateTimeOffset ReceivedAtUtc { get; init; }
    public string? Message { get; init; }
}
