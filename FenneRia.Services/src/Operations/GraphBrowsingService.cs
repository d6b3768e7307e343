using System.Collections.Concurrent;
using System.Globalization;
using System.Net;
using System.Net.Http.Headers;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Threading.Channels;
using FenneRia.Diagnostics;
using System.Diagnostics;
using FenneRia.Integration.Graph;
using Microsoft.Graph;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using FenneRia.Integration.Graph.Auth;
using FenneRia.Models;
using FenneRia.Persistence.Data;
using DriveItem = Microsoft.Graph.Models.DriveItem;

namespace FenneRia.Services.Services.Operations;

public class GraphBrowsingService : IGraphBrowsingService
{
    private readonly IGraphClientFactory _graphClientFactory;
    private readonly IGraphAccessTokenProvider _tokenProvider;
    private readonly ILogger<GraphBrowsingService> _logger;
    private readonly PerformanceOptions _perf;
    /// <summary>
    /// Optional live-reloadable provider (spec-36 W2.2). When wired (DI), every use-site reads
    /// the latest <see cref="PerformanceOptionsProvider.Current"/> snapshot so an in-app settings
    /// edit takes effect on the next operation without a restart. Null in unit tests, which fall
    /// back to the construction-time <see cref="_perf"/>.
    /// </summary>
    private readonly IPerformanceOptionsProvider? _perfProvider;

    /// <summary>Live snapshot: provider Current when wired, else the construction-time value.</summary>
    private PerformanceOptions Live => _perfProvider?.Current ?? _perf;
    private readonly HttpClient _bulkHttpClient;
    private readonly HttpClient _browseHttpClient;
    /// <summary>
    /// At most 3 bulk requests can hold a slot at once.
    /// </summary>
    private readonly SemaphoreSlim _bulkThrottle = new(3);
    /// <summary>
    /// At most 2 navigation calls run at once.
    /// </summary>
    private readonly SemaphoreSlim _browseThrottle = new(2);
    /// <summary>
    /// Non-null only while a 429 pause is in effect. It is read without a lock, which is why the
    /// field is volatile.
    /// </summary>
    private volatile Task? _bulkThrottleGate;

    public GraphBrowsingService(
        IGraphClientFactory graphClientFactory,
        IGraphAccessTokenProvider tokenProvider,
        ILogger<GraphBrowsingService> logger,
        IHttpClientFactory httpClientFactory,
        IOptions<PerformanceOptions> performanceOptions,
        IPerformanceOptionsProvider? perfProvider)
    {
        _graphClientFactory = graphClientFactory;
        _tokenProvider = tokenProvider;
        _logger = logger;
        _perf = performanceOptions.Value;
        _perfProvider = perfProvider;
        // The bulk and browse lanes use separately named HttpClients, so their handler settings
        // can differ.
        _bulkHttpClient = httpClientFactory.CreateClient("GraphBrowseBulk");
        _browseHttpClient = httpClientFactory.CreateClient("GraphBrowseNav");
    }

    /// <summary>
    /// Test constructor — accepts pre-built HttpClients instead of using DI factory.
    /// </summary>
    internal GraphBrowsingService(
        IGraphClientFactory graphClientFactory,
        IGraphAccessTokenProvider tokenProvider,
        ILogger<GraphBrowsingService> logger,
        HttpClient bulkHttpClient,
        HttpClient browseHttpClient,
        PerformanceOptions? perf = null)
    {
        _graphClientFactory = graphClientFactory;
        _tokenProvider = tokenProvider;
        _logger = logger;
        _perf = perf ?? new PerformanceOptions();
        _bulkHttpClient = bulkHttpClient;
        _browseHttpClient = browseHttpClient;
    }

    /// <summary>
    /// Blocks until the global throttle gate clears (if engaged).
    /// Call this before every bulk Graph API request.
    /// </summary>
    private async Task WaitForBulkThrottleGateAsync(CancellationToken ct)
    {
        // The volatile field is read once into a local, so the null check and the await use the
        // same gate instance even if the delay task clears the field in between.
        var gate = _bulkThrottleGate;
        if (gate is not null)
            await gate.WaitAsync(ct);
    }

    /// <summary>
    /// Atomically engages the global throttle gate. Only the first caller to
    /// observe a 429 starts the delay task + log line — every concurrent caller
    /// sees a non-null gate and skips re-triggering. Without this CAS, every
    /// in-flight retry that resumes after the gate clears would re-engage a
    /// fresh gate and cascade into another Retry-After cycle.
    /// </summary>
    private void SetBulkThrottleGate(int retryAfterSeconds, string context, CancellationToken ct)
    {
        var tcs = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        // RunContinuationsAsynchronously keeps the waiters' continuations off the delay task's
        // thread, so they do not run inline inside the finally block that completes the gate.
        if (Interlocked.CompareExchange(ref _bulkThrottleGate, tcs.Task, null) is not null)
            return; // Another caller already engaged the gate.

        _logger.LogWarning("Graph API throttled (429) during {Context}. " +
                           "ALL requests pausing for {Seconds}s...", context, retryAfterSeconds);
        // The delay runs with CancellationToken.None so the finally block always runs. The gate is
        // then always cleared and completed, even when the caller's token is already cancelled.
        // Cancelling ct only ends the shared pause early, for every waiter.
        _ = Task.Run(async () =>
        {
            try
            {
                // Add jitter so all retries don't resume at the exact same moment
                var jitterMs = Random.Shared.Next(0, 3000);
                // With Retry-After 10s the pause lasts 10,000 to 12,999 ms. The jitter spreads out
                // the moment the waiting callers resume.
                await Task.Delay(retryAfterSeconds * 1000 + jitterMs, ct);
            }
            catch (OperationCanceledException ex)
            {
                _logger.LogTrace(ex, "Cancellation received during throttle delay");
            }
            finally
            {
                // The field is cleared before the task is completed. Any caller that resumes and
                // then hits a new 429 finds null and can engage a fresh gate.
                _bulkThrottleGate = null;
                tcs.TrySetResult();
            }
        }, CancellationToken.None);
    }

    private int ParseRetryAfter(HttpResponseMessage res)
    {
        // A Retry-After given as a date rather than a delta falls back to the default. The result
        // is clamped. With a maximum of 120, 0 becomes 1 and 500 becomes 120.
        var wait = _perf.ThrottleDefaultSeconds;
        if (res.Headers.RetryAfter?.Delta.HasValue == true)
            wait = (int)res.Headers.RetryAfter.Delta.Value.TotalSeconds;
        return Math.Clamp(wait, 1, _perf.ThrottleMaxSeconds);
    }

    /// <summary>
    /// Sends an HTTP GET request to a Graph API URL with throttle handling
    /// and transient error retry (5xx). Returns the response body on success.
    /// Browse lane: read-only navigation calls — exempt from the global throttle gate,
    /// use the browse HttpClient (Polly retry disabled) + custom 429 retry loop.
    /// </summary>
    private Task<string> SendResilientAsync(string url, string context, CancellationToken ct)
        => SendResilientAsync(url, context, ct, browse: false);

    private async Task<string> SendResilientAsync(string url, string context, CancellationToken ct, bool browse, (string Name, string Value)[]? headers = null)
    {
        var httpClient = browse ? _browseHttpClient : _bulkHttpClient;
        var lane = browse ? "browse" : "bulk";

        using var activity = SpfmDiagnostics.GraphActivitySource.StartActivity("GraphApi.Send", ActivityKind.Internal);
        activity?.SetTag("graph.context", context);
        activity?.SetTag("graph.lane", lane);

        var transientGetRetries = 0;
        while (true)
        {
            ct.ThrowIfCancellationRequested();

            // Bulk callers wait on the global throttle gate. Browse callers do NOT — they
            // observe Retry-After locally and retry on the same lane without coordinating
            // with bulk traffic.
            if (!browse)
                await WaitForBulkThrottleGateAsync(ct);

            // A token is fetched on every attempt, so a retry after a long throttle wait uses a
            // current token.
            var token = await _tokenProvider.GetTokenAsync(ct);
            var sw = Stopwatch.StartNew();

            using var req = new HttpRequestMessage(HttpMethod.Get, url);
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            if (headers is not null)
                foreach (var (name, value) in headers)
                    req.Headers.TryAddWithoutValidation(name, value);
            var res = await httpClient.SendAsync(req, ct);
            sw.Stop();

            SpfmDiagnostics.GraphApiCalls.Add(1, new KeyValuePair<string, object?>("lane", lane));
            SpfmDiagnostics.GraphApiLatencyMs.Record(sw.Elapsed.TotalMilliseconds,
                new KeyValuePair<string, object?>("lane", lane));

            // A 429 is never counted against the transient-retry limit and retries until it
            // succeeds or ct is cancelled.
            if (res.StatusCode == HttpStatusCode.TooManyRequests)
            {
                SpfmDiagnostics.GraphApiThrottles.Add(1, new KeyValuePair<string, object?>("lane", lane));
                var retryAfter = ParseRetryAfter(res);
                if (browse)
                {
                    // Local retry on the browse lane — do NOT set the global gate
                    // (would stall in-flight bulk DELETE/move/copy work).
                    var jitterMs = Random.Shared.Next(0, 3000);
                    _logger.LogWarning("Graph API throttled (429) for {Context}. Browse waiting {Seconds}s (+{JitterMs}ms jitter)...",
                        context, retryAfter, jitterMs);
                    await Task.Delay(retryAfter * 1000 + jitterMs, ct);
                    continue;
                }
                else
                {
                    SetBulkThrottleGate(retryAfter, context, ct);
                    // After engaging or finding the gate, this caller waits on it like every other
                    // bulk caller.
                    await WaitForBulkThrottleGateAsync(ct);
                    continue;
                }
            }

            // 400-499: client errors — parse the Graph error body and throw with it
            if ((int)res.StatusCode >= 400 && (int)res.StatusCode < 500)
            {
                SpfmDiagnostics.GraphApiErrors.Add(1, new KeyValuePair<string, object?>("lane", lane),
                    new KeyValuePair<string, object?>("status_code", ((int)res.StatusCode)));
                activity?.SetStatus(ActivityStatusCode.Error, $"HTTP {(int)res.StatusCode}");
                var errorBody = await res.Content.ReadAsStringAsync(ct);
                _logger.LogError("Client error ({Status}) for {Context}: {Body}", res.StatusCode, context, errorBody);
                throw new HttpRequestException(
                    $"HTTP {(int)res.StatusCode} ({res.StatusCode}) for {context}: {errorBody}",
                    null, res.StatusCode);
            }

            // 500-599: server errors — retry with backoff (idempotent GET)
            if ((int)res.StatusCode >= 500)
            {
                // This counter applies only to 5xx responses. Each wait is the attempt number
                // times RetryBaseDelaySeconds, plus up to 3s of jitter.
                if (transientGetRetries < Live.MaxTransientRetries)
                {
                    transientGetRetries++;
                    var waitSeconds = transientGetRetries * Live.RetryBaseDelaySeconds;
                    var jitterMs = Random.Shared.Next(0, 3000);
                    SpfmDiagnostics.GraphApiErrors.Add(1, new KeyValuePair<string, object?>("lane", lane),
                        new KeyValuePair<string, object?>("status_code", ((int)res.StatusCode)));
                    _logger.LogWarning("Server error ({Status}) for {Context} (attempt {Attempt}/{Max}). Retrying in {Wait}s...",
                        res.StatusCode, context, transientGetRetries, Live.MaxTransientRetries, waitSeconds);
                    await Task.Delay(waitSeconds * 1000 + jitterMs, ct);
                    continue;
                }
                // Exhausted retries — throw so the caller knows
                SpfmDiagnostics.GraphApiErrors.Add(1, new KeyValuePair<string, object?>("lane", lane),
                    new KeyValuePair<string, object?>("status_code", ((int)res.StatusCode)));
                activity?.SetStatus(ActivityStatusCode.Error, $"HTTP {(int)res.StatusCode}");
                _logger.LogError("Server error ({Status}) for {Context} after {Max} transient retries exhausted",
                    res.StatusCode, context, Live.MaxTransientRetries);
                // EnsureSuccessStatusCode throws an HttpRequestException that carries the 5xx
                // status.
                res.EnsureSuccessStatusCode();
            }

            // Any status below 400 returns the body.
            return await res.Content.ReadAsStringAsync(ct);
        }
    }

