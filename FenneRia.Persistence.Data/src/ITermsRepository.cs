using FenneRia.Models;

namespace FenneRia.Persistence.Data
{
    /// <summary>
    /// Persistence for multi-user EULA acceptance. Tables created by schema v30.
    /// See <c>BUILD_NOTES_MultiUserEula_Slice4.md</c>.
    /// </summary>
    public interface ITermsRepository
    {
        /// <summary>
        /// True if <paramref name="userId"/> has an <see cref="TermsEvent.Accepted"/>
        /// event for <see cref="TermsDocument.CurrentVersion"/>. Used at startup to
        /// decide whether to show the EULA dialog.
        /// </summary>
        bool HasAcceptedCurrentTerms(string userId);

        /// <summary>
        /// Most recent accepted version for the user, or null if they've never accepted.
        /// </summary>
        string GetLatestAcceptedVersion(string userId);

        /// <summary>
        /// Records an <see cref="TermsEvent"/> for the user. One row appended to
        /// <c>EulaEvents</c>. Append-only; never updated.
        /// </summary>
        void RecordEvent(string termsVersion, TermsEvent eventType,
            string appVersion, string userId);

        /// <summary>
        /// Deletes all <c>EulaEvents</c> rows for the user. Returns the count deleted.
        /// Used by Compliance Data Lifecycle on user erasure (Slice 7).
        /// </summary>
        int DeleteByUserId(string userId);
    }
}
