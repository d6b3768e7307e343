using FenneRia.Models;

namespace FenneRia.Persistence.Data
{
    /// <summary>
    /// Persistence for user identity. Tables created by schema v30.
    /// Pure CRUD; identity-resolution policy and AAD-claim refresh
    /// thresholds live outside this repository. See
    /// <c>BUILD_NOTES_MultiUserEula_Slice4.md</c>.
    /// </summary>
    public interface IUserRepository
    {
        /// <summary>
        /// Stage 1 of login synchronization. Resolves or generates the per-install
        /// local GUID for the supplied local identity and persists it in the
        /// installation DB's <c>Users</c> table. The user's AAD claims are
        /// stamped later by UpdateAadClaimsOnInstallation. Table: <c>Users</c>.
        /// </summary>
        string UpsertInstallationByLocalIdentity(string localIdentity, string displayName = null);

        /// <summary>
        /// Mirrors Stage-1 user state into the active tenant DB.
        /// Backend migrations 25–27 rebuilt <c>Users</c> with the v13 shape
        /// (8 columns: <c>Id, LocalIdentity, DisplayName, Email, ObjectId,
        /// GraphTenantId, CreatedAtUtc, UpdatedAtUtc</c>; PK = Id); the
        /// id on both sides is the random per-install GUID, and the v13
        /// <c>LastAadRefreshUtc</c> / <c>AdRefreshed</c> columns are gone
        /// (AAD refresh state now lives in Installation_SettingsETL.Settings
        /// JSON). Called by <see cref="UpsertInstallationByLocalIdentity"/>
        /// and <see cref="UpdateAadClaimsOnInstallation"/> after their
        /// installation-side writes complete.
        /// </summary>
        void MirrorIntoTenant(string id, string localIdentity,
            string email, string displayName,
            string objectId, string graphTenantId);

        /// <summary>
        /// Updates AAD-enriched claim columns and the <c>UpdatedAtUtc</c> timestamp
        /// (which serves as the AAD-refresh marker after migration 25 dropped the
        /// dedicated <c>LastAadRefreshUtc</c> column). Defensive no-op when the user
        /// row doesn't exist (the next login pass through the pipeline will
        /// materialise the row).
        /// </summary>
        /// <param name="id">Installation-local user Id.</param>
        /// <param name="email">Resolved email.</param>
        /// <param name="displayName">Resolved display name.</param>
        /// <param name="objectId">Resolved Entra ObjectId.</param>
        /// <param name="graphTenantId">Resolved Entra tenant Id.</param>
        bool UpdateAadClaimsOnInstallation(string id, string email, string displayName, string objectId, string graphTenantId);

        /// <summary>
        /// Returns the <see cref="UserRow"/> by id from the installation DB,
        /// or null if the user doesn't exist. Null-check required by the caller.
        /// </summary>
        UserRow GetByIdFromInstallation(string id);

        /// <summary>
        /// Returns the <see cref="UserRow"/> by local-identity from the
        /// installation DB, or null if no user matches. Null-check required.
        /// </summary>
        UserRow GetByLocalIdentityFromInstallation(string localIdentity);

        /// <summary>
        /// Returns the <see cref="UserRow"/> by email from the installation DB,
        /// or null if no user matches. Null-check required.
        /// </summary>
        UserRow GetByEmailFromInstallation(string email);
    }
}
