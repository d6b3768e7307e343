using Dapper;
using FenneRia.Common;
using FenneRia.Common.Models.Search;
using FenneRia.Models;
using FenneRia.Persistence.Data;
using FenneRia.Persistence.Data.Migrations.Abstractions;
using FenneRia.Persistence.Data.Migrations.Runtime;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using Xunit;

namespace FenneRia.Tests;

/// <summary>Points the static AppIdentity data root at one temporary folder for the whole collection.</summary>
public sealed class TempDataRoot : IDisposable
{
    /// <summary>
    /// A GUID in the folder name keeps concurrent test runs from sharing a data root.
    /// </summary>
    public string Root { get; } = Path.Combine(Path.GetTempPath(), "fenneria-tests-" + Guid.NewGuid().ToString("N"));

    /// <summary>
    /// Set in the constructor of the collection fixture, so the static root is in place before any
    /// test in the collection opens a database.
    /// </summary>
    public TempDataRoot() => AppIdentity.Configure("FenneRiaTests", Root, "FenneRia Tests");

    public void Dispose()
    {
        // Pooled SQLite connections keep database files open, which can make the delete fail.
        // Clearing the pools first releases them, and any remaining IOException is ignored so a
        // leftover file does not fail the run.
        SqliteConnection.ClearAllPools();
        try { Directory.Delete(Root, true); } catch (IOException) { }
    }
}

/// <summary>
/// Tests here share one static data root, so parallel runs are switched off for the collection.
/// </summary>
[CollectionDefinition(nameof(TempDataRoot), DisableParallelization = true)]
public sealed class TempDataRootCollection : ICollectionFixture<TempDataRoot>;

[Collection(nameof(TempDataRoot))]
public class PersistenceTests(TempDataRoot data)
{
    // As Program.cs registers it: options bound from "Cache", a logger, the data root from AppIdentity.
    private static DbConnectionFactory NewFactory()
        => new(Options.Create(new CacheOptions()), NullLogger<DbConnectionFactory>.Instance);

    private static DbConnectionFactory NewTenant()
    {
        var db = NewFactory();
        // A new GUID tenant id gives each test its own database under the shared root.
        db.InitializeForTenant(Guid.NewGuid().ToString());
        return db;
    }

    [Fact]
    public void NewTenantDatabase_IsBuiltAtTheLatestSchemaVersion()
    {
        using var db = NewTenant();
        using var conn = db.Open();

        // 53 is the latest schema version and must be raised with each new migration, together
        // with the 50 in the upgrade test. The dirty flag must be cleared.
        Assert.Equal(53, conn.ExecuteScalar<int>("SELECT schema_version FROM __mp_schema_info"));
        Assert.Equal(0, conn.ExecuteScalar<int>("SELECT dirty FROM __mp_schema_info"));
        Assert.Equal("system", conn.ExecuteScalar<string>("SELECT Id FROM Users WHERE Id = 'system'"));
        Assert.Equal(1, conn.ExecuteScalar<int>("SELECT COUNT(*) FROM pragma_table_info('JobDetail') WHERE name = 'Detail'"));
        Assert.True(File.Exists(Path.Combine(data.Root, "tenants", db.TenantId!, DbConnectionFactory.TenantDbFileName)));
    }

    [Fact]
    public async Task OlderTenantDatabase_IsUpgradedKeepingItsRows()
    {
        // A database as the first 3 migrations left it, with a job, a cached item and a changed setting.
        var tenantId = Guid.NewGuid().ToString();
        var dir = Path.Combine(data.Root, "tenants", tenantId);
        Directory.CreateDirectory(dir);
        await using (var conn = new SqliteConnection($"Data Source={Path.Combine(dir, DbConnectionFactory.TenantDbFileName)}"))
        {
            conn.Open();
            var history = new MigrationHistoryRepository(NullLogger<MigrationHistoryRepository>.Instance);
            await history.EnsureTablesExistAsync(conn);
            // Applies migrations 1 to 3 the way the runner does, each in its own transaction with
            // its version recorded. The upgrade therefore starts from version 3.
            foreach (var migration in MigrationRegistry.FromAssembly(typeof(DbConnectionFactory).Assembly).AllMigrations.Where(m => m.Version <= 3))
            {
                using var tx = conn.BeginTransaction();
                await migration.UpAsync(new MigrationContext(conn, tx, NullLogger.Instance));
                await history.SetCurrentSchemaVersionAsync(conn, tx, migration.Version);
                tx.Commit();
            }
            // The rows are written in the version-3 shape. The job's numeric status must still
            // read back as Completed after the upgrade.
            conn.Execute("""
                INSERT INTO Jobs (JobId, JobType, DriveId, Status, StartedAt, SiteId, SiteName, ListId, LibraryName)
                VALUES ('job-1', 0, 'drive-1', 2, '2024-01-01T00:00:00.0000000Z', 'site-1', 'Site', 'list-1', 'Documents');
                INSERT INTO DriveItems (Id, DriveId, Name, Size) VALUES ('item-1', 'drive-1', 'a.txt', 5);
                INSERT INTO Settings (Key, Value) VALUES ('theme', 'dark');
                """);
        }
        // Releases the raw connection's pooled handle on the file before the factory opens and
        // migrates the same database.
        SqliteConnection.ClearAllPools();

        using var db = NewFactory();
        db.InitializeForTenant(tenantId);

        using var open = db.Open();
        Assert.Equal(53, open.ExecuteScalar<int>("SELECT schema_version FROM __mp_schema_info"));
        // From version 3 to 53, exactly 50 migrations must have run and each must be recorded as
        // successful.
        Assert.Equal(50, open.ExecuteScalar<int>("SELECT COUNT(*) FROM __mp_migration_history WHERE success = 1 AND migration_version > 3"));
        Assert.Equal("dark", open.ExecuteScalar<string>("SELECT Value FROM Settings WHERE Key = 'theme'"));
        Assert.Equal("a.txt", open.ExecuteScalar<string>("SELECT Name FROM DriveItems WHERE Id = 'item-1'"));
        var job = new JobRepository(db, NullLogger<JobRepository>.Instance).GetJobRecord("job-1");
        Assert.Equal(JobStatus.Completed, job.Status);
        Assert.Equal("Documents", job.LibraryName);
    }

