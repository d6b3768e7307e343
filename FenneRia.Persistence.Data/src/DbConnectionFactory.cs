using System.Threading.Channels;
using Dapper;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Options;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using FenneRia.Common;
using FenneRia.Persistence.Data.Migrations.Runtime;
using FenneRia.Persistence.Data.Migrations.Abstractions;

namespace FenneRia.Persistence.Data;

/// <summary>
/// SQLite connection factory for the shared installation database and the per-tenant database.
/// Holds schema setup, migrations and a serialized write executor for tenant writes.
/// </summary>
public class DbConnectionFactory : IDisposable
{
    /// <summary>The per-tenant database file name. Single source of truth — every site
    /// that constructs a tenant DB path must use this constant. A bare relative
    /// filename must never reach SQLite.</summary>
    public const string TenantDbFileName = "fenneria.db";

    // Volatile: written by InitializeForTenant on one thread and read by Open()/
    // OpenInstallation() (e.g. the write executor) on a dispatcher/background thread.
    // Volatile guarantees the reader sees the most recent connection string.
    private volatile string _connectionString;
    /// <summary>
    /// In the test constructor this equals the tenant connection string, so both schemas live in
    /// one file.
    /// </summary>
    private readonly string _installationConnectionString;
    private readonly ILogger<DbConnectionFactory> _logger;

    /// <summary>Current tenant connection string (volatile read).</summary>
    public string ConnectionString => _connectionString;
    /// <summary>
    /// Read once from IOptions at construction.
    /// </summary>
    public CacheOptions Options { get; }

    /// <summary>Whether the tenant schema has been migrated. False after construction until InitializeForTenant() is called.</summary>
    public bool IsInitialized { get; private set; }

    /// <summary>Which tenant this DB is for. Null until InitializeForTenant() is called.</summary>
    public string? TenantId { get; private set; }


    // gates writes from executor vs. public API
    private readonly object _writeLock = new();
    // gates installation.db writes (UserPreferences, local settings) — intentionally separate from _writeLock
    private readonly object _installWriteLock = new();

    // protects InitializeForTenant / StopWriteExecutor / StartWriteExecutor state transitions
    private readonly object _initLock = new();

    // Guards _writeQueue/_writeDrain replacement between InitializeForTenant and
    // ExecuteWriteAsync/EnqueueWrite so a producer can't grab a stale queue ref.
    private readonly object _writerLifecycleLock = new();

    // ── Write-serialization executor ────────────────────────────────────────
    // All singleton-path writes are funneled through a single-reader channel so they happen
    // one at a time, which lets SQLite run effectively in WAL mode with a dedicated writer+readers model.
    //
    // SingleReader=true — the drain task is the sole reader.
    // SingleWriter=false — any thread can write to the channel.
    private Channel<WriteOp>? _writeQueue;
    /// <summary>
    /// Always replaced together with _writeQueue under _writerLifecycleLock.
    /// </summary>
    private Task? _writeDrain;

    /// <summary>
    /// True while executing on the drain-task thread. Lets <see cref="ExecuteWrite{T}"/> / async
    /// write helpers detect re-entrant calls (e.g. a writer calling back into a public write method)
    /// and skip the channel round-trip, which would deadlock against its own task completion.
    /// </summary>
    [ThreadStatic]
    private static bool _onDrainThread;

    public DbConnectionFactory(IOptions<CacheOptions> options, ILogger<DbConnectionFactory> logger)
    {
        Options = options.Value;
        _logger = logger;

        // Do not call InitializeSchema() here — tenant DB needs tenantId from the auth context.
        _connectionString = "";

        // The data root is created first because SQLite does not create missing folders for
        // installation.db.
        var dataRoot = AppIdentity.DataRoot;
        Directory.CreateDirectory(dataRoot);
        _installationConnectionString = $"Data Source={Path.Combine(dataRoot, "installation.db")}";
        // This runs before any tenant is known, so only installation tables and the license copy
        // happen here.
        InitializeInstallationSchema();
    }

    /// <summary>
    /// Test constructor: opens the factory already initialized against a known connection string.
    /// Uses the same DB for both installation and tenant tables. Not for use in production DI —
    /// only in test factories that need a pre-seeded schema.
    /// </summary>
    internal DbConnectionFactory(string connectionString, ILogger<DbConnectionFactory> logger)
    {
        _connectionString = connectionString;
        _installationConnectionString = connectionString;
        _logger = logger;
        // Tests get default CacheOptions, with no IOptions involved.
        Options = new CacheOptions();
        // Set before InitializeSchema, which opens through Open() and would otherwise throw.
        IsInitialized = true;
        InitializeInstallationSchema();
        InitializeSchema();
        // Test mode: spin up the write executor so ExecuteWriteAsync/EnqueueWrite paths can be
        // exercised end-to-end. Production DI wiring stays on the no-tenant ctor and gets its
        // executor in InitializeForTenant.
        StartWriteExecutor();
    }

    /// <summary>Called once after the user signs in and tenantId is known. Safe to call multiple times — no-op if already initialized for the same tenant.</summary>
    public void InitializeForTenant(string tenantId)
    {
        if (string.IsNullOrWhiteSpace(tenantId))
            throw new ArgumentException("TenantId cannot be null or empty", nameof(tenantId));
        // A GUID string holds only hex digits, hyphens and optional braces or parentheses. That
        // lets tenantId serve as a single folder name under the base path without reaching another
        // directory.
        if (!Guid.TryParse(tenantId, out _))
            throw new ArgumentException($"TenantId must be a valid GUID, got: '{tenantId}'", nameof(tenantId));

        lock (_initLock)
        {
            // This is an ordinal string comparison. The same GUID written in another case or
            // format counts as a different tenant and runs initialisation again.
            if (IsInitialized && TenantId == tenantId)
            {
                _logger.LogDebug("DB already initialized for tenant {TenantId}", tenantId);
                return;
            }

            // Quiesce before swapping the connection string out from under in-flight writes.
            StopWriteExecutor();

            // Respect a per-installation override of the tenant DB location.
            var basePath = ResolveTenantDbBasePath();

            // Each tenant gets its own DB folder.
            var tenantDir = Path.Combine(basePath, tenantId);
            // SQLite creates a missing database file but not a missing folder, so the folder must
            // exist before Open() runs.
            Directory.CreateDirectory(tenantDir);

            var dbPath = Path.Combine(tenantDir, TenantDbFileName);
            _connectionString = $"Data Source={dbPath}";
            TenantId = tenantId;
            // IsInitialized must be true before InitializeSchema runs, because that method opens
            // its connection through Open(), which throws while the flag is false.
            IsInitialized = true;
            try
            {
                // This runs with _initLock held and the executor stopped, so no queued write can
                // reach the database while its schema is built or migrated.
                InitializeSchema();
            }
            catch
            {
                // Migration failed — roll back fields so IsInitialized stays false.
                IsInitialized = false;
                TenantId = null;
                _connectionString = "";
                throw;
            }
            // The executor starts only after the schema has succeeded. On failure it stays
            // stopped, and later writes take the DirectWrite path, where Open() throws.
            StartWriteExecutor();
            _logger.LogInformation("Database initialized");
        }
    }

