using System.Text;

namespace FenneRia.Connect.Core.Policy
{
    /// <summary>
    /// OFFSET pagination. Connect is over a local index cache, so there is no live Microsoft Search
    /// query to round-trip a continuation token through.
    /// </summary>
    /// <remarks>
    /// A cursor is the zero-based offset, base64-encoded with a prefix so a malformed token is rejected rather
    /// than misread. Stability across a changed result set is not guaranteed.
    /// </remarks>
    internal static class PageCursor
    {
        private const int MaxLimit = 200;
        private const int DefaultLimit = 50;

        /// <summary>Encodes an offset as an opaque cursor.</summary>
        internal static string Encode(int offset) => Convert.ToBase64String(Encoding.UTF8.GetBytes($"o:{offset}"));

        /// <summary>Decodes a cursor to an offset. <see langword="false"/> for a token that is not a valid offset cursor.</summary>
        internal static bool TryDecode(string? cursor, out int offset)
        {
            offset = 0;
            if (string.IsNullOrEmpty(cursor))
            {
                // No cursor means the first page, offset zero.
                return true;
            }

            try
            {
                var text = Encoding.UTF8.GetString(Convert.FromBase64String(cursor));
                // Rejects tokens without the "o:" prefix, non-numeric text, values over int range
                // and negative offsets.
                return text.StartsWith("o:", StringComparison.Ordinal) && int.TryParse(text[2..], out offset) && offset >= 0;
            }
            catch (FormatException)
            {
                return false;
            }
        }

        /// <summary>Clamps a requested page size to within range.</summary>
        internal static int ClampLimit(int requested) => requested > 0 ? Math.Min(requested, MaxLimit) : DefaultLimit;
    }
}