    // -----------------------------------------------------------------
    // Phase A: Concurrent producer-consumer folder enumeration
    // -----------------------------------------------------------------

    /// <summary>
    /// Work item representing a single folder to enumerate.
    /// </summary>
    private readonly record struct FolderWork(string DriveId, string FolderId, string RelativePath);

    /// <summary>
    /// Fetches all direct children of a folder using raw HTTP + System.Text.Json.
    /// Bypasses Kiota SDK deserialization for performance.
    /// Throttling and transient server errors are retried by SendResilientAsync.
    /// </summary>
    private async Task<List<DriveItemInfo>> FetchFolderChildrenAsync(string driveId, string folderId, CancellationToken ct)
    {
        var allItems = new List<DriveItemInfo>();
        var url = $"https://graph.microsoft.com/v1.0/drives/{driveId}/items/{folderId}/children" +
                  $"?$select=id,name,size,lastModifiedDateTime,lastModifiedBy,folder,file,webUrl,parentReference,sharepointIds&$top={Live.GraphPageSize}";

        while (!string.IsNullOrEmpty(url))
        {
            var json = await SendResilientAsync(url, $"children of {folderId}", ct);
            using var doc = JsonDocument.Parse(json);
            if (doc.RootElement.TryGetProperty("value", out var items))
            {
                foreach (var el in items.EnumerateArray())
                    allItems.Add(ParseDriveItemFromJson(el));
            }

            url = doc.RootElement.TryGetProperty("@odata.nextLink", out var nextLink)
                ? nextLink.GetString()
                : null;
        }

        return allItems;
    }

    /// <summary>
    /// Producer-consumer folder enumerator using a Channel as the work queue.
    /// Root folder written initially; workers pull folders and enqueue subfolders.
    /// Completion detected via Interlocked counter when pending reaches 0.
    /// </summary>
    private async Task RunWorkQueueAsync(
        string driveId,
        string initialFolderId,
        string initialRelativePath,
        Func<FolderWork, List<DriveItemInfo>, Task> processFolder,
        CancellationToken ct,
        IDriveIndexRepository? resumeCache = null)
    {
        // The channel is unbounded, so enqueueing subfolders never blocks a worker that is itself
        // the only consumer left.
        var channel = Channel.CreateUnbounded<FolderWork>(new UnboundedChannelOptions
        {
            SingleReader = false,
            SingleWriter = false
        });

        // This counts folders that are queued or being processed. It starts at 1 for the root.
        // Each subfolder increments it before it is written to the channel, and every dequeued
        // folder decrements it exactly once in the finally block. The count therefore reaches 0
        // only when no work is left anywhere. Example: the root has 2 subfolders, so the count
        // goes 1, 3, then 2 after the root finishes, and the writer completes when the last
        // subfolder finishes.
        var pendingFolders = 1; // Folders queued or in progress
        await channel.Writer.WriteAsync(new FolderWork(driveId, initialFolderId, initialRelativePath), ct);

        // The worker count is read once per run. A live settings change applies to the next
        // enumeration, not to this one.
        var workerCount = Live.WorkerCount;
        var workers = new Task[workerCount];
        for (var w = 0; w < workerCount; w++)
        {
            workers[w] = Task.Run(async () =>
            {
                // Every worker drains the same channel. ReadAllAsync ends for all of them once the
                // writer is completed, or it throws when ct is cancelled.
                await foreach (var work in channel.Reader.ReadAllAsync(ct))
                {
                    try
                    {
                        // Resume: if this folder's children are already cached,
                        // re-enqueue its subfolders from SQLite instead of Graph.
                        if (resumeCache is not null
                            && resumeCache.HasCachedChildren(work.DriveId, work.RelativePath))
                        {
                            // In resume mode, the subfolders of a folder whose children are
                            // already cached come from the repository. The folder itself is not
                            // passed to processFolder, so its items are not counted or inserted
                            // again.
                            var cachedSubfolders = resumeCache.GetCachedSubfolders(work.DriveId, work.RelativePath);
                            foreach (var (sub, subName) in cachedSubfolders)
                            {
                                var subRel = string.IsNullOrEmpty(work.RelativePath)
                                    ? subName
                                    : work.RelativePath + "/" + subName;
                                // The increment must come before the write. Otherwise another
                                // worker could finish its folder, drop the count to 0 and complete
                                // the writer while this subfolder still needs to be enqueued.
                                Interlocked.Increment(ref pendingFolders);
                                await channel.Writer.WriteAsync(
                                    new FolderWork(work.DriveId, sub, subRel), ct);
                            }
                            // This continue still passes through the finally block, so the cached
                            // folder's slot is released.
                            continue;
                        }

                        var children = await FetchFolderChildrenAsync(work.DriveId, work.FolderId, ct);
                        await processFolder(work, children);

                        // Enqueue subfolders
                        foreach (var child in children)
                        {
                            if (child.IsFolder)
                            {
                                // Child paths are joined with "/". The root's children get a bare
                                // name because the root's relative path is empty.
                                var childRelativePath = string.IsNullOrEmpty(work.RelativePath)
                                    ? child.Name
                                    : work.RelativePath + "/" + child.Name;

                                // This increments before the write for the same reason as the
                                // cached branch, so the channel is never completed while a child
                                // folder is still pending.
                                Interlocked.Increment(ref pendingFolders);
                                await channel.Writer.WriteAsync(
                                    new FolderWork(work.DriveId, child.Id, childRelativePath), ct);
                            }
                        }
                    }
                    catch (OperationCanceledException)
                    {
                        // Cancellation is rethrown rather than logged as a skipped folder, so
                        // Task.WhenAll ends with cancellation and the scan does not report a
                        // partial result as complete.
                        throw; // Propagate cancellation properly
                    }
                    catch (Exception ex)
                    {
                        // A single folder failure is logged and the folder is skipped.
                        _logger.LogWarning(ex, "Error processing folder at '{Path}' — skipping", work.RelativePath);
                    }
                    finally
                    {
                        // This runs for fetched, cached and failed folders alike. A skipped folder
                        // still releases its slot, so the scan ends instead of waiting forever.
                        if (Interlocked.Decrement(ref pendingFolders) == 0)
                            channel.Writer.TryComplete(); // Last pending folder done — let all workers finish.
                    }
                }
            }, ct);
        }

        // If a worker rethrows cancellation, WhenAll surfaces it to the caller.
        await Task.WhenAll(workers);
    }

    /// <summary>
    /// Recursively enumerates a folder tree via the concurrent work queue, tagging each
    /// item with its folder's relative path and persisting progress to the cache.
    /// </summary>
    public virtual async Task EnumerateRecursiveAsync(
        string driveId,
        string folderId,
        string relativePath,
        Action<int, string>? onProgress = null,
        CancellationToken ct = default,
        Action<DriveItemInfo>? onItem = null,
        IDriveIndexRepository? cache = null,
        string? scopePath = null)
    {
        var resumeState = cache?.GetResumeState(driveId, folderId);
        var resumeMode = resumeState.HasValue;

        // Resume mode is passed through so the repository can keep the items it already has for
        // this scope.
        cache?.BeginScopeIndex(driveId, folderId, scopePath: scopePath, resuming: resumeMode);

        // On resume the count starts from the cached item count, so progress continues from where
        // the previous run stopped instead of from 0.
        var totalCount = resumeMode ? resumeState!.Value.ItemCount : 0;

        if (resumeMode)
            _logger.LogDebug("Resuming recursive enumeration from {Count} cached items", totalCount);

        await RunWorkQueueAsync(driveId, folderId, relativePath, (work, children) =>
        {
            // Children get the relative path of the folder they were listed from, for example
            // "A/B". This is done before onItem and the cache insert see them.
            foreach (var child in children)
                child.ParentPath = work.RelativePath;

            if (onItem is not null)
            {
                foreach (var child in children)
                    onItem(child);
            }

            cache?.InsertItems(driveId, children);
            // processFolder runs on several workers at once, so the captured total is updated with
            // Interlocked.Add. The returned running total is the value reported and checkpointed.
            var runningTotal = Interlocked.Add(ref totalCount, children.Count);
            onProgress?.Invoke(runningTotal, work.RelativePath);
            // Recursive mode stores the sentinel instead of a delta URL, together with the running
            // item count used to seed totalCount on resume.
            cache?.SaveResumeToken(driveId, folderId, RecursiveCheckpointSentinel, runningTotal);
            return Task.CompletedTask;
        }, ct, resumeMode ? cache : null);

        if (cache is not null)
        {
            cache.CompleteScopeIndex(driveId, folderId, totalCount);
            _logger.LogDebug("Recursive enumeration complete: {Count} total items", totalCount);
        }
    }

    // -----------------------------------------------------------------
    // Delta helpers — URL builders and route constants
    // -----------------------------------------------------------------

    /// <summary>
    /// Fields selected on every delta request.
    /// </summary>
    private const string DeltaSelectFields = "id,name,size,lastModifiedDateTime,lastModifiedBy,createdDateTime,createdBy,folder,file,webUrl,parentReference,sharepointIds";

    /// <summary>
    /// Endpoint anchor for the Graph idempotency guard. Any delta URL MUST
    /// begin here. Defends against malformed resume tokens (leading whitespace,
    /// path-traversal string segments, percent-encoded garbage) being
    /// interpolated into the URL and replaying garbage against Graph.
    /// </summary>
    private const string GraphApiOrigin = "https://graph.microsoft.com/";

    /// <summary>
    /// Maximum age, in days, of a stored resume timestamp for it to be used
    /// as the starting point of a timestamp-based delta.
    /// </summary>
    private const int ResumeTimestampMaxAgeDays = 60;

    /// <summary>
    /// Probe-phase tuning: how many delta pages and items are fetched before
    /// evaluating whether parallel enumeration can be efficiently used, the temporal distribution of resulting data can be analyzed, and
    /// the partitioning prepared. This allows a relatively low probe count:
    /// 5 pages / 500 item totals is the sweet spot for this probe.
    /// </summary>
    private const int ProbeMaxPages = 5;
    private const int ProbeMinItems = 500;

    /// <summary>
    /// Earliest-to-latest timestamp span threshold below which parallel range partitioning does
    /// not materially help. Under ~90 days, range analysis yields a single boundary
    /// or no split at all, and parallel mode would be no-faster than the
    /// sequential path while adding a probe HTTP round trip.
    /// </summary>
    private const int ParallelMinDateSpanDays = 90;

    /// <summary>
    /// Estimated-total-items thresholds for stream-count tiers in parallel
    /// enumeration. Each tier's threshold is "at least this many items"; below
    /// the lowest tier the single-stream path is used. Stream counts: below Tier2 1 stream,
    /// Tier2–Tier3 2 streams, Tier3–Tier4 3 streams, Tier4 and above 4 streams.
    /// </summary>
    private const int ParallelTier2Threshold = 2_000;
    private const int ParallelTier3Threshold = 10_000;
    private const int ParallelTier4Threshold = 50_000;

    // -----------------------------------------------------------------
    // Delta helpers — URL builders and route constants
    // -----------------------------------------------------------------

    /// <summary>
    /// Sentinel value for the resume token indicating a recursive (non-delta)
    /// enumeration snapshot. Delta tokens are Graph URL strings; recursive
    /// mode stores this sentinel instead.
    /// </summary>
    private const string RecursiveCheckpointSentinel = "recursive";

    /// <summary>
    /// Builds the fresh delta URL. Optional <paramref name="pageSize"/> adds $top.
    /// </summary>
    private string BuildDeltaUrl(string driveId, int? pageSize = null)
    {
        var url = $"{GraphApiOrigin}v1.0/drives/{Uri.EscapeDataString(driveId)}" +
                  $"/root/delta?$select={DeltaSelectFields}";
        // Only a positive page size adds $top. With null or 0, Graph uses its default page size.
        if (pageSize is > 0)
            url += $"&$top={pageSize}";
        return url;
    }

    /// <summary>
    /// Builds a timestamp-based delta URL for resuming after an interruption.
    /// </summary>
    private string BuildDeltaUrlFromTimestamp(string driveId, DateTime timestamp, int? pageSize = null)
    {
        // The literal Z is written without conversion, so the value must already be UTC. The
        // colons are percent-encoded by EscapeDataString when the URL is built.
        var iso = timestamp.ToString("yyyy-MM-ddTHH:mm:ssZ");
        var url = $"{GraphApiOrigin}v1.0/drives/{Uri.EscapeDataString(driveId)}" +
                  $"/root/delta?token={Uri.EscapeDataString(iso)}";
        if (pageSize is > 0)
            url += $"&$top={pageSize}";
        return url;
    }

