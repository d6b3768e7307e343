using System.Text.Json.Serialization;

namespace FenneRia.Feedback.Common;

/// <summary>피드백 채널 중대도(Swagger/ProtoWire 정합). JSON은 enum 리터럴 문자열과 일치.</summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum FeedbackSeverity
{
    /// <summary>
    /// Values rise with severity, so numeric comparisons order Low below Critical.
    /// </summary>
    Low = 0,
    Medium = 1,
    High = 2,
    Critical = 3,
}
