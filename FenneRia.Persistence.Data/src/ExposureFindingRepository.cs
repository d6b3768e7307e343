/*
 * Stores exposure findings and their evidence rows in SQLite through Dapper, and rebuilds them
 * into ExposureFinding objects on read. Writes run inside _db.ExecuteWrite with an explicit
 * transaction, so a finding and its evidence, a whole drive reconcile, or a triage change with its
 * audit row commit or roll back together. ReconcileForDrive matches a scan's findings to the
 * drive's stored rows by (RuleId, ItemId, PermissionId), updates or inserts them, and marks
 * unmatched rows Stale. Reads load finding rows first, then fetch their evidence and join the two
 * in Assemble. GUIDs are stored as strings, enums as integers, and timestamps as round-trip "o"
 * strings that ParseUtc reads back.
 */
using System.Data;
using System.Globalization;
using System.Text;
using Dapper;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;
using FenneRia.Common.Models.Protect;

namespace FenneRia.Persistence.Data;

/// <summary>
/// Persists Protect exposure findings + evidence, reconciles a scan's findings
/// against the existing set, and audits triage actions.
///
/// <para><b>Enumeration columns.</b> Enums are stored as their integer values;
/// the <c>RemediationSupport</c> column is read back as <c>RemediationSupportCode</c>.</para>
/// </summary>
public sealed class ExposureFindingRepository : IExposureFindingRepository
{
    private readonly DbConnectionFactory _db;
    private readonly ILogger<ExposureFindingRepository>? _logger;

    /// <summary>
    /// Shared by Query and GetById, which append their own FROM and WHERE clauses; every selected
    /// name must match a FindingRow property for Dapper to map it.
    /// </summary>
    private const string SelectColumns = """

        SELECT Id, ScanRunId, RuleId, Severity, Status, Title, Explanation, Score,
               Reliability, RemediationSupport AS RemediationSupportCode, SiteId, DriveId, ItemId,
               PermissionId, FirstObservedAt, LastObservedAt, LimitationText, Owner
        """;

    public ExposureFindingRepository(DbConnectionFactory db, ILogger<ExposureFindingRepository>? logger = null)
    {
        _db = db;
        _logger = logger;
    }

    public void Insert(ExposureFinding f)
    {
        _db.ExecuteWrite(conn =>
        {
            // Disposing the transaction without reaching Commit rolls it back, so an exception in
            // either insert leaves no half-written finding.
            using var tx = conn.BeginTransaction();
            InsertWithinTx(conn, tx, f);
            tx.Commit();
        });
    }

    /// <summary>Insert the finding + its denormalised evidence on an existing tx.</summary>
    private static void InsertWithinTx(SqliteConnection conn, SqliteTransaction tx, ExposureFinding f)
    {
        conn.Execute("""
            INSERT INTO ExposureFindings
                (Id, ScanRunId, RuleId, Severity, Status, Title, Explanation, Score,
                 Reliability, RemediationSupport, SiteId, DriveId, ItemId, PermissionId,
                 FirstObservedAt, LastObservedAt, LimitationText, Owner)
            VALUES
                (@Id, @ScanRunId, @RuleId, @Severity, @Status, @Title, @Explanation, @Score,
                 @Reliability, @RemediationSupport, @SiteId, @DriveId, @ItemId, @PermissionId,
                 @FirstObservedAt, @LastObservedAt, @LimitationText, @Owner);
            """,
            new
            {
                Id = f.Id.ToString(), ScanRunId = f.ScanRunId.ToString(), f.RuleId,
                Severity = (int)f.Severity, Status = (int)f.Status, f.Title, f.Explanation, f.Score,
                Reliability = (int)f.Reliability,
                RemediationSupport = (int)f.RemediationSupport,
                f.SiteId, f.DriveId, f.ItemId, f.PermissionId,
                FirstObservedAt = f.FirstObservedAt.ToString("o"), LastObservedAt = f.LastObservedAt.ToString("o"),
                f.LimitationText, f.Owner
            }, tx);

        // Evidence rows are keyed by the same string form of the Id that the finding row uses, so
        // later lookups by FindingId match.
        InsertEvidenceWithinTx(conn, tx, f.Id.ToString(), f.EvidenceRefs);
    }