    /// <summary>
    /// Builds a timestamp-based delta URL for metadata convergence on resume.
    /// Handles null timestamps by falling back to a full delta URL.
    /// </summary>
    private string BuildTimestampFallbackUrl(string driveId, DateTime? resumeTimestamp, int? pageSize = null)
    {
        // A stored timestamp is used only when it is less than 60 days old. An older or null
        // timestamp falls back to a full delta from the beginning.
        if (resumeTimestamp is { } ts && (DateTime.UtcNow - ts).TotalDays < ResumeTimestampMaxAgeDays)
        {
            _logger.LogWarning("Falling back to timestamp delta ({Timestamp})", ts);
            return BuildDeltaUrlFromTimestamp(driveId, ts, pageSize);
        }

        _logger.LogWarning("No valid resume timestamp; falling back to fresh enumeration");
        return BuildDeltaUrl(driveId, pageSize);
    }

    // -----------------------------------------------------------------
    // Delta helpers — URL and status validation
    // -----------------------------------------------------------------

    /// <summary>
    /// Returns false if the URL is not a Graph API URL — catches malformed or
    /// tampered resume tokens before they are interpolated into an HTTP request.
    /// </summary>
    private static bool IsGraphApiUrl(string url)
        => url != null && url.StartsWith(GraphApiOrigin, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Returns true if the status code signals that a stored resume token is
    /// permanently invalid (HTTP 401, 403 or 404)
    /// rather than a transient server error.
    /// </summary>
    private static bool IsResumeTokenInvalid(HttpStatusCode? code)
        => code is HttpStatusCode.Unauthorized
             or HttpStatusCode.Forbidden
             or HttpStatusCode.NotFound;

    // -----------------------------------------------------------------
    // Delta helpers — core delta enumeration
    // -----------------------------------------------------------------

    public async Task EnumerateDeltaAsync(
        string driveId,
        Action<int, string>? onProgress = null,
        CancellationToken ct = default,
        IDriveIndexRepository? cache = null,
        int? deltaPageSize = null,
        bool parallel = false,
        Action<string>? onLog = null,
        int? itemCountHint = null)
    {
        if (parallel)
        {
            await EnumerateDeltaParallelAsync(driveId, onProgress, ct, cache, deltaPageSize, onLog, itemCountHint);
            return;
        }

        // --- Resume token logic ---
        var resumeToken = cache?.GetResumeState(driveId, "root");
        var resumeMode = resumeToken is not null;

        cache?.BeginScopeIndex(driveId, "root", scopePath: null, resuming: resumeMode);

        var totalCount = resumeMode ? resumeToken!.Value.ItemCount : 0;

        if (resumeMode)
            _logger.LogDebug("Resuming delta from {Count} cached items", totalCount);

        // --- Primary path (always take this first) ---
        // Graph's deltaLink is valid indefinitely. Trust it.
        var url = resumeMode
            ? resumeToken!.Value.ResumeToken!
            : BuildDeltaUrl(driveId, deltaPageSize);

        // --- Delta enumeration loop ---
        string? deltaLink = null;
        while (!string.IsNullOrEmpty(url))
        {
            // Removed ids and the delta link are returned separately from the items, because
            // deletions and the final link are handled differently from inserts.
            var (items, removedIds, nextLink, deltaLinkCandidate) = await FetchDeltaPage(driveId, url, ct);

            if (items.Count > 0)
            {
                cache?.InsertItems(driveId, items);
                totalCount += items.Count;
                // The page label assumes 200 items per page. After 450 items it reads "(page 2)".
                onProgress?.Invoke(totalCount, $"(page {totalCount / 200})");
            }

            if (removedIds.Count > 0)
                cache?.DeleteItemsByIds(driveId, removedIds);

            // Only the final page carries @odata.deltaLink. The last non-null value is kept for
            // the next incremental run.
            if (deltaLinkCandidate != null)
                deltaLink = deltaLinkCandidate;

            url = nextLink;

            // Save resume state between pages — if cancelled, we can resume from here
            if (url != null && cache != null)
                cache.SaveResumeToken(driveId, "root", url, totalCount);
        }

        // --- Store raw delta token for future full-scope resume ---
        if (cache is not null)
        {
            cache.CompleteScopeIndex(driveId, "root", totalCount);
            // The delta token is saved only if Graph returned one. A run that stopped early keeps
            // any previous token.
            if (!string.IsNullOrEmpty(deltaLink))
                cache.SaveDeltaToken(driveId, deltaLink);

            _logger.LogDebug("Delta enumeration complete: {Count} total items", totalCount);
        }

        onProgress?.Invoke(totalCount, "(complete)");
    }

    /// <summary>
    /// Fetches a single delta page and parses it into structured delta data.
    /// </summary>
    private async Task<(List<DriveItemInfo> Items, List<string> RemovedIds, string? NextLink, string? DeltaLink)>
        FetchDeltaPage(string driveId, string url, CancellationToken ct)
    {
        var json = await SendResilientAsync(url, "delta page", ct);
        using var doc = JsonDocument.Parse(json);

        var items = new List<DriveItemInfo>();
        var removedIds = new List<string>();

        if (doc.RootElement.TryGetProperty("value", out var value))
        {
            foreach (var el in value.EnumerateArray())
            {
                // Deleted entries carry "@removed" and usually only an id. They are collected for
                // deletion rather than parsed as items.
                if (el.TryGetProperty("@removed", out var _))
                {
                    if (el.TryGetProperty("id", out var idEl))
                        removedIds.Add(idEl.GetString()!);
                }
                else
                {
                    var parsed = ParseDriveItemFromJson(el);
                    // Delta items get their parent path stripped to a drive-relative form, so they
                    // match the relative paths used by the recursive scan.
                    parsed.ParentPath = NormalizeDeltaParentPath(parsed.ParentPath);
                    items.Add(parsed);
                }
            }
        }

        var nextLink = doc.RootElement.TryGetProperty("@odata.nextLink", out var nl) ? nl.GetString() : null;
        var deltaLink = doc.RootElement.TryGetProperty("@odata.deltaLink", out var dl) ? dl.GetString() : null;

        return (items, removedIds, nextLink, deltaLink);
    }

    // -----------------------------------------------------------------
    // Delta helpers — parallel enumeration
    // -----------------------------------------------------------------

    /// <summary>
    /// Smart delta enumeration with probe-based parallelism.
    /// Takes up to 5 sequential pages to gather temporal distribution data,
    /// then decides whether to continue sequentially or launch parallel
    /// time-range streams based on the actual data.
    /// Always falls back to sequential if the library is small or the
    /// data is tightly clustered (e.g., sorted bulk-migrated data).
    /// </summary>
    private async Task EnumerateDeltaParallelAsync(
        string driveId,
        Action<int, string>? onProgress,
        CancellationToken ct,
        IDriveIndexRepository? cache,
        int? deltaPageSize,
        Action<string>? onLog = null,
        int? itemCountHint = null)
    {
        // Begin a FULL-scope index session (scopePath: null).
        cache?.BeginScopeIndex(driveId, "root", scopePath: null, resuming: false);

        // --- Lib-size hint fast-path ---
        // When the caller already knows the library's item count and it is below
        // ParallelTier2Threshold (2000 items), a single-stream sequential scan finishes
        // quickly, so the multi-page probe is skipped.
        if (itemCountHint.HasValue && itemCountHint.Value < ParallelTier2Threshold)
        {
            _logger.LogDebug("Smart parallel delta for drive {DriveId}: known small library (~{Count:N0} items) — skipping probe, single-stream sequential",
                driveId, itemCountHint.Value);
            onLog?.Invoke($"Parallel delta: skipping probe (~{itemCountHint.Value:N0} items, single stream from quick-scan hint)");

            var seqUrl = BuildDeltaUrl(driveId, deltaPageSize);
            var seqTotal = 0;
            string? seqDeltaLink = null;
            while (seqUrl != null)
            {
                ct.ThrowIfCancellationRequested();
                var (items, removedIds, nextLink, pageDeltaLink) = await FetchDeltaPage(driveId, seqUrl, ct);
                if (cache is not null && items.Count > 0)
                    cache.InsertItems(driveId, items);
                seqTotal += items.Count;
                onProgress?.Invoke(seqTotal, "(hinted single-stream)");
                // Only the final page carries the delta link, so the last non-null value wins.
                seqDeltaLink = pageDeltaLink ?? seqDeltaLink;
                seqUrl = nextLink;
            }
            if (cache is not null)
            {
                cache.CompleteScopeIndex(driveId, "root", seqTotal);
                if (!string.IsNullOrEmpty(seqDeltaLink))
                    cache.SaveDeltaToken(driveId, seqDeltaLink);
            }
            onProgress?.Invoke(seqTotal, "(complete)");
            return;
        }

        _logger.LogDebug("Starting smart parallel delta");
        onLog?.Invoke("Parallel delta: multi-page probe starting...");

        // --- Probe phase: run up to 5 sequential pages to gather length and temporal data ---
        const int probeMaxPages = 5;
        const int probeMinItems = 500;

        var args = BuildDeltaUrl(driveId, deltaPageSize);
        // The earliest date starts at now and the latest at MinValue, so the first dated item
        // replaces both. If the latest date is still MinValue after the probe, no probe item had a
        // date.
        var earliestDate = DateTime.UtcNow;
        var latestDate = DateTime.MinValue;
        var allProbeDates = new List<DateTime>();
        var totalProbeItems = 0;
        string? mainNextLink = null;
        string? deltaLink = null;
        var probeUrl = args;
        var mainTotal = 0; // Probe pages fetched

        while (mainTotal < probeMaxPages && probeUrl != null)
        {
            ct.ThrowIfCancellationRequested();
            var (items, removedIds, nextLink, deltaLink2) = await FetchDeltaPage(driveId, probeUrl, ct);

            // Persist probe pages to the cache as they arrive, so the probe's items
            // are the first chunk of the indexed data rather than being dropped.
            if (cache is not null && items.Count > 0)
                cache.InsertItems(driveId, items);

            foreach (var item in items)
            {
                if (item.LastModified.HasValue)
                {
                    allProbeDates.Add(item.LastModified.Value);
                    if (item.LastModified.Value < earliestDate) earliestDate = item.LastModified.Value;
                    if (item.LastModified.Value > latestDate) latestDate = item.LastModified.Value;
                }
            }
            totalProbeItems += items.Count;

            mainNextLink = nextLink;
            deltaLink = deltaLink2;
            probeUrl = nextLink;

            // Report progress for probe pages so the UI shows movement before the
            // parallel workers start.
            onProgress?.Invoke(totalProbeItems, "(probing)");

            // Stop once enough items have been sampled, or when Graph gave us no
            // @odata.nextLink (the whole library fit in the probe pages).
            if (mainTotal >= 2 && totalProbeItems > probeMinItems || nextLink == null)
                break;

            mainTotal++;
        }

        onLog?.Invoke($"Probe: {totalProbeItems:N0} items across {Math.Min(5, totalProbeItems > 0 ? 5 : 1)} pages, " +
                      $"dates {earliestDate:yyyy-MM-dd} → {latestDate:yyyy-MM-dd}");

        // If the probe reached the end of the delta stream, the library is fully indexed.
        if (mainNextLink == null)
        {
            onLog?.Invoke($"Small library ({totalProbeItems:N0} items) — probe covered everything");
            if (cache is not null)
            {
                cache.CompleteScopeIndex(driveId, "root", totalProbeItems);
                if (!string.IsNullOrEmpty(deltaLink))
                    cache.SaveDeltaToken(driveId, deltaLink);
            }
            onProgress?.Invoke(totalProbeItems, "(complete)");
            return;
        }

        // --- Decision phase: split the remaining range into parallel time streams ---
        // Use the probe timestamps to compute the average days per item. Fall back to a
        // wide window if every probe item had a null LastModified.
        var now = DateTime.UtcNow;
        // If no probe item had a date, a five-year window is assumed. This keeps the span above
        // the 90-day floor, so the estimate decides the number of streams.
        if (latestDate == DateTime.MinValue)
        {
            // Probe items lacked modified dates — use a conservative wide window so we
            // still split parallel-across-many-streams rather than falsely falling below
            // the single-stream threshold.
            latestDate = now;
            earliestDate = now.AddYears(-5);
        }
        var librarySpan = now - earliestDate;
        var probeSpanDays = (latestDate - earliestDate).TotalDays;
        // Example: 600 probe items dated across 30 days give 0.05 days per item. A library span of
        // 730 days then estimates 14,600 items, which means 3 streams.
        var daysPerItem = totalProbeItems > 0 && probeSpanDays > 0
            ? probeSpanDays / totalProbeItems
            : 0d;
        // daysPerItem is 0 when all probe items share a timestamp (seed bursts, bulk
        // migrations); fall back to a fixed multiple of the probe count.
        var totalEstimate = daysPerItem > 0
            ? (int)(librarySpan.TotalDays / daysPerItem)
            : totalProbeItems * 10;

        // Tier by minimum library span AND minimum estimated items. A 2000-item bulk
        // upload all dated within the last 24h has no temporal structure to split on
        // and stays sequential regardless of estimate.
        int threadCount;
        // A span under 90 days always stays on one stream, whatever the estimate.
        if (librarySpan.TotalDays < ParallelMinDateSpanDays)
            threadCount = 1;
        else if (totalEstimate < ParallelTier2Threshold)
            threadCount = 1;
        else if (totalEstimate < ParallelTier3Threshold)
            threadCount = 2;
        else if (totalEstimate < ParallelTier4Threshold)
            threadCount = 3;
        else
            threadCount = 4;

        onLog?.Invoke($"Estimated ~{totalEstimate:N0} total items over {librarySpan.TotalDays / 365.25:N1} years " +
                      $"— launching {threadCount} parallel stream{(threadCount > 1 ? "s" : "")}");

        if (threadCount <= 1)
        {
            // Single-stream path: continue sequential from where the probe left off
            // Continue the probe chain to get remaining items
            onLog?.Invoke($"Single-stream mode — continuing from probe position");
            // The single stream continues from the probe's nextLink and is the only path that
            // saves a resume token after each page. Probe items are added to its count.
            var seqResult = await RunDeltaStreamAsync(driveId, mainNextLink, onProgress, ct, cache, "main", saveResumeState: true);
            var seqTotal = totalProbeItems + seqResult;
            await CaptureDeltaTokenAsync(driveId, cache, ct);
            FinalizeDelta(driveId, seqTotal, cache);
            return;
        }

        // Split the library span evenly, one boundary date per additional stream.
        allProbeDates.Sort();
        var boundaries = new List<DateTime>();
        for (var i = 1; i < threadCount; i++)
        {
            // Calculate time boundary for stream i: evenly divide library span
            var boundary = earliestDate + TimeSpan.FromDays(librarySpan.TotalDays * i / threadCount);
            boundaries.Add(boundary);
        }

        var boundaryStr = string.Join(", ", boundaries.Select(b => b.ToString("yyyy-MM-dd")));
        var targetPerStream = totalEstimate / threadCount;
        onLog?.Invoke($"Boundaries: {boundaryStr} (~{targetPerStream:N0} items/stream)");

        _logger.LogDebug("Smart parallel delta for drive {DriveId}: {Threads} streams, est. {EstTotal:N0} items, range {Min:yyyy-MM-dd} to now",
            driveId, threadCount, totalEstimate, earliestDate);

        // Track per-stream counts, seeded with the probe's items, so multiple parallel
        // streams share one running total rather than stomping each other's onProgress calls.
        var streamCounts = new ConcurrentDictionary<string, int>();
        // The probe's items are seeded as a stream entry so the combined progress includes them
        // from the first report.
        streamCounts["probe"] = totalProbeItems;

        void EmitCombined(int streamRunningTotal, string label)
        {
            // Called by every stream once per flushed batch. Sum across streams so the
            // UI sees one monotonically increasing combined total instead of each
            // stream emitting its own count and painting over the others.
            streamCounts[label] = streamRunningTotal;
            // Values gives a snapshot that is safe to read while other streams write. Each stream
            // reports its own running total, and the sum is what the UI sees.
            var combined = streamCounts.Values.Sum();
            onProgress?.Invoke(combined, $"(parallel: {threadCount} streams)");
        }

        var mainTask = Task.Run(async () =>
        {
            // The main stream carries on from where the probe stopped. The slice streams start
            // fresh from their boundary timestamps.
            var mainCount = await RunDeltaStreamAsync(driveId, mainNextLink, (c, _) => EmitCombined(c, "main"), ct, cache, "main");
            return mainCount;
        }, ct);

        var streamTasks = boundaries.Select((boundary, idx) => Task.Run(async () =>
        {
            // Build a fresh URL from the computed boundary date
            var startUrl = BuildDeltaUrlFromTimestamp(driveId, boundary, deltaPageSize);
            var label = $"slice-{idx + 1}";
            int localTotal = 0;
            localTotal = await RunDeltaStreamAsync(driveId, startUrl,
                (c, _) => EmitCombined(c, label), ct, cache, label);
            return localTotal;
        }, ct)).ToArray();

        var allTasks = new[] { mainTask }.Concat(streamTasks);
        var results = await Task.WhenAll(allTasks.ToArray());
        var totalUpserted = totalProbeItems + results.Sum();

        // --- Post-parallel: capture a fresh delta link via token=latest ---
        await CaptureDeltaTokenAsync(driveId, cache, ct);

        if (cache is not null)
        {
            cache.CompleteScopeIndex(driveId, "root", totalUpserted);
            _logger.LogDebug("Smart parallel delta complete for drive {DriveId}: {Upserted} upserted across {Streams} streams, {Total} total cached",
                driveId, totalUpserted, threadCount, totalUpserted);
        }

        // Report the cache's indexed item count for the drive; falls back to this
        // call's total when there is no cache.
        onProgress?.Invoke(cache?.GetIndexedItemCount(driveId) ?? totalUpserted, "(complete)");
    }

    /// <summary>
    /// Runs a single delta stream: paginates through the given time slice,
    /// batching items for SQLite flush every DeltaBatchSize items.
    /// When <paramref name="saveResumeState"/> is true (used for the main stream),
    /// persists a resume token after every page so that Escape / cancel drops
    /// the user back exactly where they left off instead of re-walking the library.
    /// </summary>
    private async Task<int> RunDeltaStreamAsync(
        string driveId,
        string startUrl,
        Action<int, string>? onProgress,
        CancellationToken ct,
        IDriveIndexRepository? cache,
        string streamLabel,
        bool saveResumeState = false)
    {
        var deltaBatchSize = Live.DeltaBatchSize;

        var batch = new List<DriveItemInfo>(deltaBatchSize);
        var count = 0;
        var url = startUrl;
        DateTime? maxItemTimestamp = null;

        while (!string.IsNullOrEmpty(url))
        {
            try
            {
                var (items, _, nextLink, _) = await FetchDeltaPage(driveId, url, ct);
                batch.AddRange(items);

                if (saveResumeState)
                {
                    foreach (var item in items)
                    {
                        // The newest item timestamp is tracked only for the resumable main stream.
                        // It is saved with the token so a later timestamp fallback has a starting
                        // point.
                        if (item.LastModified is not null && (maxItemTimestamp is null || item.LastModified.Value > maxItemTimestamp))
                            maxItemTimestamp = item.LastModified.Value;
                    }
                }

                // Items are written in batches of DeltaBatchSize. Pages smaller than that build up
                // until the threshold is reached, and the rest is flushed after the loop.
                if (batch.Count >= deltaBatchSize)
                {
                    cache?.InsertItems(driveId, batch);
                    count += batch.Count;
                    batch.Clear();
                    onProgress?.Invoke(count, streamLabel);
                }

                url = nextLink;

                // Save resume state after every page so Escape / cancel drops the
                // user back to "Resume" instead of a full rebuild. Only the main
                // stream is tracked for resume.
                if (saveResumeState && url is not null)
                {
                    // Progress past the page we're about to fetch — save what we have now.
                    cache?.SaveResumeToken(driveId, "root", url, count + batch.Count, maxItemTimestamp);
                }
            }
            catch (HttpRequestException httpEx) when (httpEx.StatusCode == HttpStatusCode.Gone)
            {
                _logger.LogWarning("Delta token expired in stream {Label}", streamLabel);
                break;
            }
        }

        if (batch.Count > 0)
        {
            cache?.InsertItems(driveId, batch);
            count += batch.Count;
        }

        _logger.LogDebug("Delta stream {Label}: {Count} items", streamLabel, count);
        return count;
    }

    /// <summary>
    /// After parallel enumeration, capture a fresh delta link with one
    /// token=latest call so the NEXT full-scope run can use delta.
    /// </summary>
    private async Task CaptureDeltaTokenAsync(string driveId, IDriveIndexRepository? cache, CancellationToken ct)
    {
        // Without a cache there is nowhere to store the link. Any failure is logged and swallowed,
        // so a finished enumeration is not reported as failed.
        if (cache is null) return;
        try
        {
            var url = "https://graph.microsoft.com/v1.0/drives/" + driveId + "/root/delta?token=latest";
            var json = await SendResilientAsync(url, "delta token capture", ct);
            using var doc = JsonDocument.Parse(json);

            if (doc.RootElement.TryGetProperty("@odata.deltaLink", out var dl))
            {
                var dlVal = dl.GetString();
                if (!string.IsNullOrEmpty(dlVal))
                    cache.SaveDeltaToken(driveId, dlVal);
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to capture delta token after parallel enumeration");
        }
    }

    private void FinalizeDelta(string driveId, int totalItems, IDriveIndexRepository? cache)
    {
        if (cache is null) return;
        cache.CompleteScopeIndex(driveId, "root", totalItems);
        _logger.LogDebug("Delta enumeration complete: {Total} total cached", totalItems);
    }

    // -----------------------------------------------------------------
    // Site / library / metadata operations
    // -----------------------------------------------------------------

    public virtual async Task<List<SiteInfoDto>> GetSitesForCurrentUserAsync(CancellationToken ct = default)
    {
        // The semaphore is released in the finally block on every path, including errors and
        // cancellation.
        await _browseThrottle.WaitAsync(ct);
        try
        {
            // Direct REST call with raw camelCase selectors.
            const string url = "https://graph.microsoft.com/v1.0/sites?search=*&$select=id,displayName,name,webUrl&$top=999";
            // Personal sites (OneDrive) and sites without a web URL are skipped.
            var json = await SendResilientAsync(url, "sites search", ct, browse: true);
            using var doc = JsonDocument.Parse(json);
            var sites = new List<SiteInfoDto>();

            if (doc.RootElement.TryGetProperty("value", out var value))
            {
                foreach (var site in value.EnumerateArray())
                {
                    var webUrlEl = site.TryGetProperty("webUrl", out var wu) ? wu.GetString() : null;
                    // Sites without a web URL, and personal OneDrive sites whose URL contains
                    // "/personal/", are skipped.
                    if (webUrlEl is null ||
                        webUrlEl.Contains("/personal/", StringComparison.OrdinalIgnoreCase))
                        continue;
                    sites.Add(new SiteInfoDto
                    {
                        SiteId = site.TryGetProperty("id", out var id) ? id.GetString() ?? "" : "",
                        SiteName = site.TryGetProperty("displayName", out var dn)
                            ? dn.GetString() ?? ""
                            : site.TryGetProperty("name", out var n) ? n.GetString() ?? "Unnamed" : "Unnamed",
                        SiteUrl = webUrlEl
                    });
                }
            }

            // Defensive local sort by site name
            sites.Sort((a, b) => string.Compare(a.SiteName, b.SiteName, StringComparison.OrdinalIgnoreCase));

            _logger.LogDebug("Found {Count} SharePoint sites via search", sites.Count);
            return sites;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error fetching sites for current user");
            throw;
        }
        finally { _browseThrottle.Release(); }
    }

    public virtual async Task<List<LibraryInfo>> GetLibrariesAsync(string siteId, CancellationToken ct = default)
    {
        await _browseThrottle.WaitAsync(ct);
        try
        {
            var client = _graphClientFactory.Create();
            var result = await client.Sites[siteId].Lists.GetAsync(req =>
            {
                req.QueryParameters.Select = ["id", "displayName", "webUrl", "list"];
            }, ct);

            var libraries = new List<LibraryInfo>();
            if (result?.Value != null)
            {
                foreach (var list in result.Value)
                {
                    // Only lists whose template text contains "documentLibrary" are returned as
                    // libraries.
                    var template = list.ListProp?.Template?.ToString();
                    if (!string.IsNullOrEmpty(template) &&
                        template.Contains("documentLibrary", StringComparison.OrdinalIgnoreCase))
                    {
                        libraries.Add(new LibraryInfo
                        {
                            ListId = list.Id ?? "",
                            Name = list.DisplayName ?? "",
                            WebUrl = list.WebUrl ?? ""
                        });
                    }
                }
            }

            _logger.LogDebug("Found {Count} document libraries for site", libraries.Count);
            return libraries;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error getting libraries for a site");
            throw;
        }
        finally { _browseThrottle.Release(); }
    }

    public virtual async Task<string?> GetDriveIdForListAsync(string siteId, string listId, CancellationToken ct = default)
    {
        await _browseThrottle.WaitAsync(ct);
        try
        {
            var client = _graphClientFactory.Create();
            var drive = await client.Sites[siteId].Lists[listId].Drive.GetAsync(null, ct);
            return drive?.Id;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error resolving drive ID for a list");
            throw;
        }
        finally { _browseThrottle.Release(); }
    }

    public virtual async Task<DriveMetadata> GetDriveMetadataAsync(string driveId, CancellationToken ct = default)
    {
        // This call uses the bulk lane, but without the bulk semaphore.
        var url = $"https://graph.microsoft.com/v1.0/drives/{driveId}?$select=id,name,quota,lastModifiedDateTime,createdDateTime";
        var json = await SendResilientAsync(url, $"drive-metadata({driveId})", ct);
        using var doc = JsonDocument.Parse(json);

        var root = doc.RootElement;
        var quotaUsed = 0L;
        var quotaDeleted = 0L;
        if (root.TryGetProperty("quota", out var quota))
        {
            // A missing quota field reads as 0 bytes.
            quotaUsed = quota.TryGetProperty("used", out var u) ? u.GetInt64() : 0L;
            quotaDeleted = quota.TryGetProperty("deleted", out var d) ? d.GetInt64() : 0L;
        }

        return new DriveMetadata
        {
            QuotaUsedBytes = quotaUsed,
            QuotaDeletedBytes = quotaDeleted,
            LastModifiedDateTime = root.TryGetProperty("lastModifiedDateTime", out var lm) ? lm.GetString() : null,
            CreatedDateTime = root.TryGetProperty("createdDateTime", out var cd) ? cd.GetString() : null,
            DriveName = root.TryGetProperty("name", out var n) ? n.GetString() : null
        };
    }

    public virtual async Task<BrowseResult> BrowseAsync(string driveId, string? path = null, int maxItems = 0, CancellationToken ct = default)
    {
        await _browseThrottle.WaitAsync(ct);
        try
        {
            var client = _graphClientFactory.Create();
            DriveItem? item;

            // A null, empty or "/" path browses the drive root. Other paths lose their leading
            // slashes before path lookup.
            if (string.IsNullOrEmpty(path) || path == "/")
            {
                item = await client.Drives[driveId].Root.GetAsync(null, ct);
            }
            else
            {
                var cleanPath = path.TrimStart('/');
                item = await client.Drives[driveId].Root.ItemWithPath(cleanPath).GetAsync(null, ct);
            }

            // An unresolved item gives an empty result instead of an error.
            if (item?.Id == null)
                return new BrowseResult();

            return await PaginateChildrenAsync(driveId, item.Id, maxItems, ct);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error browsing path '{Path}'", path);
            throw;
        }
        finally { _browseThrottle.Release(); }
    }

    /// <summary>
    /// Browses the children of an item by its stable item ID. Prefer this over
    /// <see cref="BrowseAsync"/> when the caller has an ID already — it does not
    /// rely on resolving a path that can contain "/" inside a segment name.
    ///
    /// Pagination: the first page is fetched via the Kiota SDK. Subsequent page URLs
    /// come back from Graph as @odata.nextLink and are fetched via
    /// <see cref="SendResilientAsync"/> on the browse lane, which retries 429s locally.
    /// </summary>
    public virtual async Task<BrowseResult> BrowseByItemIdAsync(string driveId, string itemId, int maxItems = 0, CancellationToken ct = default)
    {
        await _browseThrottle.WaitAsync(ct);
        try
        {
            return await PaginateChildrenAsync(driveId, itemId, maxItems, ct);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error browsing item by id");
            throw;
        }
        finally { _browseThrottle.Release(); }
    }

    private async Task<BrowseResult> PaginateChildrenAsync(string driveId, string itemId, int maxItems, CancellationToken ct)
    {
        var allItems = new List<DriveItemInfo>();

        var client = _graphClientFactory.Create();
        var response = await client.Drives[driveId].Items[itemId].Children.GetAsync(req =>
        {
            req.QueryParameters.Select = new[]
            {
                "id", "name", "size", "lastModifiedDateTime", "lastModifiedBy",
                "folder", "file", "webUrl", "parentReference", "sharepointIds"
            };
            req.QueryParameters.Orderby = new[] { "name" };
            req.QueryParameters.Top = Live.GraphPageSize;
        }, ct);
        if (response?.Value != null)
            foreach (var item in response.Value)
                allItems.Add(MapDriveItem(item));

        var nextLink = response?.OdataNextLink;

        var truncated = false;
        while (!string.IsNullOrEmpty(nextLink))
        {
            // The cap is checked only before another page is fetched, and 0 means no cap. A
            // listing is marked incomplete only when items were trimmed while more pages remained.
            if (maxItems > 0 && allItems.Count >= maxItems)
            {
                allItems = allItems.Take(maxItems).ToList();
                truncated = true;
                break;
            }

            // Later pages go through the browse lane, so a 429 here waits locally without pausing
            // bulk work.
            var json = await SendResilientAsync(nextLink, $"browse pagination {itemId}", ct, browse: true);
            using var doc = JsonDocument.Parse(json);

            if (doc.RootElement.TryGetProperty("value", out var value))
                foreach (var el in value.EnumerateArray())
                    allItems.Add(ParseDriveItemFromJson(el));

            nextLink = doc.RootElement.TryGetProperty("@odata.nextLink", out var nl) ? nl.GetString() : null;
        }

        _logger.LogDebug("Paginated browse: {Count} total items", allItems.Count);
        return new BrowseResult { Items = allItems, IsCompleteListing = !truncated };
    }

    public virtual async Task<DriveItemInfo?> GetItemAsync(string driveId, string itemId, CancellationToken ct = default)
    {
        await _browseThrottle.WaitAsync(ct);
        try
        {
            var client = _graphClientFactory.Create();
            var item = await client.Drives[driveId].Items[itemId].GetAsync(req =>
            {
                req.QueryParameters.Select = new[]
                {
                    "id", "name", "size", "lastModifiedDateTime", "lastModifiedBy",
                    "createdDateTime", "createdBy", "folder", "file", "webUrl",
                    "parentReference", "sharepointIds"
                };
            }, ct);

            return item != null ? MapDriveItem(item) : null;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error getting item by id");
            throw;
        }
        finally { _browseThrottle.Release(); }
    }

    public virtual async Task<List<PermissionInfo>> GetPermissionsAsync(string driveId, string itemId, CancellationToken ct = default)
    {
        await _browseThrottle.WaitAsync(ct);
        try
        {
            var client = _graphClientFactory.Create();
            var result = await client.Drives[driveId].Items[itemId].Permissions.GetAsync(null, ct);
            var permissions = new List<PermissionInfo>();

            if (result?.Value != null)
            {
                foreach (var perm in result.Value)
                {
                    permissions.Add(new PermissionInfo
                    {
                        Id = perm.Id ?? "",
                        Roles = perm.Roles?.ToList() ?? new List<string>(),
                        GrantedTo = perm.GrantedToV2?.User?.DisplayName
                            ?? perm.GrantedToV2?.Group?.DisplayName
                            ?? "Unknown",
                        GrantedToEmail = perm.GrantedToV2?.User?.Id ?? "",
                        InheritedFrom = perm.InheritedFrom?.Id,
                        IsSharingLink = perm.Link is not null,
                        LinkType = perm.Link?.Type,
                        LinkScope = perm.Link?.Scope,
                        LinkExpirationDateTime = perm.ExpirationDateTime
                    });
                }
            }

            return permissions;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error getting permissions for item");
            throw;
        }
        finally { _browseThrottle.Release(); }
    }

    /// <summary>
    /// Fetches activity history for a specific item via the Graph Activities API.
    /// Returns up to 20 most recent activities (beta endpoint).
    /// </summary>
    public virtual async Task<List<ActivityInfo>> GetItemActivitiesAsync(
        string driveId, string itemId, CancellationToken ct)
    {
        await _browseThrottle.WaitAsync(ct);
        try
        {
            var url = $"https://graph.microsoft.com/beta/drives/{driveId}/items/{itemId}/activities?$top=20";
            var json = await SendResilientAsync(url, "item activities", ct, browse: true);
            using var doc = JsonDocument.Parse(json);

            var activities = new List<ActivityInfo>();
            if (doc.RootElement.TryGetProperty("value", out var items))
            {
                foreach (var item in items.EnumerateArray())
                {
                    // action: first key of the "action" JSON object
                    string? action = null;
                    if (item.TryGetProperty("action", out var actionProp))
                    {
                        foreach (var key in actionProp.EnumerateObject())
                        {
                            // The action is the name of the first property of the "action" object.
                            // An empty object leaves it "unknown".
                            action = key.Name;
                            break;
                        }
                    }

                    // actor: actor.user.displayName
                    string? actor = null;
                    if (item.TryGetProperty("actor", out var actorProp) &&
                        actorProp.TryGetProperty("user", out var userProp) &&
                        userProp.TryGetProperty("displayName", out var displayNameProp))
                    {
                        actor = displayNameProp.GetString();
                    }

                    // timestamp: times.recordedDateTime
                    DateTimeOffset timestamp = default;
                    if (item.TryGetProperty("times", out var timesProp) &&
                        timesProp.TryGetProperty("recordedDateTime", out var dtProp))
                    {
                        var dtStr = dtProp.GetString();
                        if (dtStr is not null)
                            DateTimeOffset.TryParse(dtStr, out timestamp);
                    }

                    activities.Add(new ActivityInfo
                    {
                        Action = action ?? "unknown",
                        Actor = actor ?? "Unknown",
                        Timestamp = timestamp
                    });
                }
            }

            _logger.LogDebug("Retrieved {Count} activities for item", activities.Count);
            return activities;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error getting activities for item");
            throw;
        }
        finally { _browseThrottle.Release(); }
    }

    /// <summary>
    /// Discovers all custom columns defined on a SharePoint list,
    /// filtering out system columns (ContentType, Title, and anything
    /// matching a known-system prefix like _ or odata).
    /// </summary>
    public async Task<List<ListColumnInfo>> GetListColumnsAsync(string siteId, string listId, CancellationToken ct)
    {
        var result = new List<ListColumnInfo>();
        var url = $"https://graph.microsoft.com/v1.0/sites/{siteId}/lists/{listId}/columns";

        while (url != null)
        {
            ct.ThrowIfCancellationRequested();
            // Each page takes a bulk semaphore slot only while its request runs.
            await _bulkThrottle.WaitAsync(ct);
            string page;
            try
            {
                page = await SendResilientAsync(url, $"list-columns({listId})", ct);
            }
            finally
            {
                _bulkThrottle.Release();
            }
            var doc = JsonDocument.Parse(page);
            foreach (var col in doc.RootElement.GetProperty("value").EnumerateArray())
            {
                var name = col.GetProperty("name").GetString() ?? "";
                // Skip read-only / hidden system columns like _ComplianceFlags, _UIVersionString, etc.
                if (col.TryGetProperty("readOnly", out var ro) && ro.GetBoolean()) continue;
                if (col.TryGetProperty("hidden", out var hidden) && hidden.GetBoolean()) continue;
                // Skip anything starting with a known system prefix
                if (SystemColumnPrefixes.Any(p => name.StartsWith(p, StringComparison.OrdinalIgnoreCase))) continue;
                // Skip system columns where Graph didn't set readOnly but they're not user-editable
                if (name == "ContentType" || name == "Title" || name == "FileLeafRef" || name == "FileDirRef") continue;

                var displayName = col.TryGetProperty("displayName", out var dn)
                    ? dn.GetString() ?? name
                    : name;
                var columnType = col.TryGetProperty("type", out var ct2) ? ct2.GetString() ?? "" : "";
                var isRequired = col.TryGetProperty("required", out var req) && req.GetBoolean();

                // Extract choice values for choice columns
                var choiceValues = "";
                if (col.TryGetProperty("choice", out var choice) && choice.TryGetProperty("choices", out var choices))
                    choiceValues = string.Join("|", choices.EnumerateArray().Select(c => c.GetString() ?? ""));

                // Author, Editor, Created and Modified are still returned, but marked as not
                // custom.
                var isCustom = !name.Equals("Author", StringComparison.OrdinalIgnoreCase)
                            && !name.Equals("Editor", StringComparison.OrdinalIgnoreCase)
                            && !name.Equals("Created", StringComparison.OrdinalIgnoreCase)
                            && !name.Equals("Modified", StringComparison.OrdinalIgnoreCase);

                result.Add(new ListColumnInfo
                {
                    ColumnName = name,
                    DisplayName = displayName,
                    ColumnType = columnType,
                    IsRequired = isRequired,
                    IsCustom = isCustom,
                    ChoiceValues = choiceValues
                });
            }
            url = doc.RootElement.TryGetProperty("@odata.nextLink", out var nextProp)
                ? nextProp.GetString() : null;
        }

        _logger.LogDebug("Discovered {Count} columns for list", result.Count);
        return result;
    }

    /// <summary>
    /// Batch-fetches all SharePoint list item field values using the list items API
    /// with $expand=fields. Returns a dictionary keyed by the DriveItem ID (not list item ID).
    /// </summary>
    public async Task<Dictionary<string, Dictionary<string, string>>> GetListItemFieldsBatchAsync(
        string siteId, string listId, CancellationToken ct, Action<int, string>? onProgress = null)
    {
        var result = new Dictionary<string, Dictionary<string, string>>();
        var url = $"https://graph.microsoft.com/v1.0/sites/{siteId}/lists/{listId}/items?$expand=fields,driveItem($select=id)&$top=200";
        var pageCount = 0;

        while (url != null)
        {
            ct.ThrowIfCancellationRequested();
            // Bulk path — list-item field pagination + any subsequent mutation calls
            // (UpdateItemFields, etc.) share the coordinated global throttle gate.
            await _bulkThrottle.WaitAsync(ct);
            string json;
            try
            {
                json = await SendResilientAsync(url, $"list-items-fields({listId}):page{pageCount}", ct);
            }
            finally
            {
                _bulkThrottle.Release();
            }
            var doc = JsonDocument.Parse(json);

            foreach (var li in doc.RootElement.GetProperty("value").EnumerateArray())
            {
                string? driveItemId = null;
                // List items without a drive item, such as entries with a null driveItem, are
                // skipped. The result is keyed by drive item id, not by list item id.
                if (li.TryGetProperty("driveItem", out var di) && di.ValueKind != JsonValueKind.Null)
                    driveItemId = di.TryGetProperty("id", out var did) ? did.GetString() : null;

                if (string.IsNullOrEmpty(driveItemId)) continue;

                if (li.TryGetProperty("fields", out var fields))
                {
                    var fieldDict = new Dictionary<string, string>();
                    foreach (var field in fields.EnumerateObject())
                    {
                        // OData annotations and underscore-prefixed fields are left out.
                        if (field.Name.StartsWith("@odata") || field.Name.StartsWith("_"))
                            continue;
                        // JsonElement.ToString returns the raw text for strings, numbers and
                        // booleans, and JSON text for objects and arrays. A JSON null becomes "".
                        string val = field.Value.ValueKind != JsonValueKind.Null
                            ? (field.Value.ToString() ?? "")
                            : "";
                        fieldDict[field.Name] = val;
                    }
                    // A duplicate drive item id replaces the earlier entry.
                    result[driveItemId] = fieldDict;
                }
            }

            pageCount++;
            onProgress?.Invoke(result.Count, $"Fetched {result.Count} items (page {pageCount})");

            url = doc.RootElement.TryGetProperty("@odata.nextLink", out var next)
                ? next.GetString() : null;
        }

        _logger.LogDebug("Fetched field values for {Count} items from list", result.Count);
        return result;
    }

    public async Task UpdateItemFieldsAsync(string driveId, string itemId, Dictionary<string, string> fields, CancellationToken ct)
    {
        var url = $"https://graph.microsoft.com/v1.0/drives/{driveId}/items/{itemId}/listItem/fields";
        var body = new Dictionary<string, object>();
        foreach (var kv in fields)
            body[kv.Key] = kv.Value;

        var jsonContent = JsonSerializer.Serialize(body);

        var transientRetries = 0;
        while (true)
        {
            ct.ThrowIfCancellationRequested();

            // Wait on the global throttle gate before starting
            await WaitForBulkThrottleGateAsync(ct);

            await _bulkThrottle.WaitAsync(ct);
            try
            {
                var token = await _tokenProvider.GetTokenAsync(ct);

                using var req = new HttpRequestMessage(new HttpMethod("PATCH"), url);
                req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
                req.Content = new StringContent(jsonContent, Encoding.UTF8, "application/json");

                var res = await _bulkHttpClient.SendAsync(req, ct);

                if (res.StatusCode == HttpStatusCode.TooManyRequests)
                {
                    // A 429 engages the shared gate and retries with no limit on attempts. The
                    // finally block releases the semaphore first, and the next pass waits on the
                    // gate before taking a slot again.
                    var retryAfter = ParseRetryAfter(res);
                    SetBulkThrottleGate(retryAfter, $"update-fields({itemId})", ct);
                    continue;
                }

                // 5xx: server errors — retry
                if ((int)res.StatusCode >= 500 && transientRetries < Live.MaxTransientRetries)
                {
                    transientRetries++;
                    var waitSeconds = transientRetries * Live.RetryBaseDelaySeconds;
                    var jitterMs = Random.Shared.Next(0, 3000);
                    _logger.LogWarning("Server error ({Status}) updating item fields (attempt {Attempt}/{Max}). Retrying...",
                        res.StatusCode, transientRetries, Live.MaxTransientRetries);
                    await Task.Delay(waitSeconds * 1000 + jitterMs, ct);
                    continue;
                }

                res.EnsureSuccessStatusCode();
                _logger.LogDebug("Updated {Count} fields for item", fields.Count);
                break;
            }
            finally
            {
                _bulkThrottle.Release();
            }
        }
    }

    public async Task RenameItemAsync(string driveId, string itemId, string newName, CancellationToken ct)
    {
        var url = $"https://graph.microsoft.com/v1.0/drives/{driveId}/items/{itemId}";
        var body = new { name = newName };
        var jsonContent = JsonSerializer.Serialize(body);

        var transientRetries = 0;
        while (true)
        {
            ct.ThrowIfCancellationRequested();

            // Block if a 429 gate is active from another thread
            await WaitForBulkThrottleGateAsync(ct);

            // Respect bulk throttling — limits concurrent bulk requests
            await _bulkThrottle.WaitAsync(ct);
            try
            {
                var token = await _tokenProvider.GetTokenAsync(ct);

                using var req = new HttpRequestMessage(new HttpMethod("PATCH"), url);
                req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
                req.Content = new StringContent(jsonContent, Encoding.UTF8, "application/json");

                var res = await _bulkHttpClient.SendAsync(req, ct);

                // 429: throttled — engage gate for all threads
                if (res.StatusCode == HttpStatusCode.TooManyRequests)
                {
                    var retryAfter = ParseRetryAfter(res);
                    SetBulkThrottleGate(retryAfter, $"rename({itemId})", ct);
                    // The continue runs the finally block, which frees the slot before this caller
                    // waits on the gate.
                    continue;
                }

                // 5xx: server errors — retry
                if ((int)res.StatusCode >= 500 && transientRetries < Live.MaxTransientRetries)
                {
                    transientRetries++;
                    var waitSeconds = transientRetries * Live.RetryBaseDelaySeconds;
                    var jitterMs = Random.Shared.Next(0, 3000);
                    _logger.LogWarning("Server error ({Status}) renaming item (attempt {Attempt}/{Max}). Retrying...",
                        res.StatusCode, transientRetries, Live.MaxTransientRetries);
                    await Task.Delay(waitSeconds * 1000 + jitterMs, ct);
                    continue;
                }

                // Other errors: throw
                res.EnsureSuccessStatusCode();
                _logger.LogInformation("Renamed item to '{NewName}'", newName);
                break;
            }
            finally
            {
                _bulkThrottle.Release();
            }
        }
    }

    public async Task DeleteItemAsync(string driveId, string itemId, CancellationToken ct)
    {
        var url = $"https://graph.microsoft.com/v1.0/drives/{driveId}/items/{itemId}";

        var transientRetries = 0;
        while (true)
        {
            ct.ThrowIfCancellationRequested();

            // Block if a 429 gate is active from another thread
            await WaitForBulkThrottleGateAsync(ct);

            // Respect bulk throttling — limits concurrent bulk requests
            await _bulkThrottle.WaitAsync(ct);
            try
            {
                var token = await _tokenProvider.GetTokenAsync(ct);

                using var req = new HttpRequestMessage(HttpMethod.Delete, url);
                req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);

                var res = await _bulkHttpClient.SendAsync(req, ct);

                if (res.StatusCode == HttpStatusCode.TooManyRequests)
                {
                    var retryAfter = ParseRetryAfter(res);
                    SetBulkThrottleGate(retryAfter, $"delete({itemId})", ct);
                    continue;
                }

                // 5xx: server errors — retry the idempotent delete so a single transient
                // Graph 5xx does not surface as a hard "Delete failed".
                if ((int)res.StatusCode >= 500 && transientRetries < Live.MaxTransientRetries)
                {
                    transientRetries++;
                    var waitSeconds = transientRetries * Live.RetryBaseDelaySeconds;
                    var jitterMs = Random.Shared.Next(0, 3000);
                    _logger.LogWarning("Server error ({Status}) deleting item (attempt {Attempt}/{Max}). Retrying...",
                        res.StatusCode, transientRetries, Live.MaxTransientRetries);
                    await Task.Delay(waitSeconds * 1000 + jitterMs, ct);
                    continue;
                }

                res.EnsureSuccessStatusCode();
                _logger.LogInformation("Deleted item");
                break;
            }
            finally
            {
                _bulkThrottle.Release();
            }
        }
    }

    public async Task<BulkDeleteResult> DeleteItemsAsync(IReadOnlyList<(string DriveId, string ItemId)> items, Func<int, int, int, Task>? onProgress = null, CancellationToken ct = default)
    {
        var total = items.Count;
        var deleted = 0;
        var failed = 0;
        var errors = new List<string>();
        var deletedItemIds = new List<string>();
        // A batch size of zero or less falls back to 20 requests per $batch call.
        var maxBatchSize = Live.GraphBatchMaxSize > 0 ? Live.GraphBatchMaxSize : 20;

        for (var offset = 0; offset < total; offset += maxBatchSize)
        {
            ct.ThrowIfCancellationRequested();

            // Chunks are sent one after another, and progress is reported after each chunk.
            var chunk = items.Skip(offset).Take(maxBatchSize).ToList();
            var result = await SendDeleteBatchWithRetryAsync(chunk, ct);

            deleted += result.Deleted;
            failed += result.Failed;
            errors.AddRange(result.Errors);
            deletedItemIds.AddRange(result.DeletedItemIds);

            if (onProgress is not null)
                await onProgress(deleted, failed, total);
        }

        return new BulkDeleteResult { Deleted = deleted, Failed = failed, Errors = errors, DeletedItemIds = deletedItemIds };
    }

    private const string GraphBatchUrl = "https://graph.microsoft.com/v1.0/$batch";

    /// <summary>
    /// Sends a single batch of delete requests to Graph API with retry logic.
    /// Handles 429 throttling and server errors with linear backoff.
    /// </summary>
    private async Task<BulkDeleteResult> SendDeleteBatchWithRetryAsync(
        List<(string DriveId, string ItemId)> chunk, CancellationToken ct)
    {
        // Retry count from configuration; 3 when the configured value is negative
        var maxRetries = Live.GraphBatchMaxRetries >= 0 ? Live.GraphBatchMaxRetries : 3;

        // One semaphore slot is held across every attempt for this chunk, including throttle
        // waits.
        await _bulkThrottle.WaitAsync(ct);
        try
        {
            // Every 429 uses up one attempt. A chunk that keeps being throttled ends with the
            // exhausted-retries result.
            for (var attempt = 0; attempt < maxRetries; attempt++)
            {
                ct.ThrowIfCancellationRequested();

                // Respect any active throttle gate
                await WaitForBulkThrottleGateAsync(ct);

                var token = await _tokenProvider.GetTokenAsync(ct);
                var requestObj = BuildBatchDeletePayload(chunk);

                using var request = new HttpRequestMessage(HttpMethod.Post, GraphBatchUrl);
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
                request.Content = new StringContent(
                    JsonSerializer.Serialize(requestObj, GraphBatchJsonContext.Default.GraphBatchRequest),
                    Encoding.UTF8, "application/json");

                using var response = await _bulkHttpClient.SendAsync(request, ct);

                // 429: throttled -- engage gate and retry
                if (response.StatusCode == HttpStatusCode.TooManyRequests)
                {
                    var retryAfter = ParseRetryAfter(response);
                    _logger.LogWarning("Graph API batch delete throttled (429). Retrying after {RetryAfterSeconds}s (attempt {Attempt}/{MaxRetries})",
                        retryAfter, attempt + 1, maxRetries);

                    SetBulkThrottleGate(retryAfter, "batch delete", ct);
                    await WaitForBulkThrottleGateAsync(ct);
                    continue;
                }

                // 5xx or other failures: check if we should retry
                if (!response.IsSuccessStatusCode)
                {
                    // Retry on server errors (500-599) and request timeouts
                    if (((int)response.StatusCode >= 500 || response.StatusCode == HttpStatusCode.RequestTimeout)
                        && attempt < maxRetries - 1)
                    {
                        var waitSeconds = (attempt + 1) * Live.RetryBaseDelaySeconds;
                        var jitterMs = Random.Shared.Next(0, 3000);
                        _logger.LogWarning("Graph API batch delete server error ({Status}) (attempt {Attempt}/{MaxRetries}). Retrying in {Wait}s...",
                            response.StatusCode, attempt + 1, maxRetries, waitSeconds);
                        await Task.Delay(waitSeconds * 1000 + jitterMs, ct);
                        continue;
                    }

                    _logger.LogError("Graph API batch delete failed with {Status} after {Attempt} attempt(s)",
                        response.StatusCode, attempt + 1);
                    return new BulkDeleteResult
                    {
                        Deleted = 0,
                        Failed = chunk.Count,
                        Errors = chunk.Select(c => $"{c.ItemId}: Batch delete failed with HTTP {(int)response.StatusCode} ({response.StatusCode})").ToList()
                    };
                }

                // Parse batch response
                var json = await response.Content.ReadAsStringAsync(ct);
                var batchResponse = JsonSerializer.Deserialize(json, GraphBatchJsonContext.Default.GraphBatchResponse);

                // A 2xx for the batch only means the envelope was accepted. Each item's own status
                // is judged in the response processing.
                return ProcessBatchDeleteResponse(chunk, batchResponse);
            }

            // If we exhausted retries, return what we have
            _logger.LogError("Graph API batch delete failed after {MaxRetries} retries", maxRetries);
            return new BulkDeleteResult
            {
                Deleted = 0,
                Failed = chunk.Count,
                Errors = chunk.Select(c => $"{c.ItemId}: Throttled after {maxRetries} retries").ToList()
            };
        }
        finally
        {
            _bulkThrottle.Release();
        }
    }

    /// <summary>
    /// Builds the JSON payload for a batch delete request.
    /// Each item gets an id (its index in the chunk), method DELETE, and url path.
    /// </summary>
    private static GraphBatchRequest BuildBatchDeletePayload(List<(string DriveId, string ItemId)> chunk)
    {
        var requests = new List<GraphBatchRequestItem>(chunk.Count);
        for (var i = 0; i < chunk.Count; i++)
        {
            var (driveId, itemId) = chunk[i];
            requests.Add(new GraphBatchRequestItem
            {
                Id = i.ToString(),
                Method = "DELETE",
                Url = $"/drives/{driveId}/items/{itemId}"
            });
        }

        return new GraphBatchRequest { Requests = requests };
    }

    /// <summary>
    /// Processes the response body of a successful batch delete request.
    /// Tracks which items were deleted (2xx) vs failed (4xx/5xx).
    /// </summary>
    private BulkDeleteResult ProcessBatchDeleteResponse(
        List<(string DriveId, string ItemId)> chunk,
        GraphBatchResponse? batchResponse)
    {
        var deleted = 0;
        var failed = 0;
        var errors = new List<string>();
        var deletedItemIds = new List<string>();

        if (batchResponse?.Responses is null)
        {
            _logger.LogError("Graph API batch delete response was null or had no responses");
            return new BulkDeleteResult
            {
                Deleted = 0,
                Failed = chunk.Count,
                Errors = chunk.Select(i => $"{i.ItemId}: No response from batch").ToList()
            };
        }

        // Track which indices we've seen a response for
        var seenIndices = new HashSet<int>();

        foreach (var response in batchResponse.Responses)
        {
            // A response id that does not parse or is out of range counts as a failure but is not
            // tied to any item.
            if (!int.TryParse(response.Id, out var index) || index < 0 || index >= chunk.Count)
            {
                _logger.LogWarning("Unexpected batch delete response id: {ResponseId}", response.Id);
                failed++;
                continue;
            }

            seenIndices.Add(index);
            var (_, itemId) = chunk[index];

            // Any 2xx status, such as 204, counts the item as deleted.
            if (response.Status is >= 200 and < 300)
            {
                deleted++;
                deletedItemIds.Add(itemId);
            }
            else
            {
                failed++;
                var errorMsg = response.Body?.Error?.Message ?? $"HTTP {response.Status}";
                errors.Add($"{itemId}: {errorMsg}");
                _logger.LogWarning("Batch delete failed for item {ItemId}: {StatusCode} - {Error}",
                    itemId, response.Status, errorMsg);
            }
        }

        // Any indices we didn't see a response for count as failed
        for (var i = 0; i < chunk.Count; i++)
        {
            if (!seenIndices.Contains(i))
            {
                failed++;
                errors.Add($"{chunk[i].ItemId}: No response received from batch");
                _logger.LogWarning("No batch delete response for item {ItemId}", chunk[i].ItemId);
            }
        }

        return new BulkDeleteResult { Deleted = deleted, Failed = failed, Errors = errors, DeletedItemIds = deletedItemIds };
    }

    public async Task DeleteItemPermissionAsync(string driveId, string itemId, string permissionId, CancellationToken ct)
    {
        var url = $"https://graph.microsoft.com/v1.0/drives/{driveId}/items/{itemId}/permissions/{permissionId}";

        var transientRetries = 0;
        while (true)
        {
            ct.ThrowIfCancellationRequested();

            // Block if a 429 gate is active from another thread
            await WaitForBulkThrottleGateAsync(ct);

            await _bulkThrottle.WaitAsync(ct);
            try
            {
                var token = await _tokenProvider.GetTokenAsync(ct);

                using var req = new HttpRequestMessage(HttpMethod.Delete, url);
                req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);

                var res = await _bulkHttpClient.SendAsync(req, ct);

                if (res.StatusCode == HttpStatusCode.TooManyRequests)
                {
                    var retryAfter = ParseRetryAfter(res);
                    SetBulkThrottleGate(retryAfter, $"deletePermission({permissionId})", ct);
                    continue;
                }

                // 5xx: server errors — retry
                if ((int)res.StatusCode >= 500 && transientRetries < Live.MaxTransientRetries)
                {
                    transientRetries++;
                    var waitSeconds = transientRetries * Live.RetryBaseDelaySeconds;
                    var jitterMs = Random.Shared.Next(0, 3000);
                    _logger.LogWarning("Server error ({Status}) deleting permission (attempt {Attempt}/{Max}). Retrying...",
                        res.StatusCode, transientRetries, Live.MaxTransientRetries);
                    await Task.Delay(waitSeconds * 1000 + jitterMs, ct);
                    continue;
                }

                res.EnsureSuccessStatusCode();
                _logger.LogInformation("Deleted permission {PermissionId} on item {ItemId}", permissionId, itemId);
                break;
            }
            finally
            {
                _bulkThrottle.Release();
            }
        }
    }

