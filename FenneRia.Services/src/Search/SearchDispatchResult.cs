using FenneRia.Common.Models.Search;

namespace FenneRia.Services.Services.Search;

/// <summary>
/// Outcome of dispatching a search, so the caller (controller) can decide
/// whether the request was answered inline or continues as a broad job
/// running in the background.
/// </summary>
public sealed record SearchDispatchResult(
    bool IsBroadJob,
    Guid SearchId,
    string? JobId,
    SearchResultSet? Result);