    private static void InsertEvidenceWithinTx(
        SqliteConnection conn, SqliteTransaction tx, string findingId, IReadOnlyList<ApiEvidenceRef> evidence)
    {
        // An empty list inserts nothing, and duplicate refs are each written as separate rows.
        foreach (var ev in evidence)
        {
            conn.Execute("""
                INSERT INTO ApiEvidence
                    (FindingId, SourceSystem, EndpointClass, ObservedAt, Reliability, RawDetail)
                VALUES
                    (@FindingId, @SourceSystem, @EndpointClass, @ObservedAt, @Reliability, @RawDetail);
                """,
                new
                {
                    FindingId = findingId, ev.SourceSystem, ev.EndpointClass,
                    ObservedAt = ev.ObservedAt.ToString("o"),
                    Reliability = (int)ev.Reliability,
                    RawDetail = ev.RawDetail
                }, tx);
        }
    }

    public ExposureReconcileResult ReconcileForDrive(
        string driveId, Guid scanRunId, DateTimeOffset observedAt, IReadOnlyList<ExposureFinding> fresh)
    {
        int inserted = 0;
        int updated = 0;
        int staled = 0;
        // Computed once, so every row changed in one reconcile gets the same UpdatedAt.
        var now = DateTimeOffset.UtcNow.ToString("o");
        var observedIso = observedAt.ToString("o");
        var scanRun = scanRunId.ToString();

        _db.ExecuteWrite(conn =>
        {
            using var tx = conn.BeginTransaction();

            // Loads rows of every status, so a fresh finding matching a Dismissed or Remediated
            // row updates that row in place rather than inserting a new one.
            var existing = conn.Query<ExistingRow>(
                "SELECT Id, RuleId, ItemId, PermissionId, Status FROM ExposureFindings WHERE DriveId = @DriveId;",
                new { DriveId = driveId }, tx).ToList();

            // If two stored rows share an identity, the later one wins here; the other is never
            // touched and goes down the Stale path below. Null ItemId or PermissionId values
            // compare equal in the tuple.
            var byIdentity = new Dictionary<(string RuleId, string? ItemId, string? PermissionId), ExistingRow>();
            foreach (var e in existing)
                byIdentity[(e.RuleId, e.ItemId, e.PermissionId)] = e;

            var touchedIds = new HashSet<string>(StringComparer.Ordinal);

            foreach (var f in fresh)
            {
                // The dictionary is not updated on insert, so two fresh findings with the same new
                // identity are both inserted. Two that match one stored row both update it, the
                // last one wins, and updated counts both.
                if (byIdentity.TryGetValue((f.RuleId, f.ItemId, f.PermissionId), out var existingRow))
                {
                    // In the UPDATE below, MAX compares the stored text, which orders correctly
                    // when both timestamps carry the same offset. Status changes only from Stale
                    // to Open; any other status, including triage outcomes, is kept.
                    touchedIds.Add(existingRow.Id);
                    // A once-stale finding that is observed again is Open once more.
                    conn.Execute("""
                        UPDATE ExposureFindings
                           SET ScanRunId=@ScanRunId, Severity=@Severity, Title=@Title, Explanation=@Explanation,
                               Score=@Score, Reliability=@Reliability, RemediationSupport=@RemediationSupport,
                               LastObservedAt=MAX(LastObservedAt, @LastObservedAt),
                               Status=CASE WHEN Status=@StaleStatus THEN @OpenStatus ELSE Status END,
                               LimitationText=@LimitationText, UpdatedAt=@Now
                         WHERE Id=@Id;
                        """,
                        new
                        {
                            Id = existingRow.Id, ScanRunId = scanRun, Severity = (int)f.Severity, f.Title, f.Explanation,
                            f.Score, Reliability = (int)f.Reliability,
                            RemediationSupport = (int)f.RemediationSupport,
                            LastObservedAt = observedIso, f.LimitationText, Now = now,
                            StaleStatus = (int)FindingStatus.Stale, OpenStatus = (int)FindingStatus.Open
                        }, tx);
                    // Evidence is per-observation: replace this finding's evidence.
                    conn.Execute("DELETE FROM ApiEvidence WHERE FindingId=@Id;", new { Id = existingRow.Id }, tx);
                    // The replacement evidence comes from the fresh finding, so after this the row
                    // holds only the latest observation's refs.
                    InsertEvidenceWithinTx(conn, tx, existingRow.Id, f.EvidenceRefs);
                    updated++;
                }
                else
                {
                    // A new finding keeps its own Id, ScanRunId and observation times; the
                    // scanRunId and observedAt arguments are used only on the update path.
                    InsertWithinTx(conn, tx, f);
                    inserted++;
                }
            }

            // Anything the drive had that this scan did not observe → Stale, unless already resolved or stale.
            foreach (var e in existing)
            {
                if (touchedIds.Contains(e.Id)) continue;
                // Example: stored A (Open), B (Open), C (Dismissed); the scan matches only A. A
                // counts as updated, B becomes Stale with staled = 1, and C stays Dismissed.
                if (IsResolved((FindingStatus)e.Status)) continue;
                conn.Execute("UPDATE ExposureFindings SET Status=@Stale, UpdatedAt=@Now WHERE Id=@Id;",
                    new { Stale = (int)FindingStatus.Stale, Now = now, e.Id }, tx);
                staled++;
            }

            tx.Commit();
        });

        // The counts are returned only after Commit; if ExecuteWrite throws, none are reported.
        return new ExposureReconcileResult(inserted, updated, staled);
    }

