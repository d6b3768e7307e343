using Microsoft.Extensions.Logging;
using FenneRia.Models;
using FenneRia.Services.Services.Operations;

namespace FenneRia.Services.Services.Remediation
{
    /// <summary>
    /// Turns the analysis report's metadata suggestions
    /// (<see cref="IAnalysisService.QueryMetadataSuggestions"/>) into first-class
    /// <see cref="MetadataFillProposal"/> objects, one per cell, in a deterministic order.
    /// </summary>
    public sealed class MetadataFillInferenceService : IMetadataFillInferenceService
    {
        private readonly IAnalysisService _analysis;
        private readonly Microsoft.Extensions.Logging.ILogger<MetadataFillInferenceService> _logger;

        public MetadataFillInferenceService(
            IAnalysisService analysis,
            Microsoft.Extensions.Logging.ILogger<MetadataFillInferenceService> logger)
        {
            _analysis = analysis;
            _logger = logger;
        }

        public IReadOnlyList<MetadataFillProposal> GetProposals(string driveId, string? scopePath = null)
        {
            if (string.IsNullOrWhiteSpace(driveId))
            {
                return Array.Empty<MetadataFillProposal>();
            }

            IReadOnlyList<MetadataSuggestion> suggestions;
            try
            {
                // The floor is passed to the query so the analysis can bound its results; the same
                // floor is re-checked below.
                suggestions = _analysis.QueryMetadataSuggestions(driveId, scopePath, MetadataFillProposal.WatchConfidenceFloor);
            }
            catch (Exception ex)
            {
                // Inference degrades to empty — it never takes a run down when the analysis
                // cannot be read.
                _logger.LogWarning(
                    ex,
                    "Metadata-fill inference could not read suggestions for drive {DriveId}",
                    driveId);
                return Array.Empty<MetadataFillProposal>();
            }

            // Only complete proposals — a value that exists to write, over a measured sibling set.
            var byKey = new Dictionary<string, MetadataFillProposal>(StringComparer.Ordinal);
            foreach (var suggestion in suggestions)
            {
                if (suggestion is null || string.IsNullOrWhiteSpace(suggestion.ItemId)
                    || string.IsNullOrWhiteSpace(suggestion.ColumnName))
                {
                    continue;
                }

                // An empty suggested value is rejected so a fill never writes emptiness; zero
                // counts would give zero confidence.
                if (string.IsNullOrEmpty(suggestion.SuggestedValue)
                    || suggestion.SiblingTotalCount <= 0 || suggestion.SiblingMatchCount <= 0)
                {
                    continue;
                }

                // Strictly greater than the floor passes: 1 of 2 (0.5) is dropped, 2 of 3 (about
                // 0.67) is kept.
                if ((double)suggestion.SiblingMatchCount / suggestion.SiblingTotalCount
                    <= MetadataFillProposal.WatchConfidenceFloor)
                {
                    // Defense in depth: the query is already bounded at the same floor.
                    continue;
                }

                var proposal = new MetadataFillProposal(
                    suggestion.ItemId,
                    suggestion.ColumnName,
                    suggestion.SuggestedValue,
                    suggestion.SiblingMatchCount,
                    suggestion.SiblingTotalCount) { DriveId = driveId };

                // One proposal per cell: keep the highest-confidence value when two coincide.
                var cell = $"{suggestion.ItemId}{MetadataFillKey.Separator}{suggestion.ColumnName}";
                // Strict "less than" keeps the first-seen value on a confidence tie, so ties
                // depend on the analysis order.
                if (!byKey.TryGetValue(cell, out var existing) || existing.Confidence < proposal.Confidence)
                {
                    byKey[cell] = proposal;
                }
            }

            // Deterministic order — the run's narration order follows this list.
            return byKey.Values
                .OrderBy(p => p.ColumnName, StringComparer.Ordinal)
                .ThenBy(p => p.ItemId, StringComparer.Ordinal)
                .ToList();
        }
    }

