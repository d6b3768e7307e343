using FenneRia.Models;

namespace FenneRia.Services.Services.Remediation;

/// <summary>
/// Structured per-item outcome attribution for remediation runs.
///
/// A remediation <see cref="CleanupResult"/> may report failures as bare
/// reason strings. When the result carries per-item results with item ids,
/// outcomes are attributed by key with no string matching; otherwise failures
/// are matched to dispatched keys by the prefix of their reason text.
/// </summary>
public static class RemediationFailures
{
    /// <summary>
    /// Separator between the item id and field name in a
    /// <see cref="CellKey"/>. A control character cannot occur in a SharePoint
    /// item id or column name, so the composite key needs no escaping scheme.
    /// </summary>
    private const char KeySeparator = '\u001F';

    /// <summary>
    /// Builds the dispatch key for one (item, column) cell — an item alone
    /// is not a unique operation when one batch sends several columns for the
    /// same item.
    /// </summary>
    public static string CellKey(string? itemId, string? field) =>
        $"{itemId ?? string.Empty}{KeySeparator}{field ?? string.Empty}";

    /// <summary>Builds the dispatch key for one whole item.</summary>
    public static string ItemKey(string? itemId) => itemId ?? string.Empty;

    /// <summary>
    /// Resolves a result into per-key outcomes.
    ///
    /// When the result carries per-item results, outcomes are attributed by
    /// <paramref name="keyOf"/>; failures for keys this run never dispatched,
    /// and batch-level failures no per-item result accounts for, are kept as
    /// unattributed reasons. Otherwise each error is matched to dispatched
    /// keys by its "prefix: reason" form, and an error that matches none is
    /// kept as unattributed.
    /// </summary>
    public static Attribution Attribute(
        CleanupResult? result,
        IEnumerable<string> dispatchedKeys,
        Func<CleanupItemResult, string> keyOf,
        Func<string, IEnumerable<string>>? legacyKeysFor = null)
    {
        // Keys are compared case-sensitively.
        HashSet<string> dispatched = new(dispatchedKeys, StringComparer.Ordinal);
        var byKey = new Dictionary<string, ItemOutcome>(StringComparer.Ordinal);
        var unattributed = new List<string>();

        if (result is null)
        {
            // With no result, nothing is structured, so every key later resolves to success.
            return new Attribution(byKey, unattributed, structured: false);
        }

        // An empty Items list falls back to parsing the error text, even when the result has
        // errors.
        if (result.Items.Count > 0)
        {
            var identifiablePermissionFailures = new List<(string FullReason, string Suffix)>();
            foreach (CleanupItemResult item in result.Items)
            {
                // Null entries are neither attributed nor carried.
                if (item is null)
                {
                    continue;
                }

                if (!item.Succeeded)
                {
                    // Recorded before the dispatched check, so a failure for an undispatched key
                    // still claims its error text and is not reported a second time as a
                    // batch-level failure.
                    identifiablePermissionFailures.Add((
                        $"{item.ItemId}: {item.Reason}".Trim(),
                        (item.Reason ?? string.Empty).Trim()));
                }

                string key = keyOf(item);
                if (!dispatched.Contains(key))
                {
                    // An Items entry for a cell or item this run never dispatched
                    // cannot be filed against a dispatched key; a failure there
                    // has to be reported as unattributed.
                    if (!item.Succeeded)
                    {
                        unattributed.Add(item.Reason ?? "The execution service reported a failure without a reason.");
                    }
                    continue;
                }

                // A later success for the same key does not erase an earlier
                // failure; the file stays failed if any operation against it did.
                if (!byKey.TryGetValue(key, out ItemOutcome existing) || existing.Succeeded)
                {
                    byKey[key] = new ItemOutcome(item.Succeeded, item.Succeeded ? null : item.Reason);
                }
            }

            AddBatchLevelFailures(result, identifiablePermissionFailures, unattributed);

            return new Attribution(byKey, unattributed, structured: true);
        }

        foreach (string error in result.Errors ?? Array.Empty<string>())
        {
            if (string.IsNullOrWhiteSpace(error))
            {
                continue;
            }

            int separator = error.IndexOf(": ", StringComparison.Ordinal);
            // For example, "42: Access denied" gives prefix "42". An error that begins with ": "
            // or has no ": " gets an empty prefix and stays unattributed.
            string prefix = separator > 0 ? error[..separator] : string.Empty;
            string[] matched = prefix.Length == 0
                ? Array.Empty<string>()
                : (legacyKeysFor?.Invoke(prefix) ?? new[] { prefix })
                    .Where(dispatched.Contains)
                    .ToArray();

            if (matched.Length == 0)
            {
                unattributed.Add(error);
                continue;
            }

            // The +2 skips ": ". An empty suffix falls back to the whole error text as the reason.
            string suffix = error[(separator + 2)..].Trim();
            foreach (string key in matched)
            {
                // Unlike the structured path, a later error for the same key replaces the earlier
                // reason.
                byKey[key] = new ItemOutcome(false, string.IsNullOrWhiteSpace(suffix) ? error : suffix);
            }
        }

        return new Attribution(byKey, unattributed, structured: false);
    }