    /// <summary>Opens a connection for the active tenant. Throws if called before authentication.</summary>
    public SqliteConnection Open()
    {
        // Before InitializeForTenant, or after a failed one, _connectionString is empty. This
        // check keeps that value away from SQLite.
        if (!IsInitialized)
            throw new InvalidOperationException(
                "Database is not initialized. Call InitializeForTenant(tenantId) after authentication.");
        var conn = new SqliteConnection(_connectionString);
        conn.Open();
        conn.Execute(@"
            PRAGMA busy_timeout = 5000;
            PRAGMA foreign_keys = ON;
            PRAGMA cache_size = -65536;
            PRAGMA mmap_size = 268435456;
            PRAGMA temp_store = MEMORY;
        ");
        // The caller owns the connection and must dispose it.
        return conn;
    }

    // ==========================================
    // WRITE SERIALIZATION EXECUTOR
    // ==========================================

    private void StartWriteExecutor()
    {
        // Idempotent: if already running, do nothing.
        Channel<WriteOp> q;
        // The check and the assignment share the lock, so two concurrent starts cannot create two
        // drain tasks.
        lock (_writerLifecycleLock)
        {
            if (_writeQueue is not null) return;
            // The channel is unbounded, so TryWrite never fails for lack of space. It returns
            // false only once the channel has been completed.
            q = Channel.CreateUnbounded<WriteOp>(new UnboundedChannelOptions
            {
                SingleReader = true,
                SingleWriter = false
            });
            _writeQueue = q;
            // The lambda captures the local q, so this drain keeps reading its own channel even
            // after StopWriteExecutor has cleared the field.
            _writeDrain = Task.Run(() => DrainWritesAsync(q));
        }
    }

    /// <summary>
    /// Stops the write executor: completes the channel and waits for in-flight work to finish.
    /// </summary>
    private void StopWriteExecutor()
    {
        Channel<WriteOp>? q;
        Task? drain;
        // The fields are detached under the lock, so new producers see null straight away. The
        // wait happens after the lock is released, so the 30-second wait never holds
        // _writerLifecycleLock.
        lock (_writerLifecycleLock)
        {
            q = _writeQueue;
            drain = _writeDrain;
            _writeQueue = null;
            _writeDrain = null;
        }

        // There is nothing to stop when the executor was never started or has already been
        // stopped.
        if (q is null) return;

        // Complete the channel — the drain task will exit once any queued WriteOps are processed.
        q.Writer.TryComplete();
        try
        {
            // Ops already in the channel still run after completion, because ReadAllAsync keeps
            // returning items until the channel is both completed and empty. The wait is capped at
            // 30 seconds.
            drain?.Wait(TimeSpan.FromSeconds(30));
        }
        catch (Exception ex)
        {
            // Per-write exceptions are already routed to each op's completion source.
            _logger.LogWarning(ex, "Write executor drain did not flush cleanly");
        }
    }

    private async Task DrainWritesAsync(Channel<WriteOp> queue)
    {
        await foreach (var op in queue.Reader.ReadAllAsync())
        {
            try
            {
                // The flag is set and cleared only around the synchronous op.Action call. It is
                // true just for code running inside that call on this thread, and it does not
                // follow the loop across awaits.
                _onDrainThread = true;
                try
                {
                    using var conn = Open();
                    op.Action(conn);
                }
                finally
                {
                    _onDrainThread = false;
                }
                // This is reached only when both Open and the action succeeded. A failure in
                // either goes to the catch below.
                op.Completion?.TrySetResult(true);
            }
            catch (Exception ex)
            {
                // Fire-and-forget ops have no completion source, so this log entry is the only
                // trace of their failure. The loop carries on with the next op.
                _logger.LogError(ex, "Tenant write failed in the write executor");
                op.Completion?.TrySetException(ex);
            }
        }
    }

    // Inline-write fallback used when the drain task isn't running (before InitializeForTenant,
    // after StopWriteExecutor, or when called from the drain thread).
    // Holds _writeLock for the duration so writes are applied synchronously.
    private void DirectWrite(Action<SqliteConnection> action)
    {
        // This lock serialises direct writes against each other only. The drain loop does not take
        // _writeLock, and contention between their connections is absorbed by the 5000 ms
        // busy_timeout set in Open().
        lock (_writeLock)
        {
            using var conn = Open();
            action(conn);
        }
    }

    /// <summary>
    /// Routes a write through the serialization executor. The returned task completes once the
    /// action has been applied on the underlying connection. Falls back to a direct write when
    /// the executor isn't running.
    /// </summary>
    public Task ExecuteWriteAsync(Action<SqliteConnection> action)
    {
        // The field is read once into a local because StopWriteExecutor may null it at any time. A
        // completed channel is caught by TryWrite returning false.
        Channel<WriteOp>? q = _writeQueue;
        if (q is null || _onDrainThread)
        {
            DirectWrite(action);
            return Task.CompletedTask;
        }

        // Continuations run asynchronously, so a caller's code after the await is not run inline
        // on the drain loop, where it would delay every later write.
        var tcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        // With an unbounded channel, false here only means the channel was completed after the
        // read above.
        if (!q.Writer.TryWrite(new WriteOp(action, tcs)))
        {
            // Channel got closed under us (StopWriteExecutor race or shutdown).
            // Fall back to the direct lock-protected path so callers still get
            // their write applied instead of a silent drop.
            DirectWrite(action);
            // DirectWrite has already applied the write, so the task completes successfully. An
            // exception from DirectWrite propagates synchronously instead of through the task.
            tcs.TrySetResult(true);
        }
        return tcs.Task;
    }

    /// <summary>
    /// Typed convenience over <see cref="ExecuteWriteAsync(Action{SqliteConnection})"/>. The captured
    /// result is hoisted out of the lambda so the value-returning func signature doesn't conflict.
    /// </summary>
    public async Task<T> ExecuteWriteAsync<T>(Func<SqliteConnection, T> func)
    {
        // The lambda writes this on the drain thread, and it is read only after the await, which
        // orders the write before the read. If func throws, the exception comes out of the await
        // and result is never returned.
        T result = default!;
        await ExecuteWriteAsync(conn => { result = func(conn); }).ConfigureAwait(false);
        return result;
    }

    /// <summary>Fire-and-forget enqueue — returns immediately, drains on a background thread.</summary>
    public void EnqueueWrite(Action<SqliteConnection> action)
    {
        // The fallback rules match ExecuteWriteAsync, but no completion source is attached. A
        // failure of a queued op is only logged by DrainWritesAsync, while a DirectWrite failure
        // is thrown here.
        Channel<WriteOp>? q = _writeQueue;
        if (q is null || _onDrainThread)
        {
            DirectWrite(action);
            return;
        }

        if (!q.Writer.TryWrite(new WriteOp(action, null)))
        {
            // Channel closed between the null-check and the write — fall back to direct
            // write so callers don't lose writes during shutdown races.
            DirectWrite(action);
        }
    }

    /// <summary>Flushes the write channel — returns after all previously queued writes have been applied.</summary>
    public Task FlushWritesAsync() => ExecuteWriteAsync(_ => { });

    /// <summary>
    /// Blocking wrapper. GetAwaiter().GetResult() rethrows a queued action's failure as the
    /// original exception, not wrapped in an AggregateException.
    /// </summary>
    public void ExecuteWrite(Action<SqliteConnection> action)
    {
        if (_writeQueue is null || _onDrainThread)
        {
            DirectWrite(action);
            return;
        }
        // Block the caller until the drain has applied the action.
        ExecuteWriteAsync(action).GetAwaiter().GetResult();
    }

    public T ExecuteWrite<T>(Func<SqliteConnection, T> func)
    {
        if (_writeQueue is null || _onDrainThread)
        {
            // This is the same inline path as DirectWrite, written out so the value from func can
            // be returned.
            lock (_writeLock)
            {
                using var conn = Open();
                return func(conn);
            }
        }
        // Blocks until the drain has run func. The _onDrainThread check above keeps this wait from
        // running on the drain thread itself.
        return ExecuteWriteAsync(func).GetAwaiter().GetResult();
    }

    public void Dispose()
    {
        // Only the executor holds anything between calls, since connections are opened and
        // disposed per call.
        StopWriteExecutor();
    }

    // ================================================================================
    // INSTALLATION DATABASE — always-on, shared across all tenants.
    // Created at app startup before any user session. Never tenant-sharded.
    // Tables: InstallationSettings (cross-tenant KV), TermsAcceptance, LicenseState, Users,
    // FileManagerInstallationWorkspaceSessions (+Quarantine).
    // ================================================================================

    public SqliteConnection OpenInstallation()
    {
        // Only foreign_keys is set here. Unlike Open(), this needs no tenant and works from
        // construction onwards.
        var conn = new SqliteConnection(_installationConnectionString);
        conn.Open();
        conn.Execute("PRAGMA foreign_keys = ON;");
        return conn;
    }

    /// <summary>Installation-level write, serialised separately from tenant writes.</summary>
    public void ExecuteInstallationWrite(Action<SqliteConnection> action)
    {
        // This lock is separate from _writeLock, so installation writes never wait behind tenant
        // writes. Both locks serialise writers within this process only.
        lock (_installWriteLock)
        {
            using var conn = OpenInstallation();
            action(conn);
        }
    }

    public T ExecuteInstallationWrite<T>(Func<SqliteConnection, T> func)
    {
        lock (_installWriteLock)
        {
            using var conn = OpenInstallation();
            return func(conn);
        }
    }

    /// <summary>Reads a single value from the installation-level KV store. Returns null if not found.</summary>
    public string? GetInstallationSetting(string key)
    {
        try
        {
            using var conn = OpenInstallation();
            // A missing key yields null. Key is the primary key, so at most one row can match.
            return conn.QuerySingleOrDefault<string>(
                "SELECT Value FROM InstallationSettings WHERE Key = @key",
                new { key });
        }
        catch
        {
            // Every error, including a missing table or an unreadable file, is reported as a
            // missing key.
            return null;
        }
    }

    /// <summary>Writes a value to the installation-level KV store (upsert).</summary>
    public void SetInstallationSetting(string key, string value)
    {
        // This is an upsert: a second write for the same key replaces Value instead of failing on
        // the primary key.
        ExecuteInstallationWrite(conn => conn.Execute(@"
                INSERT INTO InstallationSettings (Key, Value) VALUES (@key, @value)
                ON CONFLICT(Key) DO UPDATE SET Value = excluded.Value;",
            new { key, value }));
    }

    /// <summary>Returns the stable per-installation GUID, generating and persisting it on first call.</summary>
    public string GetOrCreateInstallationId()
    {
        var existing = GetInstallationSetting("installationId");
        // A whitespace-only stored value counts as absent and is replaced.
        if (!string.IsNullOrWhiteSpace(existing)) return existing;

        // The "N" format gives 32 hex digits without hyphens.
        var newId = Guid.NewGuid().ToString("N");
        SetInstallationSetting("installationId", newId);
        // Return the stored value, falling back to the generated one if it can't be read back.
        return GetInstallationSetting("installationId") ?? newId;
    }

    /// <summary>Returns the effective tenant DB base path: installation setting > default.</summary>
    public string ResolveTenantDbBasePath()
    {
        // A whitespace-only setting counts as unset. A non-empty value is used exactly as stored.
        var configured = GetInstallationSetting("tenantDbBasePath");
        return !string.IsNullOrWhiteSpace(configured)
            ? configured
            : GetDefaultTenantDbBasePath();
    }

    /// <summary>
    /// Default base path for tenant DBs: &lt;installation appData&gt;/tenants.
    /// </summary>
    public string GetDefaultTenantDbBasePath()
    {
        // By default, tenant folders sit under the same data root as installation.db.
        return Path.Combine(AppIdentity.DataRoot, "tenants");
    }

    /// <summary>
    /// Creates installation-scoped tables: TermsAcceptance, InstallationSettings, LicenseState,
    /// Users and the workspace-session tables, seeds the 'system' user, upgrades legacy
    /// TermsAcceptance rows and performs the
    /// one-time migration of LicenseState from the tenant DBs.
    /// </summary>
    private void InitializeInstallationSchema()
    {
        using var conn = OpenInstallation();
        // journal_mode=WAL is stored in the database file, so it holds for every later
        // OpenInstallation connection.
        conn.Execute("PRAGMA journal_mode=WAL;");

        // IF NOT EXISTS leaves an existing table in its old shape. The upgrade below handles a
        // TermsAcceptance that still has UserEmail.
        conn.Execute(@"
            -- Wave 2: TermsAcceptance is keyed by Users.Id (TEXT GUID).
            -- For pre-Wave-2 installs the legacy UserEmail TEXT column gets
            -- swapped to UserId TEXT NOT NULL FK via the idempotent rebuild
            -- in UpgradeTermsAcceptanceToUserIdFk below. SQLite resolves the
            -- FK reference at INSERT time, not at CREATE time, so declaring
            -- the FK here before Users exists in the same CREATE batch is
            -- safe — Users is created in the same Execute() call below.
            CREATE TABLE IF NOT EXISTS TermsAcceptance (
                Id INTEGER PRIMARY KEY AUTOINCREMENT,
                TermsVersion TEXT NOT NULL,
                EventType INTEGER NOT NULL,
                EventAt TEXT NOT NULL,
                AppVersion TEXT NOT NULL DEFAULT '',
                UserId TEXT NOT NULL DEFAULT 'system',
                CreatedAt TEXT NOT NULL DEFAULT (datetime('now')),
                FOREIGN KEY (UserId) REFERENCES Users(Id) ON DELETE RESTRICT
            );

            CREATE TABLE IF NOT EXISTS InstallationSettings (
                Key TEXT PRIMARY KEY,
                Value TEXT NOT NULL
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

            -- Wave 2: Users table (master copy lives here; replica in tenant.db).
            -- Id is a TEXT GUID generated once per OS account; LocalIdentity is
            -- the stable cross-session anchor populated pre-login. Email and
            -- AAD fields fill in post-MSAL-login.
            CREATE TABLE IF NOT EXISTS Users (
                Id            TEXT PRIMARY KEY,
                LocalIdentity TEXT NOT NULL,
                Email         TEXT,
                DisplayName   TEXT,
                ObjectId      TEXT,
                GraphTenantId TEXT,
                FirstSeenAt   TEXT NOT NULL,
                LastSeenAt    TEXT NOT NULL
            );
            CREATE UNIQUE INDEX IF NOT EXISTS IX_Users_LocalIdentity
                ON Users (LocalIdentity);
            CREATE INDEX IF NOT EXISTS IX_Users_Email
                ON Users (Email) WHERE Email IS NOT NULL;
        ");

        // Workspace sessions (FileManagerWorkspaceSessionRepository): one per user and product,
        // shared by every tenant, and the quarantine that keeps the ones that failed to load.
        conn.Execute(@"
            CREATE TABLE IF NOT EXISTS FileManagerInstallationWorkspaceSessions (
                UserId TEXT NOT NULL,
                ActiveTenantId TEXT NOT NULL,
                ProductId TEXT NOT NULL,
                SchemaVersion INTEGER NOT NULL,
                PayloadJson TEXT NOT NULL,
                UpdatedAtUtc TEXT NOT NULL,
                PRIMARY KEY (UserId, ProductId)
            );

            CREATE TABLE IF NOT EXISTS FileManagerInstallationWorkspaceSessionQuarantine (
                Id INTEGER PRIMARY KEY AUTOINCREMENT,
                UserId TEXT NOT NULL,
                ActiveTenantId TEXT NOT NULL,
                ProductId TEXT NOT NULL,
                SchemaVersion INTEGER NOT NULL,
                PayloadJson TEXT NOT NULL,
                OriginalUpdatedAtUtc TEXT NOT NULL,
                QuarantinedAtUtc TEXT NOT NULL,
                Reason TEXT NOT NULL
            );
        ");

        // Seed the 'system' Users sentinel.
        conn.Execute(@"
            INSERT OR IGNORE INTO Users (Id, LocalIdentity, DisplayName, FirstSeenAt, LastSeenAt)
            VALUES ('system', 'system', 'System', @Now, @Now);",
            new { Now = DateTime.UtcNow.ToString("o") });

        // The 'system' row seeded above must exist before this runs. The rebuilt table gives every
        // copied row UserId 'system' with a foreign key to Users, and OpenInstallation turns
        // foreign keys on. INSERT OR IGNORE keeps that row's first FirstSeenAt.
        UpgradeTermsAcceptanceToUserIdFk(conn);
        // This runs last because it reads tenantDbBasePath from InstallationSettings, which is
        // created above.
        MigrateLicenseStateFromTenantDbs(conn);
    }

    /// <summary>
    /// One-time upgrader for pre-Wave-2 installs.
    /// Rebuilds TermsAcceptance with UserId TEXT NOT NULL FK to Users(Id) ON DELETE RESTRICT.
    /// Idempotent via PRAGMA-style column presence check — no-op on already-Wave-2 DBs.
    /// </summary>
    private static void UpgradeTermsAcceptanceToUserIdFk(SqliteConnection conn)
    {
        // UserEmail is the marker. The CREATE above never adds it, so a table that has it was
        // created in the older shape.
        var cols = conn.Query<string>("SELECT name FROM pragma_table_info('TermsAcceptance')").ToList();
        if (!cols.Contains("UserEmail"))
            return; // already upgraded

        // In the oldest shape, the event is a text column named Event. Otherwise EventType is
        // copied as is.
        var hasEventCol = cols.Contains("Event");

        // Convert legacy event names to integers during the upgrade
        var eventMap = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase)
        {
            ["shown"] = 0,      // TermsEvent.Shown
            ["accepted"] = 1,   // TermsEvent.Accepted
        };

        // Nothing is committed until every step has succeeded. Disposing the transaction without
        // Commit rolls the whole rebuild back and leaves the old table in place.
        using var tx = conn.BeginTransaction();
        // This column list must match the CREATE TABLE TermsAcceptance above, so both paths end
        // with the same table.
        conn.Execute(@"
            CREATE TABLE TermsAcceptance_new (
                Id INTEGER PRIMARY KEY AUTOINCREMENT,
                TermsVersion TEXT NOT NULL,
                EventType INTEGER NOT NULL,
                EventAt TEXT NOT NULL,
                AppVersion TEXT NOT NULL DEFAULT '',
                UserId TEXT NOT NULL DEFAULT 'system',
                CreatedAt TEXT NOT NULL DEFAULT (datetime('now')),
                FOREIGN KEY (UserId) REFERENCES Users(Id) ON DELETE RESTRICT
            );", transaction: tx);

        if (hasEventCol)
        {
            // Rows are copied one at a time so each text Event can be mapped in C#. Names match
            // case-insensitively, and null or unknown names become 0.
            var rows = conn.Query<(long Id, string TermsVersion, string? Event, string EventAt, string AppVersion, string CreatedAt)>(
                "SELECT Id, TermsVersion, Event, EventAt, AppVersion, CreatedAt FROM TermsAcceptance",
                transaction: tx).ToList();
            foreach (var r in rows)
            {
                // Id is copied explicitly, so existing ids survive and AUTOINCREMENT continues
                // above the largest copied one.
                conn.Execute(@"
                    INSERT INTO TermsAcceptance_new (Id, TermsVersion, EventType, EventAt, AppVersion, UserId, CreatedAt)
                    VALUES (@Id, @TermsVersion, @EventType, @EventAt, @AppVersion, 'system', @CreatedAt)",
                    new
                    {
                        r.Id, r.TermsVersion,
                        EventType = eventMap.GetValueOrDefault(r.Event ?? "", 0),
                        r.EventAt, r.AppVersion, r.CreatedAt
                    },
                    transaction: tx);
            }
        }
        else
        {
            // Every copied row takes UserId 'system', because UserEmail is not carried over.
            conn.Execute(@"
                INSERT INTO TermsAcceptance_new (Id, TermsVersion, EventType, EventAt, AppVersion, UserId, CreatedAt)
                SELECT Id, TermsVersion, EventType, EventAt, AppVersion, 'system', CreatedAt
                FROM TermsAcceptance;", transaction: tx);
        }

        // The drop frees the name for the rename. Both run inside the transaction, so a failure
        // restores the original table.
        conn.Execute(@"
            DROP TABLE TermsAcceptance;
            ALTER TABLE TermsAcceptance_new RENAME TO TermsAcceptance;
            CREATE INDEX IF NOT EXISTS IX_TermsAcceptance_UserId ON TermsAcceptance (UserId);
        ", transaction: tx);

        tx.Commit();
    }

    /// <summary>
    /// One-time migration: copies LicenseState from the tenant DB that holds the most recently
    /// activated license into installation.db. Older installs stored one license per tenant DB;
    /// the Q49 cross-tenant enforcement fix requires this in installation.db. Idempotent — skips
    /// if installation.db already has a LicenseState row.
    /// </summary>
    private void MigrateLicenseStateFromTenantDbs(SqliteConnection installConn)
    {
        // This uses the configured base path, so tenant folders under an override are the ones
        // scanned.
        var configured = ResolveTenantDbBasePath();
        MigrateLicenseStateFromTenantDbs(installConn, configured);
    }

    internal void MigrateLicenseStateFromTenantDbs(SqliteConnection installConn, string tenantsRoot)
    {
        try
        {
            // Skip if already migrated.
            var existing = installConn.ExecuteScalar<int>(
                "SELECT COUNT(*) FROM LicenseState WHERE Id = 1");
            // The CHECK (Id = 1) allows a single row. An existing row means nothing is copied and
            // nothing is overwritten.
            if (existing > 0) return;

            // No tenants folder, as on a first run, means there is nothing to migrate.
            if (!Directory.Exists(tenantsRoot)) return;

            LicenseStateRow? best = null;
            // Every subfolder is treated as a possible tenant, and folders without the tenant DB
            // file are skipped.
            foreach (var dir in Directory.EnumerateDirectories(tenantsRoot))
            {
                var dbPath = Path.Combine(dir, TenantDbFileName);
                if (!File.Exists(dbPath)) continue;
                try
                {
                    // The file is opened directly, because Open() is bound to the single active
                    // tenant and refuses before sign-in.
                    using var conn = new SqliteConnection($"Data Source={dbPath}");
                    conn.Open();
                    // LicenseState may not exist in all tenant DBs (old schema).
                    var hasTable = conn.ExecuteScalar<int>(
                        "SELECT COUNT(*) FROM sqlite_master WHERE type='table' AND name='LicenseState'") > 0;
                    if (!hasTable) continue;

                    var row = conn.QueryFirstOrDefault<LicenseStateRow>(@"
                        SELECT LicenseKey, InstanceId, Tier, Status, ExpiresAt, LastValidated,
                               GraceDeadline, CustomerEmail, CustomerName, ActivatedAt, MetadataJson
                        FROM LicenseState WHERE Id = 1");
                    // Rows without a license key are ignored, so an empty LicenseState in one
                    // tenant cannot beat a real license in another.
                    if (row is null || string.IsNullOrEmpty(row.LicenseKey)) continue;
                    // ActivatedAt is compared as an ordinal string, and a null value sorts below
                    // any value. On equal values the first row found is kept. This picks the
                    // newest only when the values share one fixed-width timestamp format.
                    if (best is null || string.Compare(row.ActivatedAt, best.ActivatedAt, StringComparison.Ordinal) > 0)
                        best = row;
                }
                catch (Exception innerEx)
                {
                    // A tenant DB that cannot be opened or read is skipped, so one damaged file
                    // does not block the copy from the others.
                    _logger.LogDebug(innerEx, "Skipping tenant DB {Path} during license migration", dbPath);
                }
            }

            if (best is null) return;

            // Id is fixed at 1 to satisfy the CHECK. The other values bind by property name from
            // best.
            installConn.Execute(@"
                INSERT OR REPLACE INTO LicenseState
                    (Id, LicenseKey, InstanceId, Tier, Status, ExpiresAt, LastValidated, GraceDeadline, CustomerEmail, CustomerName, ActivatedAt, MetadataJson)
                VALUES
                    (1, @LicenseKey, @InstanceId, @Tier, @Status, @ExpiresAt, @LastValidated, @GraceDeadline, @CustomerEmail, @CustomerName, @ActivatedAt, @MetadataJson)",
                best);
            _logger.LogInformation("Migrated LicenseState from tenant DB into installation.db");
        }
        catch (Exception ex)
        {
            // A failure leaves LicenseState empty, so the next construction tries again.
            _logger.LogWarning(ex, "License state tenant-to-installation migration failed (non-fatal)");
        }
    }

    /// <summary>
    /// Initialises the active tenant's fenneria.db:
    ///
    /// - Fresh install (no __mp_schema_info, no user tables): the schema is built
    ///   by copying a reference schema built in memory; the migration history is
    ///   marked at MaxVersion.
    ///
    /// - Existing install: base DDL, enum migration, default settings, then the
    ///   pending migrations from the recorded version.
    /// </summary>
    private void InitializeSchema()
    {
        using var conn = Open();
        conn.Execute("PRAGMA journal_mode=WAL;");
        // synchronous is a per-connection setting and covers only this schema-building connection.
        // journal_mode=WAL is stored in the file and applies to every later connection.
        conn.Execute("PRAGMA synchronous = NORMAL;");
        // Freshness is judged before any DDL runs, since after BuildTenantSchema the database is
        // no longer empty.
        BuildTenantSchema(conn, IsFreshTenantDatabase(conn));
        _logger.LogDebug("Tenant database initialized for tenant {TenantId}", TenantId);
    }

    /// <summary>Test seam — replays the production schema-build pipeline against
    /// any connection so tests can pin (a) the type-table seeder and (b) the
    /// fresh-install fast path against EXACTLY the same code that runs in
    /// production. Don't call this from runtime code paths.
    ///
    /// Production routes here via <see cref="InitializeSchema"/> with
    /// useFreshFastPath = IsFreshTenantDatabase(conn).</summary>
    internal void BuildTenantSchema(SqliteConnection conn, bool useFreshFastPath)
    {
        if (useFreshFastPath)
        {
            BuildFreshSchema(conn);
        }
        else
        {
            BuildSchemaViaMigrations(conn);
        }

        // Type-table seeders always run.
        TypeTableSeeder.SeedTypeTables(conn);
        // This runs after either build because it inserts into Libraries and Jobs, which must
        // already exist in their migrated shape.
        MigrateExportHistory(conn);
    }

    /// <summary>True when the connection targets an empty SQLite database (no
    /// pre-existing user tables). Drives the fresh-install fast-path.</summary>
    private static bool IsFreshTenantDatabase(SqliteConnection conn)
    {
        // If the schema info table is present, treat the DB as a real install.
        var snapshotPresent = conn.ExecuteScalar<long>(
            "SELECT COUNT(*) FROM sqlite_master WHERE type='table' AND name='__mp_schema_info';") > 0;
        // The schema-info table alone makes the DB count as existing, whatever else it holds.
        if (snapshotPresent) return false;

        // Empty fenneria.db — no user tables at all (sqlite_* tables are excluded).
        var userTableCount = conn.ExecuteScalar<long>(@"
            SELECT COUNT(*) FROM sqlite_master
            WHERE type='table'
              AND name NOT LIKE 'sqlite_%';");
        // A just-created, empty database file has zero user tables and takes the fast path.
        return userTableCount == 0;
    }

    /// <summary>The "real" schema build path: base DDL, enum migration, default
    /// settings, runtime migrations. Used for upgrades and as the reference state
    /// from which fresh-install snapshots are generated.</summary>
    private void BuildSchemaViaMigrations(SqliteConnection conn)
    {
        // Order matters. Base DDL creates the tables that the enum conversion and settings seed
        // read, and both work on those base tables before any migration changes them.
        ExecuteBaseDdl(conn);
        MigrateEnumColumns(conn);
        SeedDefaultSettings(conn);
        RunMigrations(conn);
    }

    /// <summary>Fresh-install fast path. Builds the reference schema in an
    /// in-memory SQLite database by replaying the full migration chain, then
    /// copies the resulting schema (table/index/trigger DDL from sqlite_master)
    /// and seed rows into the target. The migration history is marked clean at
    /// MaxVersion so the next startup sees nothing pending.</summary>
    private void BuildFreshSchema(SqliteConnection target)
    {
        // Build the in-memory reference DB via the live migration chain.
        using var refCon = new SqliteConnection("Data Source=:memory:");
        // An in-memory database lives only as long as its connection, so refCon stays open until
        // the copy is done.
        refCon.Open();
        // The reference is built by the same code as upgrades, so a fresh install ends with the
        // schema an upgraded database reaches.
        BuildSchemaViaMigrations(refCon);

        // Snapshot the schema DDL — only user-defined objects, not sqlite_*.
        var schemaStmts = refCon.Query<string>(@"SELECT sql FROM sqlite_master
              WHERE sql IS NOT NULL AND name NOT LIKE 'sqlite_%'
              ORDER BY CASE type WHEN 'table' THEN 0 WHEN 'index' THEN 1 ELSE 2 END, name;").ToList();

        // Snapshot table names for row-copy.
        var tableNames = refCon.Query<string>(@"SELECT name FROM sqlite_master
              WHERE type = 'table'
                AND name NOT LIKE 'sqlite_%'
                AND name NOT IN ('__mp_migration_history', '__mp_schema_info')
              ORDER BY name;").ToList();

        // Compute MaxVersion before any work touches the target.
        var maxVersion = MigrationRegistry.FromAssembly(typeof(DbConnectionFactory).Assembly).MaxVersion;
        var historyRepo = new MigrationHistoryRepository(NullLogger<MigrationHistoryRepository>.Instance);

        // PRAGMA foreign_keys = OFF must be issued OUTSIDE a transaction (it's ignored inside one).
        // Hoist it to top-level; track whether it was already on so the finally can restore.
        var pragmaWasOn = target.ExecuteScalar<long>("PRAGMA foreign_keys;") != 0;
        // Open() turns foreign keys on, so in production this is normally true. With them off,
        // tables can be filled in name order regardless of which references which.
        if (pragmaWasOn) target.Execute("PRAGMA foreign_keys = OFF;");
        try
        {
            target.Execute("BEGIN;");
            try
            {
                // Statements come ordered tables, then indexes, then everything else, so every
                // index and trigger finds its table. Auto-indexes from PRIMARY KEY and UNIQUE have
                // NULL sql and are rebuilt by their CREATE TABLE. The DDL is replayed as stored,
                // so this path runs only on a database that IsFreshTenantDatabase found empty.
                foreach (var stmt in schemaStmts) target.Execute(stmt);

                // History tables are left out of the copy. The target's own history is recorded
                // below at maxVersion.
                foreach (var tableName in tableNames)
                {
                    CopyTableRows(refCon, target, tableName);
                }

                historyRepo.EnsureTablesExistAsync(target).GetAwaiter().GetResult();
                historyRepo.MarkCleanAsync(target, maxVersion, null).GetAwaiter().GetResult();

                // Rows copied from the reference already hold these keys, so INSERT OR IGNORE
                // leaves them unchanged.
                SeedDefaultSettings(target);
                target.Execute("COMMIT;");
            }
            catch
            {
                // The schema, rows, history and settings all roll back together. The file is left
                // empty, which IsFreshTenantDatabase accepts again on the next attempt.
                target.Execute("ROLLBACK;");
                throw;
            }
        }
        finally
        {
            // Foreign keys are turned back on only if they were on before, so the connection's own
            // setting is kept.
            if (pragmaWasOn) target.Execute("PRAGMA foreign_keys = ON;");
        }

        _logger.LogInformation(
            "Fresh install: built baseline schema at version {Version} without replaying the migration chain",
            maxVersion);
    }

    /// <summary>Copies all rows from <paramref name="source"/>.<paramref name="table"/>
    /// to <paramref name="target"/>.<paramref name="table"/> via INSERT OR IGNORE.
    /// Column ordering is preserved from the source's pragma_table_info.</summary>
    private static void CopyTableRows(SqliteConnection source, SqliteConnection target, string table)
    {
        var columns = source.Query<string>(
            "SELECT name FROM pragma_table_info(@table);", new { table }).ToList();
        // An empty column list means the table was not found on source.
        if (columns.Count == 0) return;

        // Stream rows as IDictionary<string, object?> and bind by NAME, so values
        // can't shift into the wrong columns and keep the type SQLite stored.
        var rows = source.Query($"SELECT * FROM \"{table}\";").ToList();
        // Rows are read fully into memory. The reference holds only the rows the migrations
        // seeded.
        if (rows.Count == 0) return;

        // Names are double-quoted for the SQL. Parameter names use the bare column name, which
        // Dapper matches to the entries added below.
        var quotedCols = string.Join(", ", columns.Select(c => $"\"{c}\""));
        var paramCols = string.Join(", ", columns.Select(c => "@" + c));
        var sql = $"INSERT OR IGNORE INTO \"{table}\" ({quotedCols}) VALUES ({paramCols});";

        // Dapper's untyped rows implement IDictionary<string, object>, which makes this cast
        // valid.
        foreach (IDictionary<string, object?> row in rows)
        {
            var p = new DynamicParameters();
            foreach (var col in columns)
                p.Add(col, row.TryGetValue(col, out var v) ? v : null);
            // INSERT OR IGNORE skips a row whose key is already present instead of failing the
            // transaction.
            target.Execute(sql, p);
        }
    }


    // ================================================================================
    // SCHEMA INITIALIZATION
    // ================================================================================
    // Versioned schema changes belong in the migrations applied by RunMigrations.
    // Settings seeds stay inline since resetting all settings in a migration would be undesirable.
    // ================================================================================

    // Default settings seed — do not move to a migration, since
    // settings are user-configurable and need to persist across schema changes.
    private static readonly Dictionary<string, string> DefaultSettings = new()
    {
        ["theme"] = "system",
        ["fetchLimit"] = "0",
        ["deltaPageSize"] = "500",
        ["parallelDelta"] = "false",
        ["cacheTtlMinutes"] = "60",
        ["autoUpdate"] = "true",
        ["onboardingCompleted"] = "false",
        ["displayTimeFormat"] = "12h"
    };

    /// <summary>
    /// BLOCK 1 — creates the pre-migration table set: the Ref type tables, the base tenant tables
    /// (DriveItems, IndexedScopes, IndexedScopesHistory, Users, Jobs, ReadinessScores, DriveAnalytics,
    /// TermsAcceptance, ListColumns, ItemFieldValues, UserPreferences, Sites, Settings) and the indices
    /// on them. Uses IF NOT EXISTS on every statement, so it is safe to run repeatedly on an
    /// existing database.
    /// </summary>
    private static void ExecuteBaseDdl(SqliteConnection conn)
    {
        // These tables are kept here so migrations can alter them in place.
        var refDdl = """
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
                        CREATE TABLE IF NOT EXISTS JobFailureReasonRef (
                            Id INTEGER PRIMARY KEY, Name TEXT NOT NULL, Tag TEXT NOT NULL UNIQUE,
                            CreatedAt TEXT NOT NULL, ModifiedAt TEXT NOT NULL);
                        CREATE TABLE IF NOT EXISTS JobDetailItemStatusRef (
                            Id INTEGER PRIMARY KEY, Name TEXT NOT NULL, Tag TEXT NOT NULL UNIQUE,
                            CreatedAt TEXT NOT NULL, ModifiedAt TEXT NOT NULL);
                    """;

        // IF NOT EXISTS leaves an existing table exactly as it is, so a column added here reaches
        // only new databases. Changes to existing tables go through migrations, and every index in
        // this method may name only columns the oldest table shape already has.
        conn.Execute(refDdl);

        // DriveItems — cached drive items; the composite PK (DriveId, Id) keeps items unique per library.
        conn.Execute(@"
            CREATE TABLE IF NOT EXISTS DriveItems (
                Id TEXT NOT NULL,
                DriveId TEXT NOT NULL,
                Name TEXT NOT NULL,
                Size INTEGER NOT NULL DEFAULT 0,
                LastModified TEXT,
                LastModifiedBy TEXT,
                CreatedDateTime TEXT,
                CreatedBy TEXT,
                IsFolder INTEGER NOT NULL DEFAULT 0,
                ChildCount INTEGER DEFAULT 0,
                MimeType TEXT,
                WebUrl TEXT,
                ParentPath TEXT,
                ParentId TEXT,
                QuickXorHash TEXT,
                PRIMARY KEY (DriveId, Id)
            );

            CREATE TABLE IF NOT EXISTS IndexedScopes (
                DriveId TEXT NOT NULL,
                ScopeFolderId TEXT NOT NULL DEFAULT 'root',
                ScopePath TEXT,
                ScanMode TEXT NOT NULL DEFAULT 'Delta',
                IndexedAt TEXT NOT NULL,
                ItemCount INTEGER DEFAULT 0,
                IsComplete INTEGER DEFAULT 0,
                DeltaToken TEXT,
                ResumeToken TEXT,
                ResumeItemCount INTEGER DEFAULT 0,
                ResumeTimestamp TEXT,
                PRIMARY KEY (DriveId, ScopeFolderId)
            );

            -- Wave 5: scope-completion audit log. IndexedScopes itself stays
            -- as the current in-flight state per scope; this table captures
            -- every CompleteScopeIndex event for trend / debugging. FK to
            -- Libraries(DriveId) ON DELETE CASCADE — declared here on the
            -- base DDL so fresh installs get the constraint directly (M0022
            -- uses CREATE IF NOT EXISTS so it would no-op on the
            -- already-created base-DDL table and leave fresh installs
            -- without the FK). SQLite resolves the FK reference at INSERT
            -- time, not at CREATE time, so declaring it here before
            -- Libraries is created by M0014 is safe.
            CREATE TABLE IF NOT EXISTS IndexedScopesHistory (
                DriveId TEXT NOT NULL,
                ScopeFolderId TEXT NOT NULL,
                IndexedAt TEXT NOT NULL,
                ItemCount INTEGER NOT NULL DEFAULT 0,
                ScopePath TEXT,
                DeltaTokenSnapshot TEXT,
                CreatedAt TEXT NOT NULL DEFAULT (datetime('now')),
                PRIMARY KEY (DriveId, ScopeFolderId, IndexedAt),
                FOREIGN KEY (DriveId) REFERENCES Libraries(DriveId) ON DELETE CASCADE
            );

            -- Wave 2: tenant-scoped Users replica. Master copy lives in
            -- installation.db; M0019 keeps the two in sync via shared TEXT
            -- GUID Ids written by UserService. This base DDL does NOT seed the
            -- 'system' sentinel row: M0019 seeds it on the upgrade path, and the
            -- fresh-install fast path (BuildFreshSchema) copies it from the
            -- migration-built snapshot. Jobs.CreatedByUserId FK-references that
            -- sentinel as a defensive fallback when local identity resolution fails.
            CREATE TABLE IF NOT EXISTS Users (
                Id            TEXT PRIMARY KEY,
                LocalIdentity TEXT NOT NULL,
                Email         TEXT,
                DisplayName   TEXT,
                ObjectId      TEXT,
                GraphTenantId TEXT,
                FirstSeenAt   TEXT NOT NULL,
                LastSeenAt    TEXT NOT NULL
            );
            CREATE UNIQUE INDEX IF NOT EXISTS IX_Users_LocalIdentity
                ON Users (LocalIdentity);
            CREATE INDEX IF NOT EXISTS IX_Users_Email
                ON Users (Email) WHERE Email IS NOT NULL;

            CREATE TABLE IF NOT EXISTS Jobs (
                JobId TEXT PRIMARY KEY,
                JobType INTEGER NOT NULL,
                DriveId TEXT NOT NULL,
                Status INTEGER NOT NULL DEFAULT 0,
                Progress INTEGER DEFAULT 0,
                ProgressMessage TEXT,
                StartedAt TEXT NOT NULL,
                CompletedAt TEXT,
                ErrorMessage TEXT,
                CheckpointJson TEXT,
                RequestJson TEXT,
                FilePath TEXT,
                FileName TEXT,
                ScopePath TEXT,
                Silent INTEGER DEFAULT 0,
                ResultJson TEXT,
                FailureReason INTEGER NOT NULL DEFAULT 0,
                CreatedAt TEXT NOT NULL DEFAULT (datetime('now')),
                ModifiedAt TEXT NOT NULL DEFAULT (datetime('now')),
                CreatedByUserId TEXT NOT NULL DEFAULT 'system'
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
                TriggerDescription TEXT,
                CreatedAt TEXT NOT NULL DEFAULT (datetime('now')),
                PRIMARY KEY (DriveId, ScoredAt)
            );

            -- Wave 3: DriveAnalytics is append-only history. PK is the
            -- composite (DriveId, ComputedAt); every scan inserts a new row.
            -- Latest-row reads use IX_DriveAnalytics_DriveLatest below.
            -- JobId is nullable: when the producing Job is purged by 30-day
            -- retention, the FK SET NULL keeps the historical row intact so
            -- trend charts survive job retention.
            CREATE TABLE IF NOT EXISTS DriveAnalytics (
                DriveId TEXT NOT NULL,
                ComputedAt TEXT NOT NULL,
                JobId TEXT,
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
                RecycleBinCount INTEGER NOT NULL DEFAULT 0,
                CreatedAt TEXT NOT NULL DEFAULT (datetime('now')),
                ModifiedAt TEXT NOT NULL DEFAULT (datetime('now')),
                PRIMARY KEY (DriveId, ComputedAt)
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
                ColumnType TEXT,
                IsRequired INTEGER DEFAULT 0,
                IsCustom INTEGER DEFAULT 1,
                ChoiceValues TEXT,
                PRIMARY KEY (DriveId, ColumnName)
            );

            CREATE TABLE IF NOT EXISTS ItemFieldValues (
                DriveId TEXT NOT NULL,
                ItemId TEXT NOT NULL,
                ColumnName TEXT NOT NULL,
                Value TEXT,
                PRIMARY KEY (DriveId, ItemId, ColumnName)
            );

            CREATE TABLE IF NOT EXISTS UserPreferences (
                Key TEXT PRIMARY KEY,
                Value TEXT NOT NULL
            );

            CREATE TABLE IF NOT EXISTS Sites (
                SiteId TEXT PRIMARY KEY,
                SiteName TEXT NOT NULL DEFAULT '',
                SiteUrl TEXT NOT NULL DEFAULT '',
                DiscoveredAt TEXT NOT NULL DEFAULT (datetime('now')),
                UpdatedAt TEXT NOT NULL DEFAULT (datetime('now')),
                LastAccessedByUser TEXT DEFAULT '',
                LastAccessedAt TEXT
            );

            CREATE TABLE IF NOT EXISTS Settings (
                Key TEXT PRIMARY KEY,
                Value TEXT NOT NULL,
                Category INTEGER NOT NULL DEFAULT 0
            );
        ");

        // Drive-scoped indexes on the base tables; must run after the table DDL above.
        conn.Execute(@"
            CREATE INDEX IF NOT EXISTS IX_DriveItems_NameSize ON DriveItems (DriveId, IsFolder, Name, Size);
            CREATE INDEX IF NOT EXISTS IX_DriveItems_ParentId ON DriveItems (DriveId, ParentId);
            CREATE INDEX IF NOT EXISTS IX_DriveItems_IsFolder ON DriveItems (DriveId, IsFolder, ParentPath);
            CREATE INDEX IF NOT EXISTS IX_DriveItems_Hash ON DriveItems (DriveId, QuickXorHash) WHERE QuickXorHash IS NOT NULL;
            CREATE INDEX IF NOT EXISTS IX_DriveItems_ParentPath ON DriveItems (DriveId, ParentPath);
            CREATE INDEX IF NOT EXISTS IX_DriveItems_LastModified ON DriveItems (DriveId, IsFolder, LastModified);
            CREATE INDEX IF NOT EXISTS IX_IndexedScopes_Drive ON IndexedScopes (DriveId, IndexedAt);
            CREATE INDEX IF NOT EXISTS IX_Jobs_Drive ON Jobs (DriveId, StartedAt DESC);
            CREATE INDEX IF NOT EXISTS IX_DriveAnalytics_DriveLatest ON DriveAnalytics (DriveId, ComputedAt DESC);
            CREATE INDEX IF NOT EXISTS IX_IndexedScopesHistory_Drive ON IndexedScopesHistory (DriveId, IndexedAt DESC);
            -- IX_Jobs_CreatedByUserId is created by M0019 after the Jobs
            -- rebuild adds the CreatedByUserId column. Declaring it here in
            -- the pre-migration base DDL would fail against legacy Jobs
            -- tables that haven't yet been migrated to add the column.
            CREATE INDEX IF NOT EXISTS IX_Jobs_StartedAt ON Jobs (StartedAt DESC);
            CREATE INDEX IF NOT EXISTS IX_Jobs_Status ON Jobs (Status);
            CREATE INDEX IF NOT EXISTS IX_ReadinessScores_Drive ON ReadinessScores (DriveId, ScoredAt DESC);
            CREATE INDEX IF NOT EXISTS IX_ItemFieldValues_Column ON ItemFieldValues (DriveId, ColumnName);
        ");
    }

    /// <summary>
    /// One-time migration: converts legacy string enum values to integers for Jobs and TermsAcceptance.
    /// Idempotent — only converts rows where the JobType/Event column still contains text.
    /// </summary>
    private void MigrateEnumColumns(SqliteConnection conn)
    {
        var wasMigrated = false;

        // Legacy text → integer maps (same as Domain.Model.Enums but inline for migration safety)
        var jobTypeMap = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase)
        {
            ["scan"] = 0,       // JobType.Scan
            ["index-bg"] = 1,   // JobType.IndexBg
            ["analysis"] = 2,   // JobType.Analysis
            ["cleanup"] = 3,    // JobType.Cleanup
            ["export"] = 4,     // JobType.Export
            ["copy"] = 5,       // JobType.Copy
            ["metadata-scan"] = 6, // JobType.MetadataScan
            ["analysis-recovery"] = 7 // JobType.AnalysisRecovery
        };
        var statusMap = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase)
        {
            ["queued"] = 0,     // JobStatus.Queued
            ["running"] = 1,    // JobStatus.Running
            ["completed"] = 2,  // JobStatus.Completed
            ["failed"] = 3,     // JobStatus.Failed
            ["paused"] = 4,     // JobStatus.Paused
            ["cancelled"] = 5   // JobStatus.Cancelled
        };
        var eventMap = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase)
        {
            ["shown"] = 0,      // TermsEvent.Shown
            ["accepted"] = 1    // TermsEvent.Accepted
        };

        using var tx = conn.BeginTransaction();
        try
        {
            // Check if the Jobs table has text data
            var sampleJob = conn.ExecuteScalar<string?>(
                "SELECT JobType FROM Jobs LIMIT 1", transaction: tx);
            // The decision rests on one arbitrary row. A numeric first value skips the whole
            // table, while a text value converts every row. An empty table reads as null and is
            // skipped.
            if (sampleJob is not null && !int.TryParse(sampleJob, out _))
            {
                // Jobs table has text values — migrate
                var jobs = conn.Query<(string JobId, string JobType, string Status)>(
                    "SELECT JobId, JobType, Status FROM Jobs", transaction: tx).ToList();

                foreach (var job in jobs)
                {
                    // Matching ignores case, and unknown names map to 0 in both maps.
                    conn.Execute(@"UPDATE Jobs SET JobType = @Type, Status = @Status WHERE JobId = @JobId",
                        new
                        {
                            Type = jobTypeMap.GetValueOrDefault(job.JobType, 0),
                            Status = statusMap.GetValueOrDefault(job.Status, 0),
                            job.JobId
                        }, transaction: tx);
                }
                _logger.LogInformation("Migrated {Count} jobs to integer enum columns", jobs.Count);
                wasMigrated = true;
            }

            // Check if TermsAcceptance has Event column (old name) or EventType with text values
            var taCols = conn.Query<string>(
                "SELECT name FROM pragma_table_info('TermsAcceptance')", transaction: tx).ToList();

            // SQLite needs a non-null default to add a NOT NULL column to existing rows, and
            // DEFAULT 0 supplies it until the rows are updated below. The Event column stays in
            // place.
            if (taCols.Contains("Event") && !taCols.Contains("EventType"))
            {
                // Add EventType and convert the Event values into it
                conn.Execute(@"ALTER TABLE TermsAcceptance ADD COLUMN EventType INTEGER NOT NULL DEFAULT 0",
                    transaction: tx);
                var acceptances = conn.Query<(int Id, string Event)>(
                    "SELECT Id, Event FROM TermsAcceptance", transaction: tx).ToList();
                foreach (var a in acceptances)
                {
                    conn.Execute(@"UPDATE TermsAcceptance SET EventType = @EventType WHERE Id = @Id",
                        new { EventType = eventMap.GetValueOrDefault(a.Event, 0), a.Id }, transaction: tx);
                }
                _logger.LogInformation("Migrated {Count} terms acceptance records (Event → EventType)", acceptances.Count);
                wasMigrated = true;
            }
            else if (taCols.Contains("EventType"))
            {
                // Check if EventType has text values
                var sample = conn.ExecuteScalar<string?>(
                    "SELECT EventType FROM TermsAcceptance LIMIT 1", transaction: tx);
                // Numeric text such as "1" parses and is treated as already converted.
                if (sample is not null && !int.TryParse(sample, out _))
                {
                    var rows = conn.Query<(int Id, string EventType)>(
                        "SELECT Id, EventType FROM TermsAcceptance", transaction: tx).ToList();
                    foreach (var r in rows)
                    {
                        conn.Execute(@"UPDATE TermsAcceptance SET EventType = @EventType WHERE Id = @Id",
                            new { EventType = eventMap.GetValueOrDefault(r.EventType, 0), r.Id }, transaction: tx);
                    }
                    _logger.LogInformation("Migrated {Count} terms acceptance event types to integers", rows.Count);
                    wasMigrated = true;
                }
            }

            tx.Commit();

            if (wasMigrated)
                _logger.LogInformation("Enum column migration completed successfully");
        }
        catch (Exception ex)
        {
            tx.Rollback();
            _logger.LogError(ex, "Failed to migrate enum columns — data may still use TEXT format");
            // The rethrow stops schema set-up. InitializeForTenant then resets its fields and the
            // tenant stays uninitialised.
            throw; // Fatal — migration is needed for correct enum mapping
        }
    }

    /// <summary>
    /// One-time migration of the ExportHistory table into the Jobs table. Idempotent: the first
    /// successful run drops ExportHistory; subsequent startups see it absent and return immediately.
    ///
    /// Uses INSERT OR IGNORE so duplicate JobIds don't cause failures, and wraps the whole operation
    /// in a transaction so a failure rolls both the inserts AND the DROP back atomically.
    /// </summary>
    private void MigrateExportHistory(SqliteConnection conn)
    {
        // If ExportHistory doesn't exist, there is nothing to migrate.
        var exportHistoryExists = conn.ExecuteScalar<int>(
            "SELECT COUNT(*) FROM sqlite_master WHERE type='table' AND name='ExportHistory'") > 0;
        // The table is gone once a previous run has committed, because the DROP commits with the
        // inserts.
        if (!exportHistoryExists) return;

        using var tx = conn.BeginTransaction();
        try
        {
            var legacyStatusMap = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase)
            {
                ["running"] = 1, ["completed"] = 2, ["failed"] = 3, ["paused"] = 4, ["cancelled"] = 5
            };

            // Insert placeholder Libraries rows for referenced DriveIds so the FK holds.
            var nowSeed = DateTime.UtcNow.ToString("o");
            // Placeholder libraries have empty SiteId, ListId and LibraryName. DriveIds already in
            // Libraries are left as they are.
            conn.Execute(@"
                INSERT OR IGNORE INTO Libraries (DriveId, SiteId, ListId, LibraryName, DiscoveredAt, UpdatedAt)
                SELECT DISTINCT DriveId, '', '', '', @Now, @Now
                FROM ExportHistory
                WHERE DriveId NOT IN (SELECT DriveId FROM Libraries)", new { Now = nowSeed }, transaction: tx);

            // Read all rows, normalize status strings to integer values in
            // memory, and insert via Dapper parameter binding.
            var rows = conn.Query<dynamic>("SELECT * FROM ExportHistory", transaction: tx).ToList();
            foreach (var row in rows)
            {
                // A null status counts as "completed". Numeric text passes through, and an unknown
                // name also becomes 2.
                var statusStr = ((object?)row.Status)?.ToString() ?? "completed";
                int statusInt = int.TryParse(statusStr, out var parsed)
                    ? parsed
                    : legacyStatusMap.GetValueOrDefault(statusStr, 2); // default Completed

                // JobType 4 matches "export" in MigrateEnumColumns, and ItemCount is stored in
                // Progress. INSERT OR IGNORE keeps an existing Jobs row with the same JobId, and
                // that ExportHistory row is then dropped without being copied.
                conn.Execute(@"
                    INSERT OR IGNORE INTO Jobs (JobId, JobType, DriveId, Status, Progress, ProgressMessage, StartedAt,
                        CompletedAt, ErrorMessage, CheckpointJson, RequestJson, FilePath, FileName, ScopePath, Silent)
                    VALUES (@JobId, @JobType, @DriveId, @Status, @Progress, '', @StartedAt,
                        @CompletedAt, @ErrorMessage, @CheckpointJson, @RequestJson, @FilePath, @FileName, @ScopePath, 0)",
                    new
                    {
                        JobId = (string)row.ExportId,
                        JobType = 4,  // export
                        DriveId = (string)row.DriveId,
                        Status = statusInt,
                        Progress = (int)(row.ItemCount ?? 0),
                        StartedAt = (string)row.StartedAt,
                        CompletedAt = (string?)row.CompletedAt,
                        ErrorMessage = (string?)row.ErrorMessage,
                        CheckpointJson = (string?)row.CheckpointJson,
                        RequestJson = (string?)row.RequestJson,
                        FilePath = (string?)row.FilePath,
                        FileName = (string?)row.FileName,
                        ScopePath = (string?)row.ScopePath ?? ""
                    }, transaction: tx);
            }

            // Drop the migrated source table.
            conn.Execute("DROP TABLE ExportHistory", transaction: tx);
            tx.Commit();
            _logger.LogInformation("Migrated {Count} ExportHistory records to Jobs table", rows.Count);
        }
        catch (Exception ex)
        {
            // Rolling back also removes the placeholder Libraries rows inserted above.
            tx.Rollback();
            // Migration failure is non-fatal — old table preserved, retried next startup.
            _logger.LogError(ex, "Failed to migrate ExportHistory — table preserved");
        }
    }

    /// <summary>Seeds default settings only if missing (INSERT OR IGNORE). Safe to run repeatedly.</summary>
    private void SeedDefaultSettings(SqliteConnection conn)
    {
        // Only missing keys are seeded, so values a user has changed survive every startup.
        foreach (var (key, value) in DefaultSettings)
        {
            conn.Execute(
                "INSERT OR IGNORE INTO Settings (Key, Value) VALUES (@Key, @Value)",
                new { Key = key, Value = value });
        }
    }

    /// <summary>
    /// BLOCK 2 — applies the pending versioned migrations found in this assembly, each in its own
    /// transaction with a history record. When upgrading an existing schema, a pre-migration backup
    /// is taken first; old backups are pruned afterwards.
    /// </summary>
    private void RunMigrations(SqliteConnection conn)
    {
        var migrations = MigrationRegistry.FromAssembly(typeof(DbConnectionFactory).Assembly);
        // With no migrations at all, backup pruning is skipped too.
        if (migrations.AllMigrations.Count == 0) return;

        var historyRepo = new MigrationHistoryRepository(NullLogger<MigrationHistoryRepository>.Instance);
        historyRepo.EnsureTablesExistAsync(conn).GetAwaiter().GetResult();

        var currentVersion = historyRepo.GetCurrentSchemaVersionAsync(conn).GetAwaiter().GetResult();
        // Only versions above the recorded one run. A version at or below it is treated as
        // applied.
        var pending = migrations.AllMigrations.Where(m => m.Version > currentVersion).ToList();

        if (pending.Count == 0)
        {
            // keep: 0 removes every backup matching the pattern, including any left from an
            // earlier run.
            PruneOldMigrationBackups(Path.GetDirectoryName(conn.DataSource),
                keep: 0);
            return;
        }

        _logger.LogInformation(
            "Schema at v{Current}, applying {Count} pending migration(s) up to v{Target}",
            currentVersion, pending.Count, pending[^1].Version);

        // A recorded version of 0 takes no backup.
        if (currentVersion > 0)
        {
            try
            {
                var backup = new DatabaseBackupService(
                    new MigrationOptions(),
                    NullLogger<DatabaseBackupService>.Instance);
                var backupPath = backup.CreateBackupAsync(conn, currentVersion).GetAwaiter().GetResult();
                _logger.LogInformation("Pre-migration backup created: {BackupPath}", backupPath);
            }
            catch (Exception ex)
            {
                // A failed backup does not stop the upgrade.
                _logger.LogWarning(ex, "Pre-migration backup failed; proceeding with migration without a backup");
            }
        }

        foreach (var migration in pending)
        {
            _logger.LogInformation("Applying migration v{Version}: {Description}", migration.Version, migration.Description);

            // Each migration gets its own transaction. A failure rolls back only that migration,
            // earlier ones stay committed with their version, and the next startup resumes from
            // the failed one.
            using var tx = conn.BeginTransaction();
            try
            {
                var ctx = new MigrationContext(conn, tx, _logger);
                var step = new MigrationStep(migration, MigrationDirection.Up, currentVersion, migration.Version);
                // The start record, the migration, the success record and the new version commit
                // together, so history and schema cannot disagree.
                var historyId = historyRepo.RecordStartAsync(conn, tx, step).GetAwaiter().GetResult();
                migration.UpAsync(ctx).GetAwaiter().GetResult();
                historyRepo.RecordSuccessAsync(conn, tx, historyId).GetAwaiter().GetResult();
                historyRepo.SetCurrentSchemaVersionAsync(conn, tx, migration.Version).GetAwaiter().GetResult();
                tx.Commit();
                // currentVersion advances only after the commit, so the next step records this
                // version as its starting point.
                currentVersion = migration.Version;
                _logger.LogInformation("Migration v{Version} applied successfully", migration.Version);
            }
            catch (Exception ex)
            {
                tx.Rollback();
                _logger.LogError(ex, "Migration v{Version} failed: {Description}", migration.Version, migration.Description);
                // The rethrow makes initialisation fail, and the remaining migrations are not
                // tried.
                throw;
            }
        }

        // With keep 0 this also deletes the backup taken above, once every pending migration has
        // committed.
        PruneOldMigrationBackups(Path.GetDirectoryName(conn.DataSource), keep: 0);
    }

    /// <summary>
    /// Prune stale pre-migration backup sidecars from the tenant DB folder. <paramref name="keep"/>
    /// is always 0 — migration backups only exist to allow manual recovery from a broken migration,
    /// and a broken migration is detected immediately on the next startup; there is no deferred-
    /// discovery window that makes past backups useful. The "pruned" log line is the visibility
    /// layer for this hygiene (B-BUG-F-006).
    /// </summary>
    private void PruneOldMigrationBackups(string? backupDir, int keep)
    {
        if (string.IsNullOrEmpty(backupDir) || !Directory.Exists(backupDir)) return;

        try
        {
            // Only files matching this name pattern are removed, and nothing else in the tenant
            // folder is touched. With keep 0 the sort order has no effect.
            var backups = Directory.GetFiles(backupDir, "fenneria-db-backup-*.db")
                .OrderByDescending(f => f, StringComparer.Ordinal)
                .Skip(keep)
                .ToList();

            foreach (var backup in backups)
            {
                // A file that cannot be deleted is skipped and pruning continues with the rest.
                try { File.Delete(backup); }
                catch (Exception ex)
                {
                    _logger.LogDebug(ex, "Could not prune old backup {Path}", backup);
                }
            }

            if (backups.Count > 0)
                _logger.LogInformation("Pruned {Count} old migration backup(s)", backups.Count);
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Backup pruning failed (non-fatal)");
        }
    }

    /// <summary>Write executor item — action plus optional completion source for ExecuteWriteAsync.</summary>
    private sealed record WriteOp(Action<SqliteConnection> Action, TaskCompletionSource<bool>? Completion = null);

    /// <summary>
    /// Snapshot of the LicenseState row pulled out of a tenant DB during the
    /// Q49 cross-tenant enforcement migration. Selected newest-by-ActivatedAt
    /// then written into installation.db.
    /// </summary>
    private sealed class LicenseStateRow
    {
        /// <summary>
        /// Property names must match the LicenseState column names. Dapper maps the SELECT by name
        /// and binds the INSERT parameters from the same names. Id is not carried, and the insert
        /// writes 1.
        /// </summary>
        public string? LicenseKey { get; set; }
        public string? InstanceId { get; set; }
        public int Tier { get; set; }
        public int Status { get; set; }
        public string? ExpiresAt { get; set; }
        public string? LastValidated { get; set; }
        public string? GraceDeadline { get; set; }
        public string? CustomerEmail { get; set; }
        public string? CustomerName { get; set; }
        public string? ActivatedAt { get; set; }
        public string? MetadataJson { get; set; }
    }
}