    public virtual async Task<List<DriveItemInfo>> SearchAsync(string driveId, string query, CancellationToken ct = default)
    {
        await _browseThrottle.WaitAsync(ct);
        try
        {
            var client = _graphClientFactory.Create();
            var response = await client.Drives[driveId].SearchWithQ(query).GetAsSearchWithQGetResponseAsync(null, ct);
            var items = new List<DriveItemInfo>();

            if (response?.Value != null)
            {
                foreach (var item in response.Value)
                    items.Add(MapDriveItem(item));
            }

            _logger.LogInformation("Search '{Query}': {Count} results", query, items.Count);
            return items;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error searching for '{Query}'", query);
            throw;
        }
        finally { _browseThrottle.Release(); }
    }

    /// <summary>
    /// Normalizes a Graph API ParentReference.Path value from a delta response into a
    /// drive-relative, leading-slash-free path.
    /// <para>
    /// Delta API returns paths shaped like "/drives/{driveId}/root:/Folder/Sub".
    /// Everything up to and including "root:" is stripped along with the leading slash.
    /// Paths without a "root:" segment normalize to an empty string.
    /// </para>
    /// </summary>
    private static string NormalizeDeltaParentPath(string graphPath)
    {
        var span = graphPath.AsSpan();
        var rootIdx = span.IndexOf("root:".AsSpan(), StringComparison.Ordinal);
        if (rootIdx < 0) return ""; // paths with no root: segment
        // Five characters are skipped because that is the length of "root:". "/drives/x/root:/A/B"
        // becomes "A/B", and "/drives/x/root:" becomes "".
        span = span.Slice(rootIdx + 5).TrimStart('/');
        return span.Length > 0 ? span.ToString() : "";
    }

