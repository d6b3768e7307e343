/*
 * Declares the comparison contracts: a materializer that snapshots one root's hierarchy under a
 * profile, a job dispatcher, and a service that prepares then compares, or does both in one call.
 * The enums are numbered in declaration order; alias members share another member's value, so they
 * compare and switch as that member, and ToString may give either name.
 */
using System.Runtime;
using FenneRia.Common;
using FenneRia.Services.Services.Remediation;
using Microsoft.Extensions.Logging;
using FenneRia.Diagnostics;
using FenneRia.Services.Services.Operations;
using FenneRia.Services.Services.Settings;

namespace FenneRia.Services.Services.Comparison;

public interface IComparisonHierarchyMaterializer
{
    Task<ComparisonHierarchySnapshot> MaterializeAsync(
        ComparisonRoot root,
        ComparisonProfile profile,
        bool forceIndexRefresh,
        bool allowLiveFallback,
        IProgress<ComparisonProgress>? progress = null,
        CancellationToken cancellationToken = default);
}

public interface IComparisonJobDispatcher
{
    Task<ComparisonJobHandle> QueueAsync(ComparisonRequest request, IProgress<ComparisonProgress>? progress = null, CancellationToken cancellationToken = default);
}

public interface IHierarchyComparisonService
{
    Task<PreparedComparison> PrepareAsync(ComparisonRequest request, IProgress<ComparisonProgress>? progress = null, CancellationToken cancellationToken = default);
    /// <summary>
    /// Takes the prepared result from PrepareAsync together with the request.
    /// </summary>
    Task<ComparisonResult> ComparePreparedAsync(ComparisonRequest request, PreparedComparison prepared, IProgress<ComparisonProgress>? progress = null, CancellationToken cancellationToken = default);
    Task<ComparisonResult> CompareAsync(ComparisonRequest request, IProgress<ComparisonProgress>? progress = null, CancellationToken cancellationToken = default);
}

public enum ComparisonConfidence
{
    Exact,
    High,
    Medium,
    Low,
    Manual,
}

public enum ComparisonAcquisitionKind
{
    CurrentIndex,
    ExactScopedScan,
    AncestorScopedScan,
    RootScan,
    RootDelta,
    ScopedRecursive,
    ExplicitBulkFallback,
}

public enum ComparisonBasisKind
{
    RelativePath,
    StableId,
    QuickXorHash,
    SizeAndTimestamp,
    SizeOnly,
    ContentHash,
    Metadata,
    Permissions,
    Manual,
}

public enum ComparisonOverallStatus
{
    EqualByContent,
    EqualByQuickTest,
    ProbablyEqual,
    Different,
    ContentDifferent,
    MetadataDifferent,
    PermissionsDifferent,
    LeftOnly,
    RightOnly,
    NewerOnLeft,
    NewerOnRight,
    TypeConflict,
    Renamed,
    Moved,
    MovedAndRenamed,
    PossibleMatch,
    Pending,
    Partial,
    Excluded,
    Unavailable,
    Error,
    Unknown,
    AliasCollision,
    Loading,
    AccessDenied,
    NotCompared,
    Skipped,
    NotExpanded,
    ItemsBlocked,
    /// <summary>The services' name for <see cref="EqualByContent"/>: the content (hash) matches.</summary>
    Equal = EqualByContent,
    /// <summary>The services' name for <see cref="ProbablyEqual"/>: sizes match, content unread.</summary>
    WeaklyEqual = ProbablyEqual,
    OnlyLeft = LeftOnly,
    OnlyRight = RightOnly,
    ContentDiffers = ContentDifferent,
    MetadataDiffers = MetadataDifferent,
    PermissionDifferent = PermissionsDifferent,
    /// <summary>
    /// Three names, PermissionsDifferent, PermissionDifferent and PermissionsDiffer, share the
    /// value 6.
    /// </summary>
    PermissionsDiffer = PermissionsDifferent,
    LeftNewer = NewerOnLeft,
    RightNewer = NewerOnRight,
    /// <summary>
    /// Changed shares Different's value 3, not ContentDifferent's 4, so a switch arm for
    /// ContentDifferent does not catch it.
    /// </summary>
    Changed = Different,
    DifferentType = TypeConflict,
    /// <summary>
    /// A member added after this line without a value would take Partial plus one, 18, colliding
    /// with Excluded; give new members explicit values or add them before the aliases.
    /// </summary>
    Incomplete = Partial,
}

public enum ComparisonProfileKind
{
    StructureOnly,
    Quick,
    Content,
    SharePointMetadata,
    Permissions,
    Custom,
    /// <summary>Path and item type only: two files at the same path are equal whatever they hold.</summary>
    Existence,
    /// <summary>
    /// Metadata is SharePointMetadata, value 3, and Existence above is 6; a member added after this
    /// alias without a value would take 4 and collide with Content.
    /// </summary>
    Metadata = SharePointMetadata,
}

public enum ComparisonRunStage
{
    Resolving,
    EnumeratingStructure,
    ComparingAttributes,
    DetectingMoves,
    Aggregating,
    Complete,
    PlanningMemory,
    PlanningSpill,
    /// <summary>
    /// ResolvingRoots is Resolving, value 0; PlanningMemory and PlanningSpill take 6 and 7.
    /// </summary>
    ResolvingRoots = Resolving,
}