    /// <summary>A triaged-away or already-stale finding is not demoted to Stale by a later scan.</summary>
    private static bool IsResolved(FindingStatus s) =>
        s is FindingStatus.AcceptedRisk or FindingStatus.Remediated or FindingStatus.Dismissed or FindingStatus.Stale;

    /// <summary>
    /// Filters left null are dropped from the SQL. Their parameters are still passed, as null, but
    /// are unused.
    /// </summary>
    public IReadOnlyList<ExposureFinding> Query(
        FindingStatus? status = null, FindingSeverity? severity = null, string? siteId = null)
    {
        using var conn = _db.Open();

        // "WHERE 1=1" lets every optional filter be appended uniformly as " AND …".
        var sql = new StringBuilder(SelectColumns).Append(" FROM ExposureFindings WHERE 1=1");
        if (status.HasValue) sql.Append(" AND Status = @Status");
        if (severity.HasValue) sql.Append(" AND Severity = @Severity");
        if (siteId is not null) sql.Append(" AND SiteId = @SiteId");
        // FirstObservedAt is sorted as stored text, which breaks ties between equal scores.
        sql.Append(" ORDER BY Score DESC, FirstObservedAt DESC;");

        var rows = conn.Query<FindingRow>(sql.ToString(),
            new { Status = (int?)status, Severity = (int?)severity, SiteId = siteId }).ToList();
        // Returning here skips the evidence query, which would otherwise run with an empty IN
        // list.
        if (rows.Count == 0) return Array.Empty<ExposureFinding>();

        var ids = rows.Select(r => r.Id).ToList();
        // Dapper expands the Ids list into one parameter per element.
        var evidence = conn.Query<EvidenceRow>("""
            SELECT FindingId, SourceSystem, EndpointClass, ObservedAt, Reliability, RawDetail
              FROM ApiEvidence WHERE FindingId IN @Ids;
            """, new { Ids = ids }).ToList();

        return Assemble(rows, evidence);
    }

    public ExposureFinding? GetById(Guid id)
    {
        using var conn = _db.Open();
        // Dapper's QuerySingleOrDefault returns null for no row and throws if more than one row
        // has this Id.
        var row = conn.QuerySingleOrDefault<FindingRow>($"""
            {SelectColumns} FROM ExposureFindings WHERE Id = @Id;
            """, new { Id = id.ToString() });
        if (row is null) return null;
        var evidence = conn.Query<EvidenceRow>("""
            SELECT FindingId, SourceSystem, EndpointClass, ObservedAt, Reliability, RawDetail
              FROM ApiEvidence WHERE FindingId = @Id;
            """, new { Id = id.ToString() }).ToList();
        // Assemble yields exactly one finding for the single row, so index 0 always exists.
        return Assemble(new List<FindingRow> { row }, evidence)[0];
    }

    /// <summary>
    /// Counts findings on the drive first observed before the cutoff whose status is anything other
    /// than Remediated, Dismissed or Stale, so Open and AcceptedRisk both count. The cutoff is
    /// compared against the stored text.
    /// </summary>
    public int CountActiveStaleByDrive(string driveId, DateTimeOffset olderThanUtc)
    {
        using var conn = _db.Open();
        return conn.ExecuteScalar<int>("""
            SELECT COUNT(*) FROM ExposureFindings
             WHERE DriveId = @DriveId
               AND FirstObservedAt < @Cutoff
               AND Status NOT IN (@Remediated, @Dismissed, @Stale);
            """, new
        {
            DriveId = driveId, Cutoff = olderThanUtc.ToString("o"),
            Remediated = (int)FindingStatus.Remediated,
            Dismissed = (int)FindingStatus.Dismissed,
            Stale = (int)FindingStatus.Stale
        });
    }