    /// <summary>
    /// Maps raw JSON from a Graph API delta response directly to a DriveItemInfo,
    /// bypassing Kiota SDK deserialization.
    /// </summary>
    private static DriveItemInfo ParseDriveItemFromJson(JsonElement el)
    {
        return new DriveItemInfo
        {
            Id = el.TryGetProperty("id", out var idEl) ? idEl.GetString() ?? "" : "",
            Name = el.TryGetProperty("name", out var nameEl) ? nameEl.GetString() ?? "" : "",
            Size = el.TryGetProperty("size", out var sizeEl) ? sizeEl.GetInt64() : 0,
            LastModified = el.TryGetProperty("lastModifiedDateTime", out var lmEl)
                && lmEl.ValueKind != JsonValueKind.Null
                ? lmEl.GetDateTimeOffset().UtcDateTime : null,
            LastModifiedBy = el.TryGetProperty("lastModifiedBy", out var lmbEl)
                && lmbEl.TryGetProperty("user", out var lmbUser)
                && lmbUser.TryGetProperty("displayName", out var lmbName)
                ? lmbName.GetString() ?? "" : "",
            CreatedDateTime = el.TryGetProperty("createdDateTime", out var cdEl)
                && cdEl.ValueKind != JsonValueKind.Null
                ? cdEl.GetDateTimeOffset().UtcDateTime : null,
            CreatedBy = el.TryGetProperty("createdBy", out var cbEl)
                && cbEl.TryGetProperty("user", out var cbUser)
                && cbUser.TryGetProperty("displayName", out var cbName)
                ? cbName.GetString() ?? "" : "",
            IsFolder = el.TryGetProperty("folder", out _),
            ChildCount = el.TryGetProperty("folder", out var folderEl)
                && folderEl.TryGetProperty("childCount", out var ccEl)
                ? ccEl.GetInt32() : 0,
            MimeType = el.TryGetProperty("file", out var fileEl)
                && fileEl.TryGetProperty("mimeType", out var mtEl)
                ? mtEl.GetString() ?? "" : "",
            QuickXorHash = el.TryGetProperty("file", out var hashFileEl)
                && hashFileEl.TryGetProperty("hashes", out var hashesEl)
                && hashesEl.TryGetProperty("quickXorHash", out var qxEl)
                ? qxEl.GetString() : null,
            WebUrl = el.TryGetProperty("webUrl", out var wuEl)
                ? wuEl.GetString() ?? "" : "",
            ParentPath = el.TryGetProperty("parentReference", out var prEl)
                && prEl.TryGetProperty("path", out var pathEl)
                ? pathEl.GetString() ?? "" : "",
            ParentId = el.TryGetProperty("parentReference", out var prIdEl)
                && prIdEl.TryGetProperty("id", out var pidEl)
                ? pidEl.GetString() ?? "" : "",
            DriveId = el.TryGetProperty("parentReference", out var prDriveIdEl)
                && prDriveIdEl.TryGetProperty("driveId", out var parentDriveIdEl)
                ? parentDriveIdEl.GetString() ?? "" : "",
            SpUniqueId = el.TryGetProperty("sharepointIds", out var spIdEl)
                && spIdEl.TryGetProperty("listItemUniqueId", out var spUniqueIdEl)
                ? spUniqueIdEl.GetString() : null,
        };
    }

