using System.Text.Json;
using System.Text.Json.Serialization;

namespace FenneRia.Feedback.Common;

/// <summary>어댑터·서버 공통 직렬화 옵션 (camelCase 와이어 메시지).</summary>
public static class FeedbackWireJson
{
    private static JsonSerializerOptions CreateReadOnlyOptions()
    {
        // Names are written in camelCase but read case-insensitively, so PascalCase request bodies
        // still bind.
        var o = new JsonSerializerOptions
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            PropertyNameCaseInsensitive = true,
            WriteIndented = false,
            Converters = { new JsonStringEnumConverter() },
        };
        // Passing true fills in the default type resolver before locking, so the shared instance
        // can serialize at once; any later change to it throws.
        o.MakeReadOnly(true);
        return o;
    }

    /// <summary>엔드포인트·직렬화 시 공유. <see cref="JsonSerializerOptions.MakeReadOnly"/> 적용(변경 시도 시 <see cref="InvalidOperationException"/>).</summary>
    public static readonly JsonSerializerOptions Options = CreateReadOnlyOptions();
}
