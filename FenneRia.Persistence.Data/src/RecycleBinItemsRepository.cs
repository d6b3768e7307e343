/*
 * Caches recycle-bin items per site in the RecycleBinItems table and answers existence, count and
 * filtered listing queries against it. Each method treats a blank siteId as no site and returns
 * false, zero, an empty list or nothing without touching the database. ReplaceForSite is the only
 * writer: it swaps a site's whole set of rows for the given items.
 */
using Dapper;
using FenneRia.Common.Models;

namespace FenneRia.Persistence.Data;

public class RecycleBinItemsRepository : IRecycleBinItemsRepository
{
    private readonly DbConnectionFactory _db;

    public RecycleBinItemsRepository(DbConnectionFactory db) => _db = db;

    public bool HasCacheForSite(string siteId)
    {
        if (string.IsNullOrWhiteSpace(siteId)) return false;
        using var conn = _db.Open();
        var count = conn.ExecuteScalar<int>(
            "SELECT EXISTS(SELECT 1 FROM RecycleBinItems WHERE SiteId = @SiteId LIMIT 1)",
            new { SiteId = siteId });
        // EXISTS yields 1 or 0, so comparing with 1 turns it into the bool.
        return count == 1;
    }

    public int GetCountForSite(string siteId)
    {
        if (string.IsNullOrWhiteSpace(siteId)) return 0;
        using var conn = _db.Open();
        return conn.ExecuteScalar<int>(
            "SELECT COUNT(*) FROM RecycleBinItems WHERE SiteId = @SiteId",
            new { SiteId = siteId });
    }

    public List<RecycleBinItem> GetItemsForSite(string siteId, string? searchTerm = null)
    {
        if (string.IsNullOrWhiteSpace(siteId)) return new List<RecycleBinItem>();

        using var conn = _db.Open();
        // ItemId is aliased to Id so Dapper maps it onto RecycleBinItem.Id.
        var sql = """
            SELECT
                ItemId AS Id,
                Name,
                DirName,
                ItemType,
                DeletedDateTime,
                DeletedBy,
                DeletedByName,
                Size,
                SiteUrl,
                WebUrl,
                ParentId
            FROM RecycleBinItems
            WHERE SiteId = @SiteId
            """;

        object param;
        if (!string.IsNullOrWhiteSpace(searchTerm))
        {
            sql += " AND Name LIKE @Pattern";
            // The term is wrapped in % for a substring match, so "rep" becomes "%rep%" and matches
            // a name such as "Report.docx".
            param = new { SiteId = siteId, Pattern = $"%{searchTerm}%" };
        }
        else
        {
            param = new { SiteId = siteId };
        }

        // ORDER BY is appended after the optional filter so that it always ends the statement.
        sql += " ORDER BY Name";

        var items = conn.Query<RecycleBinItem>(sql, param).ToList();
        // The Dapper mapping doesn't populate SiteId (no column named SiteId on RecycleBinItem
        // we want); set it explicitly so downstream callers see the right value.
        foreach (var i in items) i.SiteId = siteId;
        return items;
    }

    public void ReplaceForSite(string siteId, IEnumerable<RecycleBinItem> items)
    {
        if (string.IsNullOrWhiteSpace(siteId)) return;

        // A null sequence counts as empty, and items with a null or empty Id are dropped; for Ids
        // a, b, a this yields two rows, the a row taking the second a's fields.
        var list = (items ?? Enumerable.Empty<RecycleBinItem>())
            .Where(i => !string.IsNullOrEmpty(i.Id))
            .GroupBy(i => i.Id!)
            .Select(g => g.Last())   // dedupe by Id, keep the later entry on collision
            .ToList();

        _db.ExecuteWrite(conn =>
        {
            // The delete and the inserts share one transaction; if an insert throws, Commit is
            // skipped and disposing the uncommitted transaction rolls the delete back, so the old
            // rows stay.
            using var tx = conn.BeginTransaction();

            conn.Execute(
                "DELETE FROM RecycleBinItems WHERE SiteId = @SiteId",
                new { SiteId = siteId },
                transaction: tx);

            // Dapper runs the insert once per element of the sequence; with an empty list only the
            // delete runs, which clears the site's cached items.
            if (list.Count > 0)
            {
                conn.Execute(
                    """
                    INSERT OR REPLACE INTO RecycleBinItems
                        (SiteId, ItemId, Name, DirName, ItemType, DeletedDateTime,
                         DeletedBy, DeletedByName, Size, SiteUrl, WebUrl, ParentId)
                    VALUES
                        (@SiteId, @ItemId, @Name, @DirName, @ItemType, @DeletedDateTime,
                         @DeletedBy, @DeletedByName, @Size, @SiteUrl, @WebUrl, @ParentId)
                    """,
                    list.Select(i => new
                    {
                        SiteId = siteId,
                        ItemId = i.Id,
                        i.Name,
                        i.DirName,
                        i.ItemType,
                        DeletedDateTime = i.DeletedDateTime?.ToString("o"),
                        i.DeletedBy,
                        i.DeletedByName,
                        i.Size,
                        i.SiteUrl,
                        i.WebUrl,
                        i.ParentId
                    }),
                    transaction: tx);
            }

            tx.Commit();
        });
    }
}