    /// <summary>
    /// Status and owner change only as the caller requests. applyOwner tells "set the owner to
    /// newOwner, even null" apart from "leave the owner alone". The audit row records the change in
    /// the same transaction.
    /// </summary>
    public FindingAuditEvent RecordAudit(
        Guid findingId, FindingAuditEventType eventType,
        FindingStatus? newStatus, string? newOwner, bool applyOwner,
        string? note, string? actor, DateTimeOffset at)
    {
        var id = findingId.ToString();
        var occurredIso = at.ToString("o");
        var now = DateTimeOffset.UtcNow.ToString("o");
        long eventId = 0;
        FindingStatus? fromStatus = null;

        _db.ExecuteWrite(conn =>
        {
            using var tx = conn.BeginTransaction();

            var current = conn.QuerySingleOrDefault<int?>(
                "SELECT Status FROM ExposureFindings WHERE Id=@Id;", new { Id = id }, tx);
            // Throwing inside the transaction rolls it back, so a missing finding gets no audit
            // row and no update.
            if (current is null)
                throw new InvalidOperationException($"ExposureFinding '{id}' not found — cannot record audit event.");

            if (newStatus.HasValue)
            {
                // FromStatus is recorded only when a status change is requested; an owner-only or
                // note-only event stores null for both statuses.
                fromStatus = (FindingStatus)current.Value;
                conn.Execute("UPDATE ExposureFindings SET Status=@Status, UpdatedAt=@Now WHERE Id=@Id;",
                    new { Status = (int)newStatus.Value, Now = now, Id = id }, tx);
            }

            // Runs independently of the status update; when both apply, UpdatedAt is written twice
            // with the same value.
            if (applyOwner)
                conn.Execute("UPDATE ExposureFindings SET Owner=@Owner, UpdatedAt=@Now WHERE Id=@Id;",
                    new { Owner = newOwner, Now = now, Id = id }, tx);

            // last_insert_rowid() runs in the same command and connection, so it returns this
            // audit row's Id.
            eventId = conn.ExecuteScalar<long>("""
                INSERT INTO FindingAuditEvents
                    (FindingId, EventType, FromStatus, ToStatus, Owner, Note, Actor, OccurredAtUtc, CreatedAt)
                VALUES
                    (@FindingId, @EventType, @FromStatus, @ToStatus, @Owner, @Note, @Actor, @OccurredAtUtc, @CreatedAt);
                SELECT last_insert_rowid();
                """,
                new
                {
                    FindingId = id, EventType = (int)eventType,
                    FromStatus = fromStatus is { } fs ? (int?)fs : null,
                    ToStatus = newStatus is { } ts ? (int?)ts : null,
                    Owner = applyOwner ? newOwner : null, Note = note, Actor = actor,
                    OccurredAtUtc = occurredIso, CreatedAt = now
                }, tx);

            tx.Commit();
        });

        // Built from the arguments rather than re-read, so `at` keeps its original offset and
        // precision instead of the stored string form.
        return new FindingAuditEvent(
            eventId, findingId, eventType, fromStatus, newStatus,
            applyOwner ? newOwner : null, note, actor, at);
    }

    public IReadOnlyList<FindingAuditEvent> GetAuditEvents(Guid findingId)
    {
        using var conn = _db.Open();
        var rows = conn.Query<AuditRow>("""
            SELECT Id, FindingId, EventType, FromStatus, ToStatus, Owner, Note, Actor, OccurredAtUtc
              FROM FindingAuditEvents WHERE FindingId=@Id
             ORDER BY Id DESC;
            """, new { Id = findingId.ToString() }).ToList();

        // Newest first, since Id grows with each insert.
        return rows.Select(r => r.ToEvent()).ToList();
    }

    /// <summary>
    /// Evidence is grouped by FindingId. A row with no evidence gets an empty list, and the output
    /// keeps the order of rows.
    /// </summary>
    private static List<ExposureFinding> Assemble(List<FindingRow> rows, List<EvidenceRow> evidence)
    {
        var byFinding = evidence.GroupBy(e => e.FindingId)
            .ToDictionary(g => g.Key, g => (IReadOnlyList<ApiEvidenceRef>)g.Select(e => e.ToRef()).ToList());
        return rows.Select(r => r.ToFinding(byFinding.TryGetValue(r.Id, out var ev) ? ev : Array.Empty<ApiEvidenceRef>()))
                   .ToList();
    }