    /// <summary>
    /// One forecast metadata value as a first-class proposal — the value an item's siblings
    /// hold, with the confidence it is worth auto-writing (same-value count over siblings that
    /// carry the column: 4 of 5 = 80% → applied automatically; 3 of 4 = 75% → shown for approval).
    /// </summary>
    /// <param name="ItemId">The item whose cell the fill writes.</param>
    /// <param name="ColumnName">The metadata column (SharePoint column name).</param>
    /// <param name="ProposedValue">The value the siblings agree on — a fill never proposes emptiness.</param>
    /// <param name="SiblingMatchCount">Siblings carrying the proposed value.</param>
    /// <param name="SiblingTotalCount">Siblings that carry the column.</param>
    public sealed record MetadataFillProposal(
        string ItemId,
        string ColumnName,
        string ProposedValue,
        int SiblingMatchCount,
        int SiblingTotalCount)
    {
        /// <summary>
        /// The auto-fill confidence threshold: a proposal whose <see cref="Confidence"/> reaches it
        /// is written without a per-item ask.
        /// </summary>
        public static readonly double AutoFillConfidenceThreshold = 0.8;

        /// <summary>
        /// The confidence floor — a suggestion at or below it is dropped by the inference layer.
        /// </summary>
        public static readonly double WatchConfidenceFloor = 0.5;

        /// <summary>
        /// The drive the proposal was derived against.
        /// </summary>
        public string DriveId { get; init; } = string.Empty;

        /// <summary>
        /// <see cref="SiblingMatchCount"/> as a share of <see cref="SiblingTotalCount"/> — the
        /// proposer's confidence. Zero when there are no measured siblings.
        /// </summary>
        public double Confidence => SiblingTotalCount > 0
            ? (double)SiblingMatchCount / SiblingTotalCount
            : 0d;

        /// <summary>
        /// How the run handles this proposal: confident (auto-write) or needs approval.
        /// </summary>
        public MetadataFillDisposition Disposition => Confidence >= AutoFillConfidenceThreshold
            ? MetadataFillDisposition.AutoProposed
            : MetadataFillDisposition.NeedsApproval;

        /// <summary>
        /// The composite approval key for this exact cell + exact value — approvals are given
        /// BY THIS KEY (<see cref="MetadataFillKey.For"/>), so an edited value can never ride an
        /// old approval.
        /// </summary>
        public string Key => MetadataFillKey.For(DriveId, ItemId, ColumnName, ProposedValue);

        /// <summary>
        /// The cell-only review key — one row per cell; a reviewer's exclusion is given by this key.
        /// </summary>
        public string RowKey => MetadataFillKey.Row(DriveId, ItemId, ColumnName);
    }

    /// <summary>
    /// The run-level disposition vocabulary of a proposal.
    /// </summary>
    public enum MetadataFillDisposition
    {
        /// <summary>Confidence at or above the auto-fill threshold — written without a gate.</summary>
        AutoProposed,

        /// <summary>
        /// Below the auto-fill threshold — written only after approval.
        /// </summary>
        NeedsApproval,
    }

    /// <summary>
    /// One-call seams for layers that must agree on a proposal's identity without depending on
    /// the inference service.
    /// </summary>
    public static class MetadataFillKey
    {
        /// <summary>
        /// The composite key's separator — the unit-separator control character, so neither a drive
        /// id, an item id, a column name, nor a value can collide with the delimiter.
        /// </summary>
        public const char Separator = '\u001f';

        /// <summary>
        /// The composite key for one cell + one value — drive + item + column + a fingerprint of
        /// the exact value. Always non-null.
        /// </summary>
        public static string For(string driveId, string itemId, string columnName, string proposedValue)
            => driveId + Separator + itemId + Separator + columnName + Separator
                + ValueFingerprint(proposedValue);

        /// <summary>Drive + item + column — the per-cell review key (always non-null).</summary>
        public static string Row(string driveId, string itemId, string columnName)
            => driveId + Separator + itemId + Separator + columnName;

        /// <summary>
        /// Stable 128-bit fingerprint of a value string (SHA-256, uppercase hex, first 16 bytes) —
        /// the composite key carries this so two DIFFERENT proposed values for one cell can never
        /// share a key, while a full value string (separators included) never lands in a key.
        /// </summary>
        public static string ValueFingerprint(string? value)
            => Convert.ToHexString(
                System.Security.Cryptography.SHA256.HashData(
                    System.Text.Encoding.UTF8.GetBytes(value ?? string.Empty)),
                0,
                16);
    }
}