    /// <summary>
    /// Sums the sizes of the prior (archived) versions in a Graph
    /// <c>/items/{id}/versions</c> <c>value</c> array.
    ///
    /// The array is ordered newest-first and its first element is the current
    /// version, whose size equals the item's Size (already counted by callers).
    /// This helper skips index 0 and sums only the prior versions, which is the
    /// definition of "extra bytes consumed by versioning." See spec-29-W6 AC-3.
    /// </summary>
    internal static long SumPriorVersionBytes(JsonElement versionsValueArray)
    {
        long sum = 0;
        int index = 0;
        foreach (var ver in versionsValueArray.EnumerateArray())
        {
            // The first entry is the current version, whose size is already counted in the item's
            // Size.
            if (index++ == 0) continue; // skip current version — already counted via Item.Size
            if (!ver.TryGetProperty("size", out var sizeEl)) continue;
            // Versions without a numeric size add nothing.
            if (sizeEl.ValueKind != JsonValueKind.Number) continue;
            sum += sizeEl.GetInt64();
        }
        return sum;
    }

    /// <summary>
    /// Fetches the GraphDriveItemVersion.size for every file item in parallel using
    /// <c>SemaphoreSlim(8)</c>, sums the bytes, and returns the total.
    /// See spec-29-W6 AC-3.
    ///
    /// Graph returns the current version first (already counted via Item.Size)
    /// followed by archived versions — the method sums only the prior ones
    /// via <see cref="SumPriorVersionBytes"/>.
    /// Per-item failures contribute 0 — scan must never abort on a single failed lookup.
    /// </summary>
    public async Task<long> GetVersionSizeBytesForItemsAsync(
        string driveId, IReadOnlyList<string> fileItemIds, CancellationToken ct)
    {
        // This semaphore caps concurrent version lookups at 8.
        using var throttle = new SemaphoreSlim(8);
        long total = 0;

        var tasks = fileItemIds.Select(async itemId =>
        {
            await throttle.WaitAsync(ct);
            try
            {
                var url = $"https://graph.microsoft.com/v1.0/drives/{driveId}/items/{itemId}/versions?$select=size";
                var json = await SendResilientAsync(url, $"versions({itemId})", ct);
                using var doc = JsonDocument.Parse(json);
                if (!doc.RootElement.TryGetProperty("value", out var versions)) return 0L;
                return SumPriorVersionBytes(versions);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                _logger.LogDebug(ex, "Version-size lookup failed for item {ItemId} — contributing 0 bytes.", itemId);
                // A failed lookup adds 0 bytes. Cancellation still propagates.
                return 0L;
            }
            finally
            {
                throttle.Release();
            }
        });

        foreach (var task in tasks)
        {
            var v = await task;
            // The total is summed with Interlocked.Add.
            Interlocked.Add(ref total, v);
        }

        return total;
    }