    [Fact]
    public void InstallationDatabase_HoldsItsTablesAndWorkspaceSessions()
    {
        using var db = NewFactory();
        using (var conn = db.OpenInstallation())
        {
            var tables = conn.Query<string>("SELECT name FROM sqlite_master WHERE type = 'table'").ToHashSet();
            Assert.Superset(new HashSet<string> { "TermsAcceptance", "InstallationSettings", "LicenseState", "Users",
                "FileManagerInstallationWorkspaceSessions", "FileManagerInstallationWorkspaceSessionQuarantine" }, tables);
        }

        var sessions = new FileManagerWorkspaceSessionRepository(db);
        var session = new FileManagerWorkspaceSessionRecord("user-1", Guid.NewGuid().ToString(), "files", 2, "{}", DateTimeOffset.UtcNow);
        sessions.Upsert(session);
        Assert.Equal(session.TenantId, sessions.Get("user-1", "files")!.TenantId);
        // A quarantined session is no longer returned by Get.
        sessions.Quarantine(session, "unreadable");
        Assert.Null(sessions.Get("user-1", "files"));
    }

    [Fact]
    public async Task JobRepository_MovesAJobThroughItsStatusesAndRecordsDetail()
    {
        using var db = NewTenant();
        var jobs = new JobRepository(db, NullLogger<JobRepository>.Instance);

        var jobId = await jobs.CreateJobAsync(JobType.Download, "drive-1", scopePath: "Docs");
        Assert.Equal(JobStatus.Queued, jobs.GetJobRecord(jobId).Status);

        jobs.EnqueueUpdateJobStatus(jobId, JobStatus.Running, 3, "3 of 9", checkpointJson: "{\"at\":3}");
        jobs.EnqueueAddJobDetailItem(jobId, "run-1", JobDetailItemStatus.Skipped, "item-7", "b.txt", "exists");
        jobs.EnqueueSetJobDetailPayload(jobId, "run-1", "{\"plan\":1}");
        // Enqueued writes are only read back once FlushWritesAsync has completed.
        await db.FlushWritesAsync();
        var running = jobs.GetJobRecord(jobId);
        Assert.Equal((JobStatus.Running, 3, "{\"at\":3}"), (running.Status, running.Progress, running.CheckpointJson));

        // Failing keeps the progress of 3 from the last update and sets CompletedAt.
        await jobs.UpdateJobStatusAsync(jobId, JobStatus.Failed, error: "boom", failureReason: JobFailureReason.NetworkError);
        var failed = jobs.GetJobRecord(jobId);
        Assert.Equal(("boom", JobFailureReason.NetworkError, 3), (failed.ErrorMessage, failed.FailureReason, failed.Progress));
        Assert.NotNull(failed.CompletedAt);

        var item = Assert.Single(jobs.GetJobDetailItems(jobId));
        Assert.Equal((JobDetailItemStatus.Skipped, "item-7", "exists"), (item.Status, item.ItemKey, item.ErrorMessage));
        Assert.Equal("{\"plan\":1}", jobs.GetJobDetailPayload(jobId));

        // A job cut off by an exit is paused as orphaned at the next start; finished jobs are left alone.
        var orphan = jobs.CreateJob(JobType.Scan, "drive-1");
        jobs.UpdateJobStatus(orphan, JobStatus.Running);
        // Only the job left Running is marked as recovered. The failed job keeps its status.
        jobs.MarkOrphanedJobsPaused();
        Assert.Equal(orphan, Assert.Single(jobs.GetOrphanRecoveredJobs()).JobId);
        Assert.Equal(JobStatus.Failed, jobs.GetJobRecord(jobId).Status);
    }

