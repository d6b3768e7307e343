/*
 * Creates the baseline SQLite schema. It makes ten reference tables with an identical Id, Name,
 * Tag and timestamp shape, the core tables for drive items, scanned scopes, jobs, scores,
 * analytics, terms, list columns, settings and licensing, and the secondary indexes over them.
 * UpAsync sends three batches through MigrationContext.ExecuteAsync in a fixed order, tables
 * before the indexes that name them, since CREATE INDEX on a table that does not exist fails.
 * Every statement uses IF NOT EXISTS or IF EXISTS, so neither direction fails on objects that
 * already exist or are already gone. An existing table is left exactly as it is, so columns an
 * older copy lacks are not added here; M0003_AddMissingColumns adds them.
 */
using FenneRia.Persistence.Data.Migrations.Abstractions;

namespace FenneRia.Persistence.Data.Migrations.Versions;

/// <summary>
/// Baseline: establishes the full schema as of migration framework adoption.
/// All DDL is idempotent (CREATE TABLE IF NOT EXISTS) — safe to apply against existing databases.
/// </summary>
public sealed class M0001_InitialSchema : IDbMigration
{
    /// <summary>
    /// The lowest version number among the migrations shown. M0003 alters Jobs, Settings and
    /// OperationResults, which are created here, so those tables must exist before it runs.
    /// </summary>
    public int Version => 1;
    /// <summary>
    /// Short label with no spaces, kept next to Version; Description below holds the longer
    /// readable text.
    /// </summary>
    public string Name => "InitialSchema";
    public string Description => "Baseline schema: all tables and indexes as of migration framework adoption";
    /// <summary>
    /// Rated non-destructive because UpAsync only creates tables and indexes that are absent and
    /// never alters or deletes existing rows; the rating describes the up direction only, since
    /// DownAsync drops every table.
    /// </summary>
    public MigrationRisk Risk => MigrationRisk.NonDestructive;
    /// <summary>
    /// Reversal here only means that DownAsync removes what UpAsync would create. The drop discards
    /// every row, including data the application wrote later. It also removes tables that already
    /// existed before this migration ran, because IF NOT EXISTS skipped them without recording
    /// that.
    /// </summary>
    public bool IsReversible => true;

