/*
 * Lists the report types. The converter attribute makes JSON carry each member's name, and 0 to 5
 * stay its numeric values.
 */
using System.Text.Json.Serialization;

namespace FenneRia.Feedback.Common;

/// <summary>피드백 보고 종류(스왜거·ProtoWire POST 규칙과 정합).</summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum FeedbackReportType
{
    Issue = 0,
    Suggestion = 1,
    CrashReport = 2,
    DiagnosticBundle = 3,
    Performance = 4,
    General = 5,
}