    // -----------------------------------------------------------------
    // spec-36 W2 — reports.getSharePointSiteUsageDetail
    // -----------------------------------------------------------------

    private const string UsageReportPeriod = "D180";
    private const int UsageReportPageSize = 999;

    /// <summary>
    /// spec-36 W2: fetches <c>getSharePointSiteUsageDetail(period='D180')</c>, pages through
    /// every row via <c>@odata.nextLink</c>, and returns one
    /// <see cref="SiteUsageDetail"/> per row. Accept: application/json is forced so the
    /// report is returned as JSON rather than CSV.
    /// A 403 from <c>SendResilientAsync</c> means <c>Reports.Read.All</c> isn't consented —
    /// the method catches <see cref="HttpRequestException"/> with <c>StatusCode == Forbidden</c>
    /// and returns a <see cref="SiteUsageReport"/> with <c>ConsentAbsent = true</c> so
    /// the caller can surface the retry envelope instead of aborting the size scan.
    /// </summary>
    public async Task<SiteUsageReport> GetSharePointSiteUsageDetailAsync(CancellationToken ct)
    {
        // This requests the 180-day period with up to 999 rows per page.
        var url = $"{GraphApiOrigin}v1.0/reports/getSharePointSiteUsageDetail(period='{UsageReportPeriod}')?$top={UsageReportPageSize}";
        var acceptJsonHeaders = new (string Name, string Value)[]
        {
            ("Accept", "application/json")
        };

        var rows = new List<SiteUsageDetail>();
        while (!string.IsNullOrEmpty(url))
        {
            ct.ThrowIfCancellationRequested();
            // Route through the coordinated bulk throttle gate so a concurrent 429 from any writer
            // suspends all traffic.
            await WaitForBulkThrottleGateAsync(ct);
            await _bulkThrottle.WaitAsync(ct);
            string json;
            try
            {
                // The Accept header is forced so the report comes back as JSON rather than CSV.
                json = await SendResilientAsync(url, "site-usage-detail", ct, browse: false, headers: acceptJsonHeaders);
            }
            catch (HttpRequestException ex) when (ex.StatusCode == HttpStatusCode.Forbidden)
            {
                _logger.LogDebug("getSharePointSiteUsageDetail returned 403 — Reports.Read.All consent absent; returning ConsentAbsent envelope");
                return new SiteUsageReport(ConsentAbsent: true, Rows: Array.Empty<SiteUsageDetail>());
            }
            finally
            {
                _bulkThrottle.Release();
            }

            using var doc = JsonDocument.Parse(json);
            if (doc.RootElement.TryGetProperty("value", out var value))
            {
                foreach (var row in value.EnumerateArray())
                {
                    var parsed = ParseSiteUsageDetailRow(row);
                    if (parsed is not null) rows.Add(parsed);
                }
            }

            url = doc.RootElement.TryGetProperty("@odata.nextLink", out var nl) ? nl.GetString() : null;
        }

        _logger.LogDebug("Site usage detail report: {Count} sites fetched", rows.Count);
        return new SiteUsageReport(ConsentAbsent: false, Rows: rows);
    }