    /// <summary>
    /// Keys set the row rules. Each reference Tag is unique within its table. DriveItems is keyed
    /// by (DriveId, Id), so an item id need only be unique inside one drive. IndexedScopes holds
    /// one row per drive and folder, with the folder id defaulting to 'root'. OperationResults
    /// keeps one row per drive and operation type, while ReadinessScores keeps a history keyed by
    /// ScoredAt. DriveAnalytics has one row per drive, Settings lets one Key repeat across
    /// categories, and CHECK (Id = 1) limits LicenseState to a single row. IX_DriveItems_Hash is
    /// partial and leaves out rows whose QuickXorHash is null.
    /// </summary>
    public async Task UpAsync(MigrationContext context, CancellationToken ct)
    {
        // --- Reference tables ---
        await context.ExecuteAsync(@"
            CREATE TABLE IF NOT EXISTS JobTypeRef (
                Id INTEGER PRIMARY KEY, Name TEXT NOT NULL, Tag TEXT NOT NULL UNIQUE,
                CreatedAt TEXT NOT NULL, ModifiedAt TEXT NOT NULL);
            CREATE TABLE IF NOT EXISTS JobStatusRef (
                Id INTEGER PRIMARY KEY, Name TEXT NOT NULL, Tag TEXT NOT NULL UNIQUE,
                CreatedAt TEXT NOT NULL, ModifiedAt TEXT NOT NULL);
            CREATE TABLE IF NOT EXISTS IndexStateRef (
                Id INTEGER PRIMARY KEY, Name TEXT NOT NULL, Tag TEXT NOT NULL UNIQUE,
                CreatedAt TEXT NOT NULL, ModifiedAt TEXT NOT NULL);
            CREATE TABLE IF NOT EXISTS IssueSeverityRef (
                Id INTEGER PRIMARY KEY, Name TEXT NOT NULL, Tag TEXT NOT NULL UNIQUE,
                CreatedAt TEXT NOT NULL, ModifiedAt TEXT NOT NULL);
            CREATE TABLE IF NOT EXISTS ScoreDimensionRef (
                Id INTEGER PRIMARY KEY, Name TEXT NOT NULL, Tag TEXT NOT NULL UNIQUE,
                CreatedAt TEXT NOT NULL, ModifiedAt TEXT NOT NULL);
            CREATE TABLE IF NOT EXISTS ScoreTierRef (
                Id INTEGER PRIMARY KEY, Name TEXT NOT NULL, Tag TEXT NOT NULL UNIQUE,
                CreatedAt TEXT NOT NULL, ModifiedAt TEXT NOT NULL);
            CREATE TABLE IF NOT EXISTS OperationTypeRef (
                Id INTEGER PRIMARY KEY, Name TEXT NOT NULL, Tag TEXT NOT NULL UNIQUE,
                CreatedAt TEXT NOT NULL, ModifiedAt TEXT NOT NULL);
            CREATE TABLE IF NOT EXISTS TermsEventRef (
                Id INTEGER PRIMARY KEY, Name TEXT NOT NULL, Tag TEXT NOT NULL UNIQUE,
                CreatedAt TEXT NOT NULL, ModifiedAt TEXT NOT NULL);
            CREATE TABLE IF NOT EXISTS ScanModeRef (
                Id INTEGER PRIMARY KEY, Name TEXT NOT NULL, Tag TEXT NOT NULL UNIQUE,
                CreatedAt TEXT NOT NULL, ModifiedAt TEXT NOT NULL);
            CREATE TABLE IF NOT EXISTS SettingCategoryRef (
                Id INTEGER PRIMARY KEY, Name TEXT NOT NULL, Tag TEXT NOT NULL UNIQUE,
                CreatedAt TEXT NOT NULL, ModifiedAt TEXT NOT NULL);
        ");

        // --- Core data tables ---
        await context.ExecuteAsync(@"
            CREATE TABLE IF NOT EXISTS DriveItems (
                Id TEXT NOT NULL,
                DriveId TEXT NOT NULL,
                Name TEXT NOT NULL,
                Size INTEGER NOT NULL DEFAULT 0,
                LastModified TEXT,
                LastModifiedBy TEXT DEFAULT '',
                CreatedDateTime TEXT,
                CreatedBy TEXT DEFAULT '',
                IsFolder INTEGER NOT NULL DEFAULT 0,
                ChildCount INTEGER DEFAULT 0,
                MimeType TEXT DEFAULT '',
                WebUrl TEXT DEFAULT '',
                ParentPath TEXT DEFAULT '',
                ParentId TEXT DEFAULT '',
                QuickXorHash TEXT,
                PRIMARY KEY (DriveId, Id)
            );

            CREATE TABLE IF NOT EXISTS IndexedScopes (
                DriveId TEXT NOT NULL,
                ScopeFolderId TEXT NOT NULL DEFAULT 'root',
                ScopePath TEXT DEFAULT '',
                ScanMode TEXT NOT NULL DEFAULT 'Delta',
                IndexedAt TEXT NOT NULL,
                ItemCount INTEGER DEFAULT 0,
                IsComplete INTEGER DEFAULT 0,
                DeltaToken TEXT,
                ResumeToken TEXT,
                ResumeItemCount INTEGER DEFAULT 0,
                PRIMARY KEY (DriveId, ScopeFolderId)
            );

            CREATE TABLE IF NOT EXISTS OperationResults (
                DriveId TEXT NOT NULL,
                OperationType INTEGER NOT NULL,
                CompletedAt TEXT NOT NULL,
                OldestCachedAt TEXT,
                ScopePath TEXT DEFAULT '',
                ResultJson TEXT NOT NULL DEFAULT '{}',
                CreatedAt TEXT NOT NULL DEFAULT (datetime('now')),
                ModifiedAt TEXT NOT NULL DEFAULT (datetime('now')),
                PRIMARY KEY (DriveId, OperationType)
            );

            CREATE TABLE IF NOT EXISTS Jobs (
                JobId TEXT PRIMARY KEY,
                JobType INTEGER NOT NULL,
                DriveId TEXT NOT NULL,
                Status INTEGER NOT NULL DEFAULT 0,
                Progress INTEGER DEFAULT 0,
                ProgressMessage TEXT DEFAULT '',
                StartedAt TEXT NOT NULL,
                CompletedAt TEXT,
                ErrorMessage TEXT,
                CheckpointJson TEXT,
                RequestJson TEXT,
                FilePath TEXT DEFAULT '',
                FileName TEXT DEFAULT '',
                ScopePath TEXT DEFAULT '',
                Silent INTEGER DEFAULT 0,
                SiteId TEXT DEFAULT '',
                SiteName TEXT DEFAULT '',
                ListId TEXT DEFAULT '',
                LibraryName TEXT DEFAULT '',
                ResultJson TEXT,
                CreatedAt TEXT NOT NULL DEFAULT (datetime('now')),
                ModifiedAt TEXT NOT NULL DEFAULT (datetime('now'))
            );

            CREATE TABLE IF NOT EXISTS ReadinessScores (
                DriveId TEXT NOT NULL,
                ScoredAt TEXT NOT NULL,
                Composite INTEGER NOT NULL,
                DuplicateScore INTEGER NOT NULL,
                MetadataScore INTEGER NOT NULL,
                FreshnessScore INTEGER NOT NULL,
                NamingScore INTEGER NOT NULL,
                NoiseScore INTEGER NOT NULL,
                TriggerDescription TEXT DEFAULT '',
                CreatedAt TEXT NOT NULL DEFAULT (datetime('now')),
                PRIMARY KEY (DriveId, ScoredAt)
            );

            CREATE TABLE IF NOT EXISTS DriveAnalytics (
                DriveId TEXT NOT NULL PRIMARY KEY,
                ComputedAt TEXT NOT NULL,
                JobId TEXT DEFAULT '',
                FileCount INTEGER NOT NULL DEFAULT 0,
                FileSizeSum INTEGER NOT NULL DEFAULT 0,
                FolderCount INTEGER NOT NULL DEFAULT 0,
                FileStaleCount30d INTEGER NOT NULL DEFAULT 0,
                FileStaleCount1y INTEGER NOT NULL DEFAULT 0,
                FileStaleCount2y INTEGER NOT NULL DEFAULT 0,
                FileStaleSizeSum2y INTEGER NOT NULL DEFAULT 0,
                FileDuplicateGroupCount INTEGER NOT NULL DEFAULT 0,
                FileDuplicateFileCount INTEGER NOT NULL DEFAULT 0,
                FileDuplicateReclaimableBytes INTEGER NOT NULL DEFAULT 0,
                FileMetadataCustomFieldCount INTEGER NOT NULL DEFAULT 0,
                FileMetadataFilledCount INTEGER NOT NULL DEFAULT 0,
                FileMetadataMissingCount INTEGER NOT NULL DEFAULT 0,
                FileNameViolationCount INTEGER NOT NULL DEFAULT 0,
                FileLastActivityDate TEXT,
                FileNewestCreatedDate TEXT,
                FileOldestModifiedDate TEXT,
                FolderEmptyCount INTEGER NOT NULL DEFAULT 0,
                CreatedAt TEXT NOT NULL DEFAULT (datetime('now')),
                ModifiedAt TEXT NOT NULL DEFAULT (datetime('now'))
            );

            CREATE TABLE IF NOT EXISTS TermsAcceptance (
                Id INTEGER PRIMARY KEY AUTOINCREMENT,
                TermsVersion TEXT NOT NULL,
                EventType INTEGER NOT NULL,
                EventAt TEXT NOT NULL,
                AppVersion TEXT NOT NULL DEFAULT '',
                UserEmail TEXT DEFAULT '',
                CreatedAt TEXT NOT NULL DEFAULT (datetime('now'))
            );

            CREATE TABLE IF NOT EXISTS ListColumns (
                DriveId TEXT NOT NULL,
                ColumnName TEXT NOT NULL,
                DisplayName TEXT NOT NULL,
                ColumnType TEXT DEFAULT '',
                IsRequired INTEGER DEFAULT 0,
                IsCustom INTEGER DEFAULT 1,
                ChoiceValues TEXT DEFAULT '',
                PRIMARY KEY (DriveId, ColumnName)
            );

            CREATE TABLE IF NOT EXISTS ItemFieldValues (
                DriveId TEXT NOT NULL,
                ItemId TEXT NOT NULL,
                ColumnName TEXT NOT NULL,
                Value TEXT DEFAULT '',
                PRIMARY KEY (DriveId, ItemId, ColumnName)
            );

            CREATE TABLE IF NOT EXISTS UserPreferences (
                Key TEXT PRIMARY KEY,
                Value TEXT NOT NULL
            );

            CREATE TABLE IF NOT EXISTS Settings (
                Key TEXT NOT NULL,
                Value TEXT NOT NULL,
                Category INTEGER NOT NULL DEFAULT 0,
                PRIMARY KEY (Key, Category)
            );

            CREATE TABLE IF NOT EXISTS LicenseState (
                Id INTEGER PRIMARY KEY CHECK (Id = 1),
                LicenseKey TEXT,
                InstanceId TEXT,
                Tier INTEGER NOT NULL DEFAULT 0,
                Status INTEGER NOT NULL DEFAULT 0,
                ExpiresAt TEXT,
                LastValidated TEXT,
                GraceDeadline TEXT,
                CustomerEmail TEXT,
                CustomerName TEXT,
                ActivatedAt TEXT,
                MetadataJson TEXT DEFAULT '{}'
            );
        ");

        // --- Indexes ---
        await context.ExecuteAsync(@"
            CREATE INDEX IF NOT EXISTS IX_DriveItems_NameSize ON DriveItems (DriveId, IsFolder, Name, Size);
            CREATE INDEX IF NOT EXISTS IX_DriveItems_ParentId ON DriveItems (DriveId, ParentId);
            CREATE INDEX IF NOT EXISTS IX_DriveItems_IsFolder ON DriveItems (DriveId, IsFolder, ParentPath);
            CREATE INDEX IF NOT EXISTS IX_DriveItems_Hash ON DriveItems (DriveId, QuickXorHash) WHERE QuickXorHash IS NOT NULL;
            CREATE INDEX IF NOT EXISTS IX_DriveItems_ParentPath ON DriveItems (DriveId, ParentPath);
            CREATE INDEX IF NOT EXISTS IX_DriveItems_LastModified ON DriveItems (DriveId, IsFolder, LastModified);
            CREATE INDEX IF NOT EXISTS IX_IndexedScopes_Drive ON IndexedScopes (DriveId, IndexedAt);
            CREATE INDEX IF NOT EXISTS IX_Jobs_Drive ON Jobs (DriveId, StartedAt DESC);
            CREATE INDEX IF NOT EXISTS IX_Jobs_StartedAt ON Jobs (StartedAt DESC);
            CREATE INDEX IF NOT EXISTS IX_Jobs_Status ON Jobs (Status);
            CREATE INDEX IF NOT EXISTS IX_ReadinessScores_Drive ON ReadinessScores (DriveId, ScoredAt DESC);
            CREATE INDEX IF NOT EXISTS IX_ItemFieldValues_Column ON ItemFieldValues (DriveId, ColumnName);
        ");
    }

    /// <summary>
    /// Drops all twenty-two tables, core and reference alike. SQLite removes each table's indexes
    /// along with it, so no DROP INDEX is needed. No table here declares a REFERENCES clause, so
    /// foreign-key checks do not force the order. Tables added by later migrations, such as
    /// SavedViews, PinnedSites and RecycleBinSnapshots, are not dropped here; their own DownAsync
    /// methods drop them.
    /// </summary>
    public async Task DownAsync(MigrationContext context, CancellationToken ct)
    {
        // Reverse order — drop secondary tables first, then core, then reference
        await context.ExecuteAsync(@"
            DROP TABLE IF EXISTS ItemFieldValues;
            DROP TABLE IF EXISTS ListColumns;
            DROP TABLE IF EXISTS LicenseState;
            DROP TABLE IF EXISTS UserPreferences;
            DROP TABLE IF EXISTS Settings;
            DROP TABLE IF EXISTS TermsAcceptance;
            DROP TABLE IF EXISTS DriveAnalytics;
            DROP TABLE IF EXISTS ReadinessScores;
            DROP TABLE IF EXISTS Jobs;
            DROP TABLE IF EXISTS OperationResults;
            DROP TABLE IF EXISTS IndexedScopes;
            DROP TABLE IF EXISTS DriveItems;
            DROP TABLE IF EXISTS SettingCategoryRef;
            DROP TABLE IF EXISTS ScanModeRef;
            DROP TABLE IF EXISTS TermsEventRef;
            DROP TABLE IF EXISTS OperationTypeRef;
            DROP TABLE IF EXISTS ScoreTierRef;
            DROP TABLE IF EXISTS ScoreDimensionRef;
            DROP TABLE IF EXISTS IssueSeverityRef;
            DROP TABLE IF EXISTS IndexStateRef;
            DROP TABLE IF EXISTS JobStatusRef;
            DROP TABLE IF EXISTS JobTypeRef;
        ");
    }
}
