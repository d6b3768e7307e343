using System.Text.Json.Serialization;

namespace FenneRia.Feedback.Common;

/// <summary>피드백 첨부 종류(스왜거·ProtoWire POST vs attachments 분기).</summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum FeedbackAttachmentKind
{
    /// <summary>
    /// JSON carries member names, so renaming a member changes the wire value; numbers stay fixed
    /// for integer input.
    /// </summary>
    Screenshot = 0,
    SanitizedLog = 1,
    DiagnosticBundle = 2,

    /// <summary>minidump 메타 요약 등(본문 전체 숨김).</summary>
    CrashDumpSummary = 3,
    UserProvidedFile = 4,

    /// <summary>예약 — 클라이언트 자유 명시 또는 서버 MIME 기본값에 사용.</summary>
    Other = 5,
}
