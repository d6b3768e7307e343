using System;
using System.Collections.Generic;
using FenneRia.Common.Models.Accessibility;

namespace FenneRia.Persistence.Data
{
    /// <summary>
    /// Persistence for the permission-grant cache (<see cref="PermissionGrant"/>). Schema v62.
    /// One bulk replace persists a completed match pass; the accessibility surfaces read it back
    /// per drive and never block on a network call.
    /// </summary>
    public interface IPermissionGrantRepository
    {
        /// <summary>
        /// Replaces the cached grant set for one drive in a single transaction: every prior row
        /// for the drive is deleted, then <paramref name="grants"/> are inserted. An empty
        /// list leaves the drive with no cached grants.
        /// </summary>
        void ReplaceForDrive(string driveId, string scanJobId,
            DateTimeOffset scannedAt, IReadOnlyList<PermissionGrant> grants);

        /// <summary>Cached grants for a drive, ordered by item path.</summary>
        IReadOnlyList<PermissionGrant> QueryByDrive(string driveId);
    }
}
