using FenneRia.Models;
namespace FenneRia.Services.Services.Orchestration;
    /// <summary>
    /// Per-job worker contract. Submitter methods do input/form validation
    /// (e.g. blank dates -> helpful message) and then construct a typed job whose
    /// <see cref="ToRequestJson"/> serializes back through the matching
    /// <see cref="JobRequestCodec"/> record.
    /// </summary>
    public interface IJob
    {
        /// <summary>
        /// Jobs are identified by type for request serialization and dispatch.
        /// </summary>
        JobType Type { get; }
        /// <summary>
        /// Non-null only for jobs that operate on a drive and must be
        /// globally serialized against another drive job on the same drive. System
        /// (tenant-wide) jobs return null; off-drive per-user operations report a
        /// synthetic <c>off-drive:{verb}</c> id instead.
        /// </summary>
        string? DriveId { get; }
        /// <summary>
        /// Workers that print per-file progress to the UI log inline
        /// return true when queued via <see cref="JobOrchestrator.SubmitAsync"/> (stay
        /// queued, silent) but false when queued via
        /// <see cref="JobOrchestrator.EnqueueBackgroundWork"/> (run right away, log to
        /// the UI) -- same code either way, caller decides visibility (spec Part D).
        /// </summary>
        bool Silent { get; }
        /// <summary>
        /// Which progress shape this job's work executor
        /// reports (<see cref="IJobContext.Report"/>) -- mirrors <see cref="OperationKind"/>
        /// for the job half of the rail (migration/export vs. classification vs.
        /// backup/restore).
        /// </summary>
        JobProgressKind ProgressType { get; }
        /// <summary>
        /// Must round-trip through the matching JobRequestCodec record, since the submitted job is
        /// rebuilt from this JSON.
        /// </summary>
        string ToRequestJson();
        /// <summary>
        /// Cancellation observed here comes from the user's Cancel; graceful shutdown does not trip
        /// the context token.
        /// </summary>
        Task ExecuteAsync(IJobContext ctx, CancellationToken ct);
        /// <summary>
        /// Filename used when the job packages (or restores) an on-disk transfer package —
        /// backup and restore both produce/consume a single <c>.mpbackup</c> file. Null when
        /// the job's payload isn't a single file.
        /// </summary>
        public string? FileName => null;
        /// <summary>
        /// Lets the orchestrator reject a duplicate submission (same tenant + job/package
        /// type + target) already in flight and return its id instead (spec Part C). Null
        /// for operations that aren't worth deduping.
        /// </summary>
        public string? DedupKey => null;
    }
    /// <summary>
    /// Worker-side handle for reporting live progress on its job row. Job workers
    /// live here in Services, so the context is an
    /// interface -- FenneRia.App supplies the concrete implementation -- keeping the
    /// layering one-way (App → Services → Persistence → Common).
    /// </summary>
    public interface IJobContext
    {
        /// <summary>
        /// Identifies the job row that progress and item outcomes are written against.
        /// </summary>
        string JobId { get; }
        /// <summary>Cancellation token for this job's execution -- tripped only by an explicit user Cancel from the UI (the "Cancel" toast button), never by graceful shutdown. See <see cref="JobOrchestrator.GetExecutionToken"/>.</summary>
        CancellationToken Token { get; }
        /// <summary>Per-item checkpoint carried over from the most recent attempt of this job, or null on a fresh run.</summary>
        string? ResumeCheckpointJson { get; }
        /// <summary>
        /// The progress shape passed here should match the job's ProgressType.
        /// </summary>
        void Report(JobProgress progress);
        /// <summary>Records a per-item result outcome (Succeeded / Failed / Skipped) for the durable, queryable detail table (<see cref="IJobDetailRepository"/>). Default no-op.</summary>
        void ReportItemFailure(JobDetailItemStatus status, string itemKey, string itemName, string? error) { }
        /// <summary>Attaches the small per-item outcome blob (<see cref="OperationItemDetail"/> JSON) stored once per job (<see cref="IJobDetailRepository.SetDetailPayload"/>) — no-op by default.</summary>
        void SetDetailPayload(string detailJson) { }
        /// <summary>Reads back the detail payload set for this job. Default null so existing/test implementers don't have to change.</summary>
        string? GetDetailPayload() => null;
    }
