using System.Collections.Generic;
using FenneRia.Common.Models.Insights;

namespace FenneRia.Persistence.Data
{
    /// <summary>
    /// Persistence for saved reports (<see cref="SavedReport"/>). Schema v57. Tenant-DB
    /// rows; named reports are per-tenant. Reports Studio reads and writes its saved
    /// definitions through here.
    /// </summary>
    public interface ISavedReportsRepository
    {
        /// <summary>All saved reports, oldest first (table insertion order is the catalog order).</summary>
        List<SavedReport> GetAll();

        /// <summary>The report with the given id, or null when no such row exists.</summary>
        SavedReport GetById(long id);

        /// <summary>
        /// Inserts a new report, or updates the existing named report in place. Returns the row id.
        /// </summary>
        long UpsertByName(SavedReport report);

        /// <summary>Deletes the report with the given id. A missing id is a no-op.</summary>
        void Delete(long id);
    }
}