    /// <summary>
    /// RoundtripKind keeps the offset written in the "o" string instead of converting to local
    /// time.
    /// </summary>
    private static DateTimeOffset ParseUtc(string s) =>
        DateTimeOffset.Parse(s, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);

    // ── flat row shapes ───────────────────────────────────────────────

    private sealed class ExistingRow
    {
        /// <summary>
        /// Holds only the identity columns and Status that reconcile needs, not a full finding.
        /// </summary>
        public string Id { get; set; } = "";
        public string RuleId { get; set; } = "";
        public string? ItemId { get; set; }
        public string? PermissionId { get; set; }
        public int Status { get; set; }
    }

    private sealed class FindingRow
    {
        public string Id { get; set; } = "";
        public string ScanRunId { get; set; } = "";
        public string RuleId { get; set; } = "";
        public int Severity { get; set; }
        public int Status { get; set; }
        public string Title { get; set; } = "";
        public string Explanation { get; set; } = "";
        public int Score { get; set; }
        public int Reliability { get; set; }
        /// <summary>
        /// Named after the SQL alias in SelectColumns, not the table column.
        /// </summary>
        public int RemediationSupportCode { get; set; }
        public string? SiteId { get; set; }
        public string? DriveId { get; set; }
        public string? ItemId { get; set; }
        public string? PermissionId { get; set; }
        public string FirstObservedAt { get; set; } = "";
        public string LastObservedAt { get; set; } = "";
        public string? LimitationText { get; set; }
        public string? Owner { get; set; }

        /// <summary>
        /// Integer columns are cast straight to enums without range checks, and Guid.Parse throws
        /// if a stored Id is not a GUID string.
        /// </summary>
        public ExposureFinding ToFinding(IReadOnlyList<ApiEvidenceRef> evidence) =>
            ExposureFinding.Hydrate(
                id: Guid.Parse(Id),
                scanRunId: Guid.Parse(ScanRunId),
                ruleId: RuleId,
                severity: (FindingSeverity)Severity,
                status: (FindingStatus)Status,
                title: Title,
                explanation: Explanation,
                score: Score,
                reliability: (EvidenceReliability)Reliability,
                remediationSupport: (RemediationSupport)RemediationSupportCode,
                evidence: evidence,
                firstObservedAt: ParseUtc(FirstObservedAt),
                lastObservedAt: ParseUtc(LastObservedAt),
                limitationText: LimitationText,
                siteId: SiteId,
                driveId: DriveId,
                itemId: ItemId,
                permissionId: PermissionId,
                owner: Owner);
    }

    private sealed class EvidenceRow
    {
        public string FindingId { get; set; } = "";
        public string SourceSystem { get; set; } = "";
        public string EndpointClass { get; set; } = "";
        public string ObservedAt { get; set; } = "";
        public int Reliability { get; set; }
        public string? RawDetail { get; set; }

        /// <summary>
        /// Evidence rows carry no Id of their own; the FindingId is used only for grouping in
        /// Assemble.
        /// </summary>
        public ApiEvidenceRef ToRef() =>
            new(SourceSystem, EndpointClass, ParseUtc(ObservedAt),
                (EvidenceReliability)Reliability, RawDetail);
    }

    private sealed class AuditRow
    {
        public long Id { get; set; }
        public string FindingId { get; set; } = "";
        public int EventType { get; set; }
        public int? FromStatus { get; set; }
        public int? ToStatus { get; set; }
        public string? Owner { get; set; }
        public string? Note { get; set; }
        public string? Actor { get; set; }
        public string OccurredAtUtc { get; set; } = "";

        /// <summary>
        /// Null FromStatus or ToStatus stays null rather than becoming an enum default.
        /// </summary>
        public FindingAuditEvent ToEvent() =>
            new(Id, Guid.Parse(FindingId), (FindingAuditEventType)EventType,
                FromStatus is { } fs ? (FindingStatus)fs : null,
                ToStatus is { } ts ? (FindingStatus)ts : null,
                Owner, Note, Actor, ParseUtc(OccurredAtUtc));
    }
}
