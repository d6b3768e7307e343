/*
 * Holds the feedback error codes as string constants, each equal to its own member name, so code
 * can use a field instead of repeating the literal.
 */
namespace FenneRia.Feedback.Common;

public static class FeedbackErrorCode
{
    public const string InvalidProductKey = "InvalidProductKey";

    /// <summary>
    /// UnauthorizedProductKey and InvalidProductKey are different strings, so an exact comparison
    /// tells the two apart.
    /// </summary>
    public const string UnauthorizedProductKey = "UnauthorizedProductKey";
    public const string PayloadTooLarge = "PayloadTooLarge";
    public const string InvalidRequest = "InvalidRequest";
    public const string AttachmentTooLarge = "AttachmentTooLarge";
    public const string InvalidConsent = "InvalidConsent";
    public const string InvalidAttachmentType = "InvalidAttachmentType";
    public const string RateLimited = "RateLimited";
    public const string ReportNotFound = "ReportNotFound";
    public const string AttachmentNotFound = "AttachmentNotFound";
    public const string StorageError = "StorageError";
}
