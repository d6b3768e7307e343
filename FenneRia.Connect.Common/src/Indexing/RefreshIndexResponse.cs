using System.Collections.Generic;

namespace FenneRia.Connect.Common.Indexing;

/// <summary>
/// Result of a refresh request. Callers poll <see cref="IndexJobRef"/> identifiers for per-drive status.
/// </summary>
public sealed record RefreshIndexResponse(
    IReadOnlyList<IndexJobRef> Jobs,
    int SkippedAlreadyIndexed);
