using FenneRia.Services.Feedback;

namespace FenneRia.Services.Services.Operations
{
    /// <summary>
    /// Pure helpers for sanitizing Graph / Kiota exception text before it is stored as an
    /// error message.
    ///
    /// Whitespace and line breaks are preserved; the text is passed to
    /// <see cref="PrivacySanitizer.SanitizeText"/> with a policy that leaves URLs unredacted.
    /// No <c>async</c>, no static mutable state.
    /// </summary>
    internal static class GraphExceptionSanitizer
    {
        // Shared instance, no mutable state — the sanitizer is pure CPU.
        private static readonly IPrivacySanitizer Sanitizer = new PrivacySanitizer();

        /// <summary>
        /// URLs are kept in the text so that failing endpoints can still be seen in stored error
        /// messages.
        /// </summary>
        private static readonly SanitizationPolicy LogPolicy = new SanitizationPolicy { RedactUrls = false };

        /// <summary>
        /// Format: "{TypeName}: {sanitized message}".
        /// </summary>
        public static string Summarize(Exception ex)
        {
            // Only the type name and the message are included, and the message goes through the
            // sanitizer first.
            return $"{ex.GetType().Name}: {Sanitize(ex.Message)}";
        }

        public static string Sanitize(string? text)
        {
            return Sanitize(text, Sanitizer);
        }

        /// <summary>
        /// This overload accepts the sanitizer as a parameter so that a different implementation
        /// can be used in its place.
        /// </summary>
        internal static string Sanitize(string? text, IPrivacySanitizer sanitizer)
        {
            // Null and empty input both become an empty string, so callers never need to handle a
            // null result.
            if (string.IsNullOrEmpty(text)) return string.Empty;
            try
            {
                return sanitizer.SanitizeText(text, LogPolicy).SanitizedText;
            }
            catch (System.Text.RegularExpressions.RegexMatchTimeoutException)
            {
                // A regex timeout returns a fixed marker instead of the raw text, so unsanitized
                // text is never passed through.
                return "[SANITIZATION_FAILED]";
            }
        }
    }
}