    /// <summary>
    /// Graph's usage-detail rows use display-labeled keys ("Site URL", "Owner Display Name",
    /// "Storage Used (Byte)", "Last Activity Date"). The raw OData JSON sometimes also
    /// includes camelCase aliases depending on the Prefer header; we check both.
    /// </summary>
    internal static SiteUsageDetail? ParseSiteUsageDetailRow(JsonElement row)
    {
        string? siteUrl = null;
        if (row.TryGetProperty("Site URL", out var su)) siteUrl = su.GetString();
        else if (row.TryGetProperty("siteUrl", out var su2)) siteUrl = su2.GetString();

        string? lastActivity = null;
        if (row.TryGetProperty("Last Activity Date", out var la)) lastActivity = la.GetString();
        else if (row.TryGetProperty("lastActivityDate", out var la2)) lastActivity = la2.GetString();

        long storageUsed = 0;
        // Only numeric values are read. A string or missing storage value leaves 0.
        if (row.TryGetProperty("Storage Used (Byte)", out var su3) && su3.ValueKind == JsonValueKind.Number)
        {
            try { storageUsed = su3.GetInt64(); }
            catch (FormatException) { storageUsed = 0; }
        }
        else if (row.TryGetProperty("storageUsedInBytes", out var su4) && su4.ValueKind == JsonValueKind.Number)
        {
            try { storageUsed = su4.GetInt64(); }
            catch (FormatException) { storageUsed = 0; }
        }

        // Rows without a site URL are dropped.
        if (string.IsNullOrEmpty(siteUrl)) return null;

        DateTime? parsedDate = null;
        if (!string.IsNullOrEmpty(lastActivity) &&
            DateTime.TryParse(lastActivity, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var d))
        {
            // Normalise to a UTC date-only component so the cache DateTimeOffset parser stays stable.
            parsedDate = d.Date == DateTime.MinValue.Date
                ? null
                : DateTime.SpecifyKind(d.Date, DateTimeKind.Utc);
        }

        return new SiteUsageDetail(SiteUrl: siteUrl, LastActivityDate: parsedDate, StorageUsedBytes: storageUsed);
    }

    /// <summary>Maps a DriveItem SDK model to DriveItemInfo, extracting DriveId from ParentReference.</summary>
    private static DriveItemInfo MapDriveItem(DriveItem item) => new()
    {
        Id = item.Id ?? "",
        Name = item.Name ?? "",
        Size = item.Size ?? 0,
        LastModified = item.LastModifiedDateTime?.UtcDateTime,
        LastModifiedBy = item.LastModifiedBy?.User?.DisplayName ?? "",
        CreatedDateTime = item.CreatedDateTime?.UtcDateTime,
        CreatedBy = item.CreatedBy?.User?.DisplayName ?? "",
        IsFolder = item.Folder != null,
        ChildCount = item.Folder?.ChildCount ?? 0,
        MimeType = item.File?.MimeType ?? "",
        QuickXorHash = item.File?.Hashes?.QuickXorHash,
        WebUrl = item.WebUrl ?? "",
        ParentPath = item.ParentReference?.Path ?? "",
        ParentId = item.ParentReference?.Id ?? "",
        DriveId = item.ParentReference?.DriveId ?? "",
        SpUniqueId = item.SharepointIds?.ListItemUniqueId
    };

    // Name prefixes of SharePoint system columns that should not be treated as
    // user-defined metadata columns (matched case-insensitively with StartsWith).
    private static readonly HashSet<string> SystemColumnPrefixes = new(StringComparer.OrdinalIgnoreCase)
    {
        "_",
        "odata",
        "Edit",
        "LinkTitle",
        "DocIcon",
        "ItemChildCount",
        "FolderChildCount",
        "AppAuthor",
        "AppEditor",
        "ComplianceAssetId",
        "SMTotalFileStreamSize",
        "SMLastModifiedDate",
        "SMTotalSize",
    };

    // -----------------------------------------------------------------
    // Graph $batch payload models
    // -----------------------------------------------------------------

    internal sealed class GraphBatchRequest
    {
        [JsonPropertyName("requests")]
        public List<GraphBatchRequestItem> Requests { get; set; } = new();
    }

    internal sealed class GraphBatchRequestItem
    {
        [JsonPropertyName("id")]
        public string Id { get; set; } = "";

        [JsonPropertyName("method")]
        public string Method { get; set; } = "";

        [JsonPropertyName("url")]
        public string Url { get; set; } = "";
    }

    internal sealed class GraphBatchResponse
    {
        [JsonPropertyName("responses")]
        public List<GraphBatchResponseItem> Responses { get; set; } = new();
    }

    internal sealed class GraphBatchResponseItem
    {
        [JsonPropertyName("status")]
        public int Status { get; set; }

        [JsonPropertyName("body")]
        public GraphBatchResponseBody? Body { get; set; }

        [JsonPropertyName("id")]
        public string Id { get; set; } = "";
    }

    internal sealed class GraphBatchResponseBody
    {
        [JsonPropertyName("error")]
        public GraphBatchResponseError? Error { get; set; }
    }

    internal sealed class GraphBatchResponseError
    {
        [JsonPropertyName("code")]
        public string Code { get; set; } = "";

        [JsonPropertyName("message")]
        public string Message { get; set; } = "";
    }
}