    [Fact]
    public void DriveIndex_SearchMatchesPercentAndUnderscoreLiterally()
    {
        using var db = NewTenant();
        new SiteRepository(db, NullLogger<SiteRepository>.Instance).UpsertLibrary("drive-1", "site-1", "list-1", "Documents");
        var index = new DriveIndexRepository(db, NullLogger<DriveIndexRepository>.Instance);
        DriveItemInfo Item(string id, string name, string parentId, string parentPath, bool folder = false)
            => new() { Id = id, DriveId = "drive-1", Name = name, ParentId = parentId, ParentPath = parentPath, IsFolder = folder };
        index.InsertItems("drive-1", [
            Item("root", "root", "", "", folder: true),
            Item("f1", "Docs", "root", "", folder: true),
            Item("i1", "100%_done.txt", "f1", "Docs"),
            Item("i2", "100xxdone.txt", "f1", "Docs"),
        ]);

        // % and _ are LIKE wildcards, but here they must match literally. "100xxdone.txt", which
        // the wildcards would match, must not be a hit.
        var hits = index.QuerySearch("drive-1", new SearchCriteria { QueryText = "100%_done" });

        Assert.Equal("i1", Assert.Single(hits).Id);
        // Descendants of root include the folder and both files, but not root itself.
        Assert.Equal(["f1", "i1", "i2"], index.QueryDescendants("drive-1", "root").Select(i => i.Id).Order());
    }

    [Fact]
    public void Analysis_SnapshotsKeepDriveMetadataAndSiblingsSuggestMissingValues()
    {
        using var db = NewTenant();
        new SiteRepository(db, NullLogger<SiteRepository>.Instance).UpsertLibrary("drive-1", "site-1", "list-1", "Documents");
        var index = new DriveIndexRepository(db, NullLogger<DriveIndexRepository>.Instance);
        // Four files of 10 bytes each make the total of 40 passed to PersistDriveAnalytics.
        index.InsertItems("drive-1", new[] { "a", "b", "c", "d" }.Select(id => new DriveItemInfo
            { Id = id, DriveId = "drive-1", Name = id + ".docx", ParentId = "f1", ParentPath = "Docs", Size = 10 }).ToList());
        index.SaveListColumns("drive-1", [new ListColumnInfo { ColumnName = "Dept", DisplayName = "Department", IsCustom = true }]);
        // Three of the four files carry Dept: a and b have HR, c has IT, and d has none.
        index.SaveItemFieldValues("drive-1", new() { ["a"] = new() { ["Dept"] = "HR" }, ["b"] = new() { ["Dept"] = "HR" }, ["c"] = new() { ["Dept"] = "IT" } });
        var analysis = new AnalysisRepository(db, NullLogger<AnalysisRepository>.Instance);
        var jobId = new JobRepository(db, NullLogger<JobRepository>.Instance).CreateJob(JobType.Scan, "drive-1");

        analysis.UpsertDriveMetadata("drive-1", jobId, new DriveMetadata { QuotaUsedBytes = 100, QuotaDeletedBytes = 7 }, 4);
        // Waits briefly so the analytics snapshot is not stamped at the same instant as the
        // metadata row.
        Thread.Sleep(2);
        var quality = analysis.QueryMetadataQuality("drive-1");
        analysis.PersistDriveAnalytics("drive-1", jobId, 40, 4, 0, analysis.QueryStaleContent("drive-1"), [], 0, quality,
            analysis.QueryNamingIssues("drive-1"), 0);

        var latest = analysis.GetLatestAnalytics("drive-1")!;
        // Of the 4 files, 3 have a Dept value and only d is missing one.
        Assert.Equal((4L, 100L, 4L, 3L, 1L), (latest.FileCount, latest.QuotaUsedBytes, latest.ItemCount,
            latest.FileMetadataFilledCount, latest.FileMetadataMissingCount));
        // The cached recycle bin size is the QuotaDeletedBytes of 7 stored with the metadata, read
        // within a one-day age.
        Assert.Equal(7, analysis.GetCachedRecycleBinSize("drive-1", TimeSpan.FromDays(1)));

        var suggestion = Assert.Single(analysis.QueryMetadataSuggestions("drive-1"));
        // d is suggested HR because 2 of its 3 siblings that have a value use it, about 0.67. A
        // majority threshold of 0.7 is above that, so the stricter query suggests nothing.
        Assert.Equal(("d", "HR", 2, 3), (suggestion.ItemId, suggestion.SuggestedValue, suggestion.SiblingMatchCount, suggestion.SiblingTotalCount));
        Assert.Empty(analysis.QueryMetadataSuggestions("drive-1", majorityThreshold: 0.7));
    }
}
