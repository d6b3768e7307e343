using System.Collections.Generic;
using System.Threading;
using FenneRia.Common.Models.Search;
using FenneRia.Models;

namespace FenneRia.Persistence.Data
{
    /// <summary>
    /// Cache of indexed drive items, scope bookkeeping, delta and resume tokens, and list column
    /// metadata, all keyed by drive id.
    /// </summary>
    public interface IDriveIndexRepository
    {
        /// <summary>
        /// Opens an index pass for one scope. With resuming set, the pass continues from the state
        /// saved by SaveResumeToken instead of starting fresh.
        /// </summary>
        void BeginScopeIndex(
            string driveId, string scopeFolderId,
            string scopePath, bool resuming = false,
            bool preserveTimestamp = false);
        void InsertItems(
            string driveId,
            IReadOnlyList<DriveItemInfo> batch);
        /// <summary>
        /// Brings one folder's cached children in line with freshItems and returns an int count
        /// from that pass.
        /// </summary>
        int ReconcileFolderChildren(string driveId, string parentId,
            IReadOnlyList<DriveItemInfo> freshItems);
        void CompleteScopeIndex(string driveId, string scopeFolderId, int itemCount);
        System.Collections.Generic.List<IndexedScopeHistoryRow> GetIndexedScopeHistory(string driveId, string scopeFolderId, int limit = 50);
        int PurgeOldIndexedScopesHistory(int retentionDays = 365);
        string GetDeltaToken(string driveId);
        void SaveDeltaToken(string driveId, string deltaToken);
        /// <summary>
        /// Stores a mid-pass checkpoint so an interrupted scan can pick up where it stopped.
        /// ClearResumeState drops it once the pass no longer needs it.
        /// </summary>
        void SaveResumeToken(string driveId, string scopeFolderId,
            string resumeToken, int itemCount,
            System.DateTime? resumeTimestamp = null);
        void ClearResumeState(string driveId, string scopeFolderId);
        (string ResumeToken, int ItemCount, System.DateTime? ResumeTimestamp)? GetResumeState(
            string driveId, string scopeFolderId);
        System.Collections.Generic.List<(string Id, string Name)> GetCachedSubfolders(string driveId, string parentPath);
        bool HasCachedChildren(string driveId, string parentPath);
        void DeleteItemsByIds(string driveId,
            IReadOnlyList<string> itemIds);
        /// <summary>
        /// ttlMinutes is nullable, so callers can leave it out; the settings repository exposes
        /// DefaultTtlMinutes.
        /// </summary>
        bool IsScopeCovered(string driveId, string scopeFolderId,
            string scopePath, int? ttlMinutes = null);
        /// <summary>
        /// The complete, fresh index scope that covers the folder by the rule of IsScopeCovered (the
        /// drive root, the folder itself, or a folder above it), or null when none does.
        /// </summary>
        DriveIndexInfo GetCoveringScope(string driveId, string scopeFolderId, string scopePath);
        int GetIndexedItemCount(string driveId);
        void UpdateItemName(string driveId,
            string itemId, string newName);
        void RemoveItems(string driveId,
            IReadOnlyList<string> itemIds);
        int InvalidateFolder(string driveId, string folderId);
        void InvalidateDrive(string driveId);
        void ClearAll();
        void CleanupIncompleteIndexes();
        System.Collections.Generic.List<NavItemStateData> GetAllNavStates(
            System.Collections.Generic.List<string> allowedSiteIds = null);
        System.Collections.Generic.List<DriveIndexInfo> GetAllIndexes();

        /// <summary>
        /// Returns a lazy sequence, so enumerate it once rather than holding it open.
        /// </summary>
        IEnumerable<DriveItemInfo> QueryItems(
            string driveId, string scopePath = null);
        IReadOnlyList<DriveItemInfo> QuerySearch(
            string driveId, SearchCriteria criteria,
            string scopePath = null,
            CancellationToken ct = default);
        IReadOnlyDictionary<string, string> ResolveItemIdsBySpUniqueId(
            string driveId, IReadOnlyCollection<string> spUniqueIds);
        string GetRootFolderId(string driveId);
        string ResolveFolderPath(string driveId, string folderId);
        List<string> GetCachedItemIds(
            string driveId, IReadOnlyList<string> itemIds);
        long SumSizesByIds(
            string driveId, IReadOnlyList<string> itemIds);
        List<DriveItemInfo> QueryChildrenOfFolder(
            string driveId, string parentId);
        System.Collections.Generic.List<CacheDriveSummary> GetCacheSummaryByDrive();
        void SaveListColumns(string driveId, IReadOnlyList<ListColumnInfo> columns);
        System.Collections.Generic.List<ListColumnInfo> GetListColumns(string driveId);
        void SaveItemFieldValues(string driveId, System.Collections.Generic.Dictionary<string, System.Collections.Generic.Dictionary<string, string>> itemFields);
        System.Collections.Generic.List<FileMetadataRow> GetMetadataDetail(string driveId, string scopePath = null);
        System.Collections.Generic.List<FenneRia.Models.MetadataFieldRate> GetCustomFieldFillRates(string driveId);
        void DeleteScope(string driveId, string scopeFolderId);
        /// <summary>One cached item, or null when the index does not hold it.</summary>
        DriveItemInfo GetItem(string driveId, string itemId);
        /// <summary>The drive's recorded scan health, or null when no scope of it was indexed.</summary>
        DriveScanHealth GetDriveScanHealth(string driveId);
        bool IsCachedFolder(string driveId, string folderId);
        /// <summary>Every cached item below the folder, through ParentId links; not the folder itself.</summary>
        List<DriveItemInfo> QueryDescendants(string driveId, string folderId);
        /// <summary>Points one cached item at its new parent folder and that folder's path.</summary>
        void UpdateItemParent(string driveId, string itemId, string newParentId, string newParentPath);
        /// <summary>Records a cached file's new content hash and size, as a sync pass just wrote them.</summary>
        void UpdateItemContent(string driveId, string itemId, string quickXorHash, long size);
    }
}
