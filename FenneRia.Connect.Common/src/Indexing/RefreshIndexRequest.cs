using System.Collections.Generic;

namespace FenneRia.Connect.Common.Indexing;

/// <summary>
/// Request for a bounded index refresh over explicit Drive ids.
/// </summary>
public sealed record RefreshIndexRequest(
    IReadOnlyList<string> DriveIds,
    bool OnlyMissing = false);