    /// <summary>
    /// Adds the errors of <paramref name="result"/> that no carried per-item
    /// failure accounts for, until <see cref="CleanupResult.Failed"/> is
    /// covered, so a batch-level failure without an item id is still counted.
    /// </summary>
    private static void AddBatchLevelFailures(
        CleanupResult result,
        IReadOnlyList<(string FullReason, string Suffix)> carried,
        List<string> unattributed)
    {
        // For example, Failed = 3 with 1 carried failure allows up to 2 errors to be added. Errors
        // beyond that count are not reported.
        int shortfall = result.Failed - carried.Count;
        if (shortfall <= 0)
        {
            // The carried failures already cover the failed count.
            return;
        }

        // Each carried failure can claim only one error. With one carried "42: Locked" and two
        // identical errors, the second error counts as batch-level.
        bool[] accountedFor = new bool[carried.Count];
        foreach (string error in result.Errors ?? Array.Empty<string>())
        {
            // Errors are trimmed because carried reasons are trimmed. An error that matches a
            // carried failure is not a batch-level failure.
            if (string.IsNullOrWhiteSpace(error) || MarkCarried(carried, accountedFor, error.Trim()))
            {
                continue;
            }

            unattributed.Add(error);
            if (--shortfall == 0)
            {
                return;
            }
        }
    }

    /// <summary>
    /// Consumes the first unclaimed carried failure this <paramref name="error"/>
    /// could have come from: its full reason (prefix included) or its non-empty
    /// reason alone.
    /// </summary>
    private static bool MarkCarried(IReadOnlyList<(string FullReason, string Suffix)> carried, bool[] accountedFor, string error)
    {
        for (int i = 0; i < carried.Count; i++)
        {
            if (accountedFor[i])
            {
                continue;
            }

            (string fullReason, string suffix) = carried[i];
            bool byFullReason = string.Equals(fullReason, error, StringComparison.Ordinal);
            bool bySuffix = suffix.Length > 0
                && string.Equals(suffix, error, StringComparison.Ordinal);

            if (byFullReason || bySuffix)
            {
                accountedFor[i] = true;
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// The reasons a <see cref="CleanupResult"/> fails for that
    /// <paramref name="attribution"/> did not attribute to any item — the
    /// <see cref="Attribution.Unattributed"/> list, topped up with a generic
    /// reason to the failed count not covered by
    /// <see cref="Attribution.AttributedFailureCount"/>.
    /// </summary>
    public static IReadOnlyList<string> UnattributedReasons(CleanupResult result, Attribution attribution)
    {
        // For example, Failed = 5, 2 attributed keys and 1 unattributed reason give 3, so 2
        // generic reasons are appended. A longer unattributed list is kept whole.
        int unattributedCount = Math.Max(result.Failed - attribution.AttributedFailureCount, attribution.Unattributed.Count);
        if (unattributedCount <= 0)
        {
            return Array.Empty<string>();
        }

        var reasons = new List<string>(attribution.Unattributed);

        while (reasons.Count < unattributedCount)
        {
            reasons.Add("The execution service reported a failure without a reason.");
        }

        return reasons;
    }

    /// <summary>The resolved outcome for one dispatched item or cell.</summary>
    public readonly record struct ItemOutcome(bool Succeeded, string? Reason);

    /// <summary>Per-item attribution for a remediation result.</summary>
    public sealed class Attribution
    {
        private readonly IReadOnlyDictionary<string, ItemOutcome> _byKey;
        private readonly bool _structured;

        /// <param name="structured">
        /// True when the underlying result carried per-item results, so a key
        /// without an outcome is not assumed to have succeeded.
        /// </param>
        public Attribution(
            IReadOnlyDictionary<string, ItemOutcome> byKey,
            IReadOnlyList<string> unattributed,
            bool structured)
        {
            _byKey = byKey;
            _structured = structured;
            Unattributed = unattributed;
        }

        /// <summary>Failure reasons not attributed to any dispatched item.</summary>
        public IReadOnlyList<string> Unattributed { get; }

        /// <summary>
        /// The outcome for <paramref name="key"/>. A key with no recorded
        /// outcome resolves to a failure with a no-outcome reason on the
        /// structured path, and to success otherwise.
        /// </summary>
        public ItemOutcome For(string? key)
        {
            if (_byKey.TryGetValue(key!, out ItemOutcome outcome))
            {
                return outcome;
            }

            // On the text path only failures are reported, so an unmentioned key means success.
            return _structured
                ? new ItemOutcome(false, "The execution service reported no outcome for this item.")
                : new ItemOutcome(Succeeded: true, null);
        }

        /// <summary>The number of keys attributed a failure.</summary>
        public int AttributedFailureCount =>
            _byKey.Count(kv => !kv.Value.Succeeded);
    }
}
