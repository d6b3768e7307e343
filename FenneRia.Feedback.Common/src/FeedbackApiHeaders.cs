namespace FenneRia.Feedback.Common;

/// <summary>피드백 채널 HTTP 요청에 사용하는 헤더 이름 (서버와 동일한 문자열).</summary>
public static class FeedbackApiHeaders
{
    /// <summary>제품 API 키.</summary>
    public const string ProductKey = "x-anadak-product-key";

    /// <summary>클라이언트 버전( assembly informational 등).</summary>
    public const string ClientVersion = "x-anadak-client-version";

    /// <summary>설치 식별자(필수 요청에 권장).</summary>
    public const string InstallationId = "x-anadak-installation-id";

    /// <summary>멱등 제출용 요청 식별자(ULID 등). 서버 Rate 키의 installationId는 이 값으로 바꾸지 않는다.</summary>
    public const string RequestId = "x-anadak-request-id";
}
