/*
 * Compares two drive hierarchies item by item after aligning them on relative path. PrepareAsync
 * checks both roots and builds one snapshot per side, or a single shared snapshot when both roots
 * name the same place. ComparePreparedAsync then aligns the snapshots into rows and, depending on
 * the profile, re-checks paired items by content hash, SharePoint fields or permissions. It can
 * also pair unique hash matches as moves or renames, and finally rolls descendant results up into
 * each folder and into an overall summary. Row ids are SHA-256 digests of the normalized path, so
 * a path maps to the same id in every run, and parent ids link rows into a tree.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using Microsoft.Extensions.Logging;
using FenneRia.Models;
using FenneRia.Services.Services.Operations;

namespace FenneRia.Services.Services.Comparison;

/// <summary>Compares two drive hierarchies by their aligned relative paths.</summary>
public sealed class HierarchyComparisonService : IHierarchyComparisonService
{
  /// <summary>
  /// Builds the snapshot for each root; only PrepareAsync calls it.
  /// </summary>
  private readonly IComparisonHierarchyMaterializer _materializer;
  /// <summary>
  /// Null when the two-argument constructor is used; the Content profile then marks every paired
  /// file Unavailable instead of downloading it.
  /// </summary>
  private readonly IGraphDriveService? _drive;
  /// <summary>
  /// Null when the two-argument constructor is used; the Permissions and SharePointMetadata
  /// profiles then turn their paired rows into Unavailable rows.
  /// </summary>
  private readonly IGraphBrowsingService? _graph;
  /// <summary>
  /// Used only to record per-row failures during deep comparison.
  /// </summary>
  private readonly ILogger<HierarchyComparisonService> _logger;

  /// <summary>Creates a comparison service without access to item content or permissions.</summary>
  public HierarchyComparisonService(
    IComparisonHierarchyMaterializer materializer,
    ILogger<HierarchyComparisonService> logger)
      : this(materializer, null, null, logger) { }

  /// <summary>Creates a comparison service that can inspect content, metadata and permissions after alignment.</summary>
  public HierarchyComparisonService(
    IComparisonHierarchyMaterializer materializer,
    IGraphDriveService? drive,
    IGraphBrowsingService? graph,
    ILogger<HierarchyComparisonService> logger)
  {
    _materializer = materializer;
    _drive = drive;
    _graph = graph;
    _logger = logger;
  }

  /// <inheritdoc />
  public async Task<ComparisonResult> CompareAsync(
    ComparisonRequest request,
    IProgress<ComparisonProgress>? progress = null,
    CancellationToken cancellationToken = default)
  {
    // Runs both phases back to back. A caller that keeps the PreparedComparison can run
    // ComparePreparedAsync with it again without materializing the roots a second time.
    var prepared = await PrepareAsync(request, progress, cancellationToken).ConfigureAwait(false);
    return await ComparePreparedAsync(request, prepared, progress, cancellationToken).ConfigureAwait(false);
  }

  /// <inheritdoc />
  public async Task<PreparedComparison> PrepareAsync(
    ComparisonRequest request,
    IProgress<ComparisonProgress>? progress = null,
    CancellationToken cancellationToken = default)
  {
    ArgumentNullException.ThrowIfNull(request);
    // Only the drive id is required. A blank one throws ArgumentException naming the side that
    // failed.
    ValidateRoot(request.Left, nameof(request.Left));
    ValidateRoot(request.Right, nameof(request.Right));
    progress?.Report(new ComparisonProgress(
      ComparisonRunStage.Resolving,
      0, 0, 0, "Resolving comparison roots…"));

    ComparisonHierarchySnapshot leftSnapshot, rightSnapshot;
    // Roots are treated as identical when they have the same drive id (ordinal), the same
    // normalized path (ignoring case) and the same item id, where null counts as empty.
    if (SameEnumerationRoot(request.Left, request.Right))
    {
      leftSnapshot = await _materializer.MaterializeAsync(
        request.Left, request.Profile, request.ForceIndexRefresh,
        request.AllowLiveFallback, progress, cancellationToken).ConfigureAwait(false);
      // Both sides share one snapshot instance, so alignment pairs each item with itself.
      rightSnapshot = leftSnapshot;
      progress?.Report(new ComparisonProgress(
        ComparisonRunStage.EnumeratingStructure,
        leftSnapshot.Items.Count, leftSnapshot.Items.Count, 0,
        $"Reused {leftSnapshot.Items.Count:N0} items for the identical right root."));
    }
    else
    {
      // Both materializations start before either is awaited, so they run concurrently and report
      // to the same progress sink.
      var leftTask = _materializer.MaterializeAsync(
        request.Left, request.Profile, request.ForceIndexRefresh,
        request.AllowLiveFallback, progress, cancellationToken);
      var rightTask = _materializer.MaterializeAsync(
        request.Right, request.Profile, request.ForceIndexRefresh,
        request.AllowLiveFallback, progress, cancellationToken);
      // If either task faults, WhenAll throws here. The two awaits that follow only unwrap results
      // that are already complete.
      await Task.WhenAll(leftTask, rightTask).ConfigureAwait(false);
      leftSnapshot = await leftTask.ConfigureAwait(false);
      rightSnapshot = await rightTask.ConfigureAwait(false);
    }

    return new PreparedComparison(leftSnapshot, rightSnapshot);
  }

  /// <inheritdoc />
  public async Task<ComparisonResult> ComparePreparedAsync(
    ComparisonRequest request,
    PreparedComparison prepared,
    IProgress<ComparisonProgress>? progress = null,
    CancellationToken cancellationToken = default)
  {
    ArgumentNullException.ThrowIfNull(request);
    ArgumentNullException.ThrowIfNull(prepared);
    ValidateRoot(request.Left, nameof(request.Left));
    ValidateRoot(request.Right, nameof(request.Right));
    // This comparer decides path grouping and ordering, exclusion matching, name equality in move
    // detection, and the folder-descendant prefix test.
    var comparer = request.Profile.CaseSensitiveNames ? StringComparer.Ordinal : StringComparer.OrdinalIgnoreCase;

    // Warnings from both snapshots are merged with exact duplicates removed. Any remaining warning
    // marks the result as partial.
    var warnings = new ConcurrentQueue<string>(prepared.Left.Warnings
      .Concat(prepared.Right.Warnings)
      .Distinct(StringComparer.Ordinal));

    var leftItems = prepared.Left.Items.ToList();
    var rightItems = prepared.Right.Items.ToList();
    var leftAcquisition = prepared.Left.Acquisition;
    var rightAcquisition = prepared.Right.Acquisition;
    var acquisitionPartial = prepared.Left.IsPartial || prepared.Right.IsPartial;

    cancellationToken.ThrowIfCancellationRequested();
    progress?.Report(new ComparisonProgress(
      ComparisonRunStage.ComparingAttributes,
      leftItems.Count, rightItems.Count, 0,
      "Aligning paths and comparing attributes…"));
    // Alignment always runs first. The later stages only replace or reclassify the rows it
    // produces.
    var rows = Align(leftItems, rightItems, request, comparer, cancellationToken);
    // Existence, Quick and any other profile kinds stop at the metadata-only verdicts from
    // alignment.
    if (request.Profile.Kind is ComparisonProfileKind.Content
      or ComparisonProfileKind.Permissions or ComparisonProfileKind.SharePointMetadata)
    {
      rows = await EnrichDeepComparisonAsync(rows, request, progress, cancellationToken).ConfigureAwait(false);
    }
    if (request.Profile.DetectRenamesAndMoves)
    {
      progress?.Report(new ComparisonProgress(
        ComparisonRunStage.DetectingMoves,
        leftItems.Count, rightItems.Count, rows.Count,
        "Detecting renamed and moved items…"));
      // Runs after enrichment. Move detection only looks at LeftOnly and RightOnly rows, and
      // enrichment never touches those.
      rows = DetectMovesAndRenames(rows, request.PathMappings, comparer);
    }
    progress?.Report(new ComparisonProgress(
      ComparisonRunStage.Aggregating,
      leftItems.Count, rightItems.Count, rows.Count,
      "Aggregating folder differences…"));
    // Mutates folder rows in place, so it must run after every stage that replaces rows. Otherwise
    // the aggregates would land on rows that were later discarded.
    AggregateFolders(rows, comparer);
    var summary = Summarize(rows);
    progress?.Report(new ComparisonProgress(
      ComparisonRunStage.Complete,
      leftItems.Count, rightItems.Count, rows.Count,
      $"Compared {rows.Count:N0} aligned items."));

    // The partial flag is set when either snapshot was partial or when any warning was carried
    // over.
    return new ComparisonResult(
      rows,
      summary,
      DateTimeOffset.UtcNow,
      acquisitionPartial || !warnings.IsEmpty,
      warnings.ToArray(),
      leftAcquisition,
      rightAcquisition);
  }

  private async Task<List<ComparisonRow>> EnrichDeepComparisonAsync(
    List<ComparisonRow> rows,
    ComparisonRequest request,
    IProgress<ComparisonProgress>? progress,
    CancellationToken cancellationToken)
  {
    // Takes rows that have both sides, are not excluded and are not alias collisions. Content
    // keeps only file pairs, while permissions and metadata also inspect folders.
    var pairedFiles = rows.Where(row =>
        row.Left is not null && row.Right is not null &&
        !row.IsExcluded && row.Status != ComparisonOverallStatus.AliasCollision &&
        (request.Profile.Kind != ComparisonProfileKind.Content || (!row.Left!.IsFolder && !row.Right!.IsFolder)))
      .ToArray();
    // Nothing to inspect, so the aligned rows are returned unchanged.
    if (pairedFiles.Length == 0) return rows;

    progress?.Report(new ComparisonProgress(
      ComparisonRunStage.ComparingAttributes,
      0, 0, rows.Count,
      request.Profile.Kind switch
      {
        ComparisonProfileKind.Content => "Validating file contents…",
        ComparisonProfileKind.SharePointMetadata => "Comparing SharePoint metadata…",
        _ => "Comparing item permissions…"
      }));

    IReadOnlyDictionary<string, Dictionary<string, string?>>? leftFields = null;
    IReadOnlyDictionary<string, Dictionary<string, string?>>? rightFields = null;
    // Field batches are loaded only when the profile asks for metadata, the graph service is
    // present and both roots carry site and list ids. Otherwise both lookups stay null and
    // CompareMetadata turns each row into an Unavailable row.
    if (request.Profile.Kind == ComparisonProfileKind.SharePointMetadata &&
      _graph is not null &&
      !string.IsNullOrWhiteSpace(request.Left.SiteId) &&
      !string.IsNullOrWhiteSpace(request.Left.ListId) &&
      !string.IsNullOrWhiteSpace(request.Right.SiteId) &&
      !string.IsNullOrWhiteSpace(request.Right.ListId))
    {
      // The two lists are fetched concurrently. CompareMetadata looks each item up in them by item
      // id.
      var fieldResults = await Task.WhenAll(
        _graph.GetListItemFieldsBatchAsync(
          request.Left.SiteId!, request.Left.ListId!, cancellationToken),
        _graph.GetListItemFieldsBatchAsync(
          request.Right.SiteId!, request.Right.ListId!, cancellationToken)).ConfigureAwait(false);
      leftFields = fieldResults[0];
      rightFields = fieldResults[1];
    }

    // Keyed by RowId and concurrent because up to four workers write to it at the same time.
    var replacements = new ConcurrentDictionary<string, ComparisonRow>(StringComparer.Ordinal);
    var completed = 0;
    await Parallel.ForEachAsync(
      pairedFiles,
      new ParallelOptions { MaxDegreeOfParallelism = 4, CancellationToken = cancellationToken },
      async (row, ct) =>
      {
        try
        {
          // Content and permission checks do I/O. The metadata check only reads the field batches
          // loaded above.
          var enriched = request.Profile.Kind switch
          {
            ComparisonProfileKind.Content => await CompareContentAsync(row, ct).ConfigureAwait(false),
            ComparisonProfileKind.Permissions => await ComparePermissionsAsync(row, ct).ConfigureAwait(false),
            _ => CompareMetadata(row, request.Profile, leftFields, rightFields)
          };
          replacements[row.RowId] = enriched;
        }
        catch (OperationCanceledException)
        {
          // Cancellation is rethrown so the whole loop stops, rather than each remaining row being
          // recorded as Unavailable.
          throw;
        }
        catch (Exception ex)
        {
          // Any other failure affects only its own row. The failure is logged, and the row becomes
          // Unavailable with low confidence and a basis kind that matches the profile.
          _logger.LogWarning(ex, "Deep comparison could not inspect aligned path {RelativePath}", row.RelativePath);
          replacements[row.RowId] = ReplaceComparison(
            row,
            ComparisonOverallStatus.Unavailable,
            ComparisonConfidence.Low,
            new ComparisonBasis(
              request.Profile.Kind == ComparisonProfileKind.Content
                ? ComparisonBasisKind.ContentHash
                : request.Profile.Kind == ComparisonProfileKind.Permissions
                  ? ComparisonBasisKind.Permissions
                  : ComparisonBasisKind.Metadata,
              "The requested comparison dimension was unavailable for this item.",
              DefinitiveForProfile: false),
            "The requested comparison dimension was unavailable.");
        }

        // Interlocked keeps the counter exact across workers. Progress goes out on the first item,
        // every 25th item and the last one; with 60 items that is 1, 25, 50 and 60. Failed rows
        // count too.
        var count = Interlocked.Increment(ref completed);
        if (count == 1 || count % 25 == 0 || count == pairedFiles.Length)
        {
          progress?.Report(new ComparisonProgress(
            ComparisonRunStage.ComparingAttributes,
            0, 0, count,
            $"Deep comparison {count:N0} of {pairedFiles.Length:N0} files…"));
        }
      }).ConfigureAwait(false);

    // Rebuilds the list in its original order, swapping in enriched rows by RowId and keeping
    // every uninspected row as it was.
    return rows.Select(row => replacements.TryGetValue(row.RowId, out var replacement) ? replacement : row).ToList();
  }

  /// <summary>
  /// Downloads both files and hashes them with SHA-256. The result is Exact, and it replaces the
  /// QuickXorHash or size-and-time verdict from alignment.
  /// </summary>
  private async Task<ComparisonRow> CompareContentAsync(ComparisonRow row, CancellationToken cancellationToken)
  {
    if (_drive is null)
    {
      return Unavailable(row, ComparisonBasisKind.ContentHash, "Content access is not available.");
    }
    // The await using declarations dispose the streams on every exit path, including the early
    // Unavailable return and exceptions thrown while hashing.
    await using var leftStream = await _drive.GetItemContentAsync(
      row.Left!.DriveId, row.Left.Id, cancellationToken).ConfigureAwait(false);
    await using var rightStream = await _drive.GetItemContentAsync(
      row.Right!.DriveId, row.Right.Id, cancellationToken).ConfigureAwait(false);
    // A missing stream is reported on the row rather than thrown, so the other rows are not
    // affected.
    if (leftStream is null || rightStream is null)
    {
      return Unavailable(row, ComparisonBasisKind.ContentHash, "One or both content streams were unavailable.");
    }

    // Both streams are read concurrently, and each is hashed to the end of its content.
    var hashes = await Task.WhenAll(
      SHA256.HashDataAsync(leftStream, cancellationToken).AsTask(),
      SHA256.HashDataAsync(rightStream, cancellationToken).AsTask()).ConfigureAwait(false);
    var equal = hashes[0].AsSpan().SequenceEqual(hashes[1]);
    return ReplaceComparison(
      row,
      equal ? ComparisonOverallStatus.Equal : ComparisonOverallStatus.ContentDifferent,
      ComparisonConfidence.Exact,
      new ComparisonBasis(
        ComparisonBasisKind.ContentHash,
        equal ? "SHA-256 content hashes match." : "SHA-256 content hashes differ.",
        DefinitiveForProfile: true));
  }

  /// <summary>
  /// Looks up each item's SharePoint fields by item id. A missing batch or a missing entry on
  /// either side gives an Unavailable row.
  /// </summary>
  private static ComparisonRow CompareMetadata(
    ComparisonRow row,
    ComparisonProfile profile,
    IReadOnlyDictionary<string, Dictionary<string, string?>>? leftFields,
    IReadOnlyDictionary<string, Dictionary<string, string?>>? rightFields)
  {
    if (leftFields is null || rightFields is null ||
      !leftFields.TryGetValue(row.Left!.Id, out var left) ||
      !rightFields.TryGetValue(row.Right!.Id, out var right))
    {
      return Unavailable(row, ComparisonBasisKind.Metadata, "SharePoint fields were unavailable for one or both items.");
    }

    // Blank names are dropped from the profile's field list. If nothing is left, the comparison
    // falls back to every field present on either side.
    var selected = profile.MetadataFields?.Where(field => !string.IsNullOrWhiteSpace(field)).ToArray();
    // The fallback set is the case-insensitive union of both key sets, sorted, with exactly the
    // spellings id, ItemChildCount and FolderChildCount removed.
    var fields = selected is { Length: > 0 }
      ? selected
      : left.Keys
        .Union(right.Keys, StringComparer.OrdinalIgnoreCase)
        .Where(field => field is not ("id" or "ItemChildCount" or "FolderChildCount"))
        .OrderBy(field => field, StringComparer.OrdinalIgnoreCase)
        .ToArray();
    // A missing field and a null value both compare as an empty string, and values are compared
    // ordinally. So left {Title:"A", Owner:null} against right {Title:"A"} gives no changes and
    // the text "2 SharePoint fields match."
    var changed = fields.Where(field =>
      !string.Equals(left.GetValueOrDefault(field) ?? "", right.GetValueOrDefault(field) ?? "", StringComparison.Ordinal)).ToArray();
    // A match is reported as EqualByQuickTest, not Equal, even though confidence is Exact. The
    // message names at most five changed fields and adds an ellipsis beyond that.
    return ReplaceComparison(
      row,
      changed.Length == 0 ? ComparisonOverallStatus.EqualByQuickTest : ComparisonOverallStatus.MetadataDifferent,
      ComparisonConfidence.Exact,
      new ComparisonBasis(
        ComparisonBasisKind.Metadata,
        changed.Length == 0
          ? $"{fields.Length:N0} SharePoint fields match."
          : "Metadata differs: " + string.Join(", ", changed.Take(5)) + (changed.Length > 5 ? "…" : ""),
        DefinitiveForProfile: true));
  }

  /// <summary>
  /// Fetches both permission lists concurrently and compares them twice: once on what is granted,
  /// and once also on whether each grant is inherited.
  /// </summary>
  private async Task<ComparisonRow> ComparePermissionsAsync(ComparisonRow row, CancellationToken cancellationToken)
  {
    if (_graph is null)
    {
      return Unavailable(row, ComparisonBasisKind.Permissions, "Permission access is not available.");
    }

    var permissions = await Task.WhenAll(
      _graph.GetPermissionsAsync(row.Left!.DriveId, row.Left.Id, cancellationToken),
      _graph.GetPermissionsAsync(row.Right!.DriveId, row.Right.Id, cancellationToken)).ConfigureAwait(false);
    // Sorting the signatures makes list order irrelevant. SequenceEqual still counts duplicates,
    // so two identical grants do not match a single one.
    var leftSemantic = permissions[0].Select(PermissionSemanticSignature).OrderBy(value => value, StringComparer.Ordinal).ToArray();
    var rightSemantic = permissions[1].Select(PermissionSemanticSignature).OrderBy(value => value, StringComparer.Ordinal).ToArray();
    var semanticallyEqual = leftSemantic.SequenceEqual(rightSemantic, StringComparer.Ordinal);
    var leftProvenance = permissions[0].Select(PermissionProvenanceSignature).OrderBy(value => value, StringComparer.Ordinal).ToArray();
    var rightProvenance = permissions[1].Select(PermissionProvenanceSignature).OrderBy(value => value, StringComparer.Ordinal).ToArray();
    var provenanceEqual = leftProvenance.SequenceEqual(rightProvenance, StringComparer.Ordinal);
    // Both views must match. When only provenance differs, the message says so separately from a
    // difference in the grants themselves.
    var equal = semanticallyEqual && provenanceEqual;
    return ReplaceComparison(
      row,
      equal ? ComparisonOverallStatus.EqualByQuickTest : ComparisonOverallStatus.PermissionsDifferent,
      ComparisonConfidence.Exact,
      new ComparisonBasis(
        ComparisonBasisKind.Permissions,
        equal
          ? $"{leftSemantic.Length:N0} normalized permission assignments and inheritance modes match."
          : semanticallyEqual
            ? "Effective permission assignments match, but inherited-versus-unique provenance differs."
            : $"Effective permission assignments differ ({leftSemantic.Length:N0} left, {rightSemantic.Length:N0} right).",
        DefinitiveForProfile: true));
  }

  /// <summary>
  /// Grantee name and email are trimmed and lowercased, and roles are sorted ignoring case. Link
  /// expiry is converted to UTC round-trip text, so the same instant written with different offsets
  /// produces the same signature.
  /// </summary>
  private static string PermissionSemanticSignature(PermissionInfo permission) =>
    string.Join("|",
      permission.GrantedTo.Trim().ToLowerInvariant(),
      permission.GrantedToEmail.Trim().ToLowerInvariant(),
      string.Join(",", permission.Roles.OrderBy(role => role, StringComparer.OrdinalIgnoreCase)),
      permission.IsSharingLink,
      permission.LinkType ?? "",
      permission.LinkScope ?? "",
      permission.LinkExpirationDateTime?.ToUniversalTime().ToString("O") ?? "");

  /// <summary>
  /// Appends whether InheritedFrom is set. The same grant that is inherited on one side and unique
  /// on the other therefore matches semantically but differs here.
  /// </summary>
  private static string PermissionProvenanceSignature(PermissionInfo permission) =>
    $"{PermissionSemanticSignature(permission)}|inherited:{!string.IsNullOrWhiteSpace(permission.InheritedFrom)}";

  /// <summary>
  /// Gives low confidence and a basis that is not definitive, and copies the reason into Error so
  /// the row carries it as its error text.
  /// </summary>
  private static ComparisonRow Unavailable(ComparisonRow row, ComparisonBasisKind basis, string reason) =>
    ReplaceComparison(row, ComparisonOverallStatus.Unavailable, ComparisonConfidence.Low,
      new ComparisonBasis(basis, reason, DefinitiveForProfile: false), reason);

  /// <summary>
  /// Builds a new row instead of mutating the old one. Identity, tree position, aggregate and UI
  /// flags are kept; status, confidence and error are replaced, and all earlier bases give way to
  /// this single basis.
  /// </summary>
  private static ComparisonRow ReplaceComparison(
    ComparisonRow row,
    ComparisonOverallStatus status,
    ComparisonConfidence confidence,
    ComparisonBasis basis,
    string? error = null)
  {
    return new ComparisonRow
    {
      RowId = row.RowId,
      ParentRowId = row.ParentRowId,
      RelativePath = row.RelativePath,
      Depth = row.Depth,
      Left = row.Left,
      Right = row.Right,
      Status = status,
      Confidence = confidence,
      Bases = [basis],
      Aggregate = row.Aggregate,
      IsExpanded = row.IsExpanded,
      IsSelected = row.IsSelected,
      IsExcluded = row.IsExcluded,
      Error = error
    };
  }
  private static bool SameEnumerationRoot(ComparisonRoot left, ComparisonRoot right) =>
    string.Equals(left.DriveId, right.DriveId, StringComparison.Ordinal) &&
    string.Equals(NormalizePath(left.Path), NormalizePath(right.Path), StringComparison.OrdinalIgnoreCase) &&
    string.Equals(left.ItemId ?? "", right.ItemId ?? "", StringComparison.Ordinal);

  /// <summary>
  /// Expects a normalized path. "a/b/c" gives "a/b", and a top-level "a" gives the empty string,
  /// which marks a root-level row.
  /// </summary>
  private static string ParentPath(string relativePath)
  {
    var separator = relativePath.LastIndexOf('/');
    return separator < 0 ? "" : relativePath[..separator];
  }

  /// <summary>
  /// Groups left items by their own path and right items by their path mapped into the left
  /// namespace. It then emits one row per distinct key in comparer order. Keys are normalized only
  /// when the row is built.
  /// </summary>
  private static List<ComparisonRow> Align(
    IReadOnlyList<ComparisonItem> leftItems,
    IReadOnlyList<ComparisonItem> rightItems,
    ComparisonRequest request,
    StringComparer comparer,
    CancellationToken cancellationToken)
  {
    // Null exclusions mean that no item is excluded.
    var exclusions = request.Exclusions ?? [];
    var leftByPath = leftItems
      .GroupBy(item => item.RelativePath, comparer)
      .ToDictionary(group => group.Key, group => group.ToArray(), comparer);
    // For example, a mapping from right "Archive/2023" to left "Old" files right
    // "Archive/2023/x.docx" under "Old/x.docx", beside the left item of that name.
    var rightByPath = rightItems
      .GroupBy(item => MapRightToLeft(item.RelativePath, request.PathMappings), comparer)
      .ToDictionary(group => group.Key, group => group.ToArray(), comparer);
    var allPaths = new HashSet<string>(leftByPath.Keys, comparer);
    allPaths.UnionWith(rightByPath.Keys);

    var rows = new List<ComparisonRow>(allPaths.Count);
    foreach (var path in allPaths.OrderBy(path => path, comparer))
    {
      cancellationToken.ThrowIfCancellationRequested();
      // An absent side becomes an empty array, so FirstOrDefault yields null and ComparePair
      // classifies the row as one-sided.
      leftByPath.TryGetValue(path, out var leftCandidates);
      rightByPath.TryGetValue(path, out var rightCandidates);
      leftCandidates ??= [];
      rightCandidates ??= [];

      // With a case-insensitive comparer, left items "Docs/A.txt" and "docs/a.txt" fall into one
      // group and take this branch.
      if (leftCandidates.Length > 1 || rightCandidates.Length > 1)
      {
        // Several items on one side resolve to the same aligned path; report the
        // collision instead of silently comparing the wrong item.
        rows.Add(CreateMappingCollisionRow(leftCandidates, rightCandidates, path, exclusions, comparer));
        continue;
      }

      rows.Add(CreateRow(
        leftCandidates.FirstOrDefault(),
        rightCandidates.FirstOrDefault(),
        path,
        request.Profile,
        exclusions,
        comparer));
    }

    return rows;
  }

  /// <summary>
  /// Shows the first candidate from each side in path order so the row still has items to display.
  /// Exclusion takes precedence over the collision report.
  /// </summary>
  private static ComparisonRow CreateMappingCollisionRow(
    IReadOnlyList<ComparisonItem> leftCandidates,
    IReadOnlyList<ComparisonItem> rightCandidates,
    string alignedPath,
    IReadOnlyList<ComparisonExclusion> exclusions,
    StringComparer comparer)
  {
    // The id comes from the normalized path alone, so a collision row and an ordinary row for the
    // same path would get the same id.
    var path = NormalizePath(alignedPath);
    var parentPath = ParentPath(path);
    var excluded = exclusions.Any(rule => MatchesExclusion(path, rule, comparer));
    var reason = $"{leftCandidates.Count:N0} left-side and {rightCandidates.Count:N0} right-side items " +
      "resolve to the same aligned path. Adjust overlapping path mappings before reconciliation.";
    return new ComparisonRow
    {
      RowId = StablePathParentId(path),
      ParentRowId = string.IsNullOrEmpty(parentPath) ? null : StablePathParentId(parentPath),
      RelativePath = path,
      Depth = PathDepth(path),
      Left = leftCandidates.OrderBy(item => item.RelativePath, comparer).FirstOrDefault(),
      Right = rightCandidates.OrderBy(item => item.RelativePath, comparer).FirstOrDefault(),
      Status = excluded ? ComparisonOverallStatus.Excluded : ComparisonOverallStatus.AliasCollision,
      Confidence = excluded ? ComparisonConfidence.Exact : ComparisonConfidence.High,
      Bases = excluded ? [] : [new ComparisonBasis(ComparisonBasisKind.Manual, reason, DefinitiveForProfile: false)],
      IsExcluded = excluded,
      Error = excluded ? null : reason
    };
  }

  /// <summary>
  /// An excluded path is never compared. It gets Exact confidence and no bases, and Summarize
  /// leaves it out.
  /// </summary>
  private static ComparisonRow CreateRow(
    ComparisonItem? left,
    ComparisonItem? right,
    string alignedPath,
    ComparisonProfile profile,
    IReadOnlyList<ComparisonExclusion> exclusions,
    StringComparer comparer)
  {
    var path = NormalizePath(alignedPath);
    var parentPath = ParentPath(path);
    var excluded = exclusions.Any(rule => MatchesExclusion(path, rule, comparer));
    var (status, confidence, bases) = excluded
      ? (ComparisonOverallStatus.Excluded, ComparisonConfidence.Exact, (IReadOnlyList<ComparisonBasis>)[])
      : ComparePair(left, right, profile);

    return new ComparisonRow
    {
      RowId = StablePathParentId(path),
      ParentRowId = string.IsNullOrEmpty(parentPath) ? null : StablePathParentId(parentPath),
      RelativePath = path,
      Depth = PathDepth(path),
      Left = left,
      Right = right,
      Status = status,
      Confidence = confidence,
      Bases = bases,
      IsExcluded = excluded
    };
  }

  /// <summary>
  /// Checks run in this order: missing side, type mismatch, folder or Existence profile,
  /// QuickXorHash, size and time within tolerance, differing times, size alone. The first rule that
  /// applies decides the result.
  /// </summary>
  private static (ComparisonOverallStatus Status, ComparisonConfidence Confidence, IReadOnlyList<ComparisonBasis> Bases)
    ComparePair(ComparisonItem? left, ComparisonItem? right, ComparisonProfile profile)
  {
    if (left is null) return (ComparisonOverallStatus.RightOnly, ComparisonConfidence.Exact,
      [new ComparisonBasis(ComparisonBasisKind.RelativePath, "Item exists only on the right.", true)]);
    if (right is null) return (ComparisonOverallStatus.LeftOnly, ComparisonConfidence.Exact,
      [new ComparisonBasis(ComparisonBasisKind.RelativePath, "Item exists only on the left.", true)]);
    if (left.IsFolder != right.IsFolder) return (ComparisonOverallStatus.TypeConflict, ComparisonConfidence.Exact,
      [new ComparisonBasis(ComparisonBasisKind.RelativePath, "The same relative path has incompatible item types.", true)]);
    // Folders match on path and type alone, because their contents are judged as separate rows and
    // rolled up later by AggregateFolders.
    if (left.IsFolder || profile.Kind == ComparisonProfileKind.Existence) return (ComparisonOverallStatus.EqualByQuickTest,
      ComparisonConfidence.Exact,
      [new ComparisonBasis(ComparisonBasisKind.RelativePath, "Relative path and item type match.", true)]);

    // QuickXorHash is not a cryptographic digest; it is a fast fingerprint.
    if (!string.IsNullOrWhiteSpace(left.QuickXorHash) &&
      !string.IsNullOrWhiteSpace(right.QuickXorHash))
    {
      var hashesMatch = string.Equals(left.QuickXorHash, right.QuickXorHash, StringComparison.Ordinal);
      return (hashesMatch ? ComparisonOverallStatus.Equal : ComparisonOverallStatus.ContentDifferent,
        ComparisonConfidence.High,
        [new ComparisonBasis(ComparisonBasisKind.QuickXorHash,
          hashesMatch ? "QuickXorHash fingerprints match." : "QuickXorHash fingerprints differ.", true)]);
    }

    var sizeMatches = left.Size == right.Size;
    // Both times must be known. With a 2-second tolerance, files modified 1.5 seconds apart count
    // as matching.
    var timestampMatches = left.LastModified is not null && right.LastModified is not null &&
      Math.Abs((left.LastModified.Value - right.LastModified.Value).Duration().Ticks) <= profile.EffectiveTimestampTolerance.Ticks;
    // This basis is definitive only under the Quick profile, because the content itself was not
    // read.
    if (sizeMatches && timestampMatches)
    {
      return (ComparisonOverallStatus.EqualByQuickTest, ComparisonConfidence.Medium,
        [new ComparisonBasis(ComparisonBasisKind.SizeAndTimestamp,
          "Size and normalized modified time match; content was not read.", profile.Kind == ComparisonProfileKind.Quick)]);
    }

    // Reached when both times are known but lie outside the tolerance. The later side wins whether
    // or not the sizes match.
    if (!timestampMatches && left.LastModified is not null && right.LastModified is not null)
    {
      return (left.LastModified > right.LastModified ? ComparisonOverallStatus.NewerOnLeft : ComparisonOverallStatus.NewerOnRight,
        ComparisonConfidence.Exact,
        [new ComparisonBasis(ComparisonBasisKind.SizeAndTimestamp,
          sizeMatches ? "Modified times differ; sizes match." : "Size and modified time differ.",
          profile.Kind == ComparisonProfileKind.Quick)]);
    }

    // Reached only when at least one modified time is missing, leaving size as the only evidence.
    return (sizeMatches ? ComparisonOverallStatus.WeaklyEqual : ComparisonOverallStatus.Different,
      ComparisonConfidence.Low,
      [new ComparisonBasis(ComparisonBasisKind.SizeOnly,
        sizeMatches ? "Sizes match; content and modified time are unavailable." : "Sizes differ.", false)]);
  }

  /// <summary>
  /// Only one-sided files with a non-empty QuickXorHash take part. A hash that occurs exactly once
  /// among left-only rows and exactly once among right-only rows links those two rows.
  /// </summary>
  private static List<ComparisonRow> DetectMovesAndRenames(
    List<ComparisonRow> rows,
    IReadOnlyList<ComparisonPathMapping>? pathMappings,
    StringComparer comparer)
  {
    var leftUnique = rows.Where(row => row.Status == ComparisonOverallStatus.LeftOnly &&
      row.Left is { IsFolder: false, QuickXorHash.Length: > 0 }).ToList();
    var rightUnique = rows.Where(row => row.Status == ComparisonOverallStatus.RightOnly &&
      row.Right is { IsFolder: false, QuickXorHash.Length: > 0 }).ToList();
    var leftCounts = leftUnique.GroupBy(row => row.Left!.QuickXorHash!, StringComparer.Ordinal)
      .ToDictionary(group => group.Key, group => group.ToList(), StringComparer.Ordinal);
    var rightCounts = rightUnique.GroupBy(row => row.Right!.QuickXorHash!, StringComparer.Ordinal)
      .ToDictionary(group => group.Key, group => group.ToList(), StringComparer.Ordinal);
    var paired = new HashSet<string>(StringComparer.Ordinal);
    var replacements = new Dictionary<string, ComparisonRow>(StringComparer.Ordinal);

    foreach (var (hash, lefts) in leftCounts)
    {
      // Ambiguous hashes are skipped. Two left-only files and one right-only file sharing a hash
      // all stay one-sided.
      if (lefts.Count != 1 || !rightCounts.TryGetValue(hash, out var rights) || rights.Count != 1) continue;
      var leftRow = lefts[0];
      var rightRow = rights[0];
      var left = leftRow.Left!;
      var right = rightRow.Right!;
      // The right-only row is removed from the output; its item survives as the Right of the
      // merged row.
      paired.Add(rightRow.RowId);

      var sameName = comparer.Equals(left.Name, right.Name);
      // The right parent is mapped into the left namespace before comparing, so a folder that
      // mapping alone accounts for does not count as a move.
      var samePath = comparer.Equals(left.ParentRelativePath, MapRightToLeft(right.ParentRelativePath, pathMappings));
      var status = sameName
        ? ComparisonOverallStatus.Moved
        : samePath ? ComparisonOverallStatus.Renamed : ComparisonOverallStatus.MovedAndRenamed;
      replacements[leftRow.RowId] = new ComparisonRow
      {
        // After a unique hash match the row is shown at the left item's path;
        // Left and Right still carry each side's own path.
        RowId = StablePathParentId(left.RelativePath),
        ParentRowId = leftRow.ParentRowId,
        RelativePath = left.RelativePath,
        Depth = leftRow.Depth,
        Left = left,
        Right = right,
        Status = status,
        Confidence = ComparisonConfidence.High,
        Bases = [new ComparisonBasis(ComparisonBasisKind.QuickXorHash,
          "Unique matching QuickXorHash indicates the item was renamed or moved.", true)]
      };
    }

    // Drops the absorbed right-only rows, swaps in the merged rows and re-sorts by path with the
    // run's comparer.
    return rows.Where(row => !paired.Contains(row.RowId))
      .Select(row => replacements.TryGetValue(row.RowId, out var replacement) ? replacement : row)
      .OrderBy(row => row.RelativePath, comparer)
      .ToList();
  }

  /// <summary>
  /// Processes folders deepest first, so a subfolder's status is already raised when its parent
  /// counts it.
  /// </summary>
  private static void AggregateFolders(List<ComparisonRow> rows, StringComparer comparer)
  {
    // For example, if "a/b/f.txt" differs, folder "a/b" becomes Different first. Folder "a" then
    // counts two different descendants.
    var folders = rows.Where(row => row.IsFolder).OrderByDescending(row => row.Depth).ToArray();
    for (var folderIndex = 0; folderIndex < folders.Length; folderIndex++)
    {
      var folder = folders[folderIndex];
      // Adding "/" keeps folder "a" from counting "ab/x" as a descendant.
      var prefix = folder.RelativePath.TrimEnd('/') + "/";
      // Every depth below the folder is included, not just direct children.
      var descendants = rows.Where(row => row.RowId != folder.RowId &&
        row.RelativePath.StartsWith(prefix, comparer == StringComparer.Ordinal
          ? StringComparison.Ordinal
          : StringComparison.OrdinalIgnoreCase)).ToArray();
      var summary = Summarize(descendants);
      // The aggregate is marked complete only when no descendant is pending or in error.
      folder.Aggregate = new FolderComparisonAggregate(
        summary.Total, summary.Equal, summary.Different,
        summary.LeftOnly, summary.RightOnly, summary.Conflicts,
        summary.Pending, summary.Errors,
        IsComplete: summary.Pending == 0 && summary.Errors == 0);
      // Only a folder judged equal is raised to Different. One-sided, type-conflict and other
      // statuses on the folder itself stay as they are.
      if (folder.Status is ComparisonOverallStatus.Equal or ComparisonOverallStatus.EqualByQuickTest &&
        (summary.Different > 0 || summary.LeftOnly > 0 || summary.RightOnly > 0 || summary.Conflicts > 0))
      {
        folder.Status = ComparisonOverallStatus.Different;
      }
    }
  }

  /// <summary>
  /// Excluded rows are removed before any bucket is counted. A status that matches no bucket adds
  /// to Total only, so the buckets need not sum to it.
  /// </summary>
  private static ComparisonSummary Summarize(IEnumerable<ComparisonRow> rows)
  {
    var visible = rows.Where(row => row.Status != ComparisonOverallStatus.Excluded).ToArray();
    return new ComparisonSummary(
      visible.Length,
      visible.Count(row => row.Status is ComparisonOverallStatus.Equal or ComparisonOverallStatus.EqualByQuickTest or ComparisonOverallStatus.WeaklyEqual),
      visible.Count(row => row.Status is ComparisonOverallStatus.Different or ComparisonOverallStatus.ContentDifferent or ComparisonOverallStatus.MetadataDifferent or ComparisonOverallStatus.PermissionsDifferent or ComparisonOverallStatus.NewerOnLeft or ComparisonOverallStatus.NewerOnRight or ComparisonOverallStatus.Renamed or ComparisonOverallStatus.Moved or ComparisonOverallStatus.MovedAndRenamed),
      visible.Count(row => row.Status == ComparisonOverallStatus.LeftOnly),
      visible.Count(row => row.Status == ComparisonOverallStatus.RightOnly),
      visible.Count(row => ComparisonStatusFilters.IsConflict(row.Status)),
      visible.Count(row => row.Status is ComparisonOverallStatus.Pending or ComparisonOverallStatus.Loading),
      visible.Count(row => row.Status == ComparisonOverallStatus.Error));
  }

  /// <summary>
  /// Longer right prefixes are tried first, so with mappings "A"→"X" and "A/B"→"Y", "A/B/c" becomes
  /// "Y/c". Matching ignores case regardless of the profile and works on whole segments only.
  /// </summary>
  private static string MapRightToLeft(string rightPath, IReadOnlyList<ComparisonPathMapping>? mappings)
  {
    if (mappings is null) return rightPath;
    foreach (var mapping in mappings.OrderByDescending(item => item.RightPrefix.Length))
    {
      var rightPrefix = NormalizePath(mapping.RightPrefix);
      if (!rightPath.Equals(rightPrefix, StringComparison.OrdinalIgnoreCase) &&
        !rightPath.StartsWith(rightPrefix + "/", StringComparison.OrdinalIgnoreCase)) continue;
      // Whatever follows the matched prefix is attached under the normalized left prefix.
      var suffix = rightPath[rightPrefix.Length..].TrimStart('/');
      return CombinePath(NormalizePath(mapping.LeftPrefix), suffix);
    }
    return rightPath;
  }

  /// <summary>
  /// A prefix rule matches the path itself and everything beneath it. Any other rule matches plain
  /// text at the end of the path, so ".tmp" matches "a/b.tmp" and "b.txt" also matches "a/ab.txt".
  /// </summary>
  private static bool MatchesExclusion(string path, ComparisonExclusion exclusion, StringComparer comparer)
  {
    var pattern = NormalizePath(exclusion.Pattern);
    return exclusion.IsPrefix
      ? path.Equals(pattern, ComparisonFrom(comparer)) || path.StartsWith(pattern + "/", ComparisonFrom(comparer))
      : path.EndsWith(pattern, ComparisonFrom(comparer));
  }

  /// <summary>
  /// Compares comparer references. Only the Ordinal instance maps to ordinal comparison; any other
  /// comparer falls back to ignore-case.
  /// </summary>
  private static StringComparison ComparisonFrom(StringComparer comparer) =>
    comparer == StringComparer.Ordinal ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;

  /// <summary>
  /// The parts are joined with a unit-separator character so that different splits cannot produce
  /// the same text. The id is the first 20 hex characters of the SHA-256 digest.
  /// </summary>
  private static string StableId(string path, string? leftId, string? rightId)
  {
    var material = $"{path}\u001F{leftId}\u001F{rightId}";
    var bytes = SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(material));
    return Convert.ToHexString(bytes)[..20];
  }

  /// <summary>
  /// Item ids are left empty, so ids depend on path alone. A parent id can therefore be computed
  /// from the parent path without finding the parent row.
  /// </summary>
  private static string StablePathParentId(string path) => StableId(path, null, null);

  /// <summary>
  /// Counts separators, so top-level items have depth 0 and "a/b/c" has depth 2.
  /// </summary>
  private static int PathDepth(string path) => string.IsNullOrWhiteSpace(path) ? 0 : path.Count(character => character == '/');

  /// <summary>
  /// Turns backslashes into slashes, trims each segment and drops empty ones. For example, "
  /// \Docs//Sub /a.txt" becomes "Docs/Sub/a.txt", and null becomes "".
  /// </summary>
  private static string NormalizePath(string? path) =>
    string.Join("/", (path ?? "").Replace('\\', '/')
      .Split('/', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));

  private static string CombinePath(string parent, string name)
  {
    var left = NormalizePath(parent);
    var right = NormalizePath(name);
    // If either part is empty, the other part is returned without a separator.
    return left.Length == 0 ? right : right.Length == 0 ? left : left + "/" + right;
  }

  private static void ValidateRoot(ComparisonRoot root, string parameterName)
  {
    // Path and item id may be blank; an empty normalized path stands for the drive root.
    if (string.IsNullOrWhiteSpace(root.DriveId))
      throw new ArgumentException("A drive id is required.", parameterName);
  }
}
