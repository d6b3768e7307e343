/*
 * Declares the plain response shapes the program returns: error and job envelopes, stored results,
 * cache and browse replies, and action and export outcomes. None of them holds logic beyond
 * constructors that set fields. Many payload members are typed object and default to an empty
 * array, so an unset payload reads as an empty array rather than null.
 */
namespace FenneRia.Models;

// =================================================================================================
// SECTION: Error / envelope responses
// =================================================================================================

public class ErrorResponse
{
    public string Error { get; set; } = "";

    public ErrorResponse() { }

    /// <summary>
    /// The one-argument form sets Error directly, while the parameterless constructor leaves it as
    /// the empty string from its initializer.
    /// </summary>
    public ErrorResponse(string error) => Error = error;
}

public class JobStartedResponse
{
    public string JobId { get; set; } = "";
    /// <summary>
    /// Status defaults to Running, so a response built without setting it reports a running job.
    /// </summary>
    public JobStatus Status { get; set; } = JobStatus.Running;
    public string Message { get; set; }
}

public class StoredResultResponse
{
    public bool Found { get; set; }
    /// <summary>
    /// CompletedAt and OldestCachedAt are typed object, so any value shape can be placed here and
    /// readers must cast or inspect the runtime type.
    /// </summary>
    public object CompletedAt { get; set; }
    public object OldestCachedAt { get; set; }
    public string ScopePath { get; set; }
    public object Result { get; set; }
}

// =================================================================================================
// SECTION: Cache + drive browsing responses
// =================================================================================================

public class BrowseResponse
{
    public string DriveId { get; set; } = "";
    public List<DriveItemInfo> Items { get; set; } = new();
    /// <summary>
    /// CachedItemIds has no initializer and stays null unless set, unlike Items, which starts
    /// empty.
    /// </summary>
    public List<string> CachedItemIds { get; set; }
    public bool FromCache { get; set; }
    public bool NeedsRefresh { get; set; }
}

public class CacheActionResponse
{
    public bool Cleared { get; set; }
    public string DriveId { get; set; }
    public string ScopeFolderId { get; set; }
    /// <summary>
    /// ItemsRemoved is nullable so a cleared response can omit the count instead of reporting zero.
    /// </summary>
    public int? ItemsRemoved { get; set; }
}

public class ExportStartedResponse
{
    public string ExportId { get; set; } = "";
    public string FilePath { get; set; } = "";
    public int Count { get; set; }
}

public class MetadataDetailResponse
{
    public object Columns { get; set; } = Array.Empty<object>();
    public object Files { get; set; } = Array.Empty<object>();
    public object FieldRates { get; set; } = Array.Empty<object>();
}

// =================================================================================================
// SECTION: Action/metadata write responses
// =================================================================================================

public class ActionResultResponse
{
    public bool Success { get; set; }
    public string Reason { get; set; }

    public ActionResultResponse() { }

    /// <summary>
    /// Reason defaults to null, so new ActionResultResponse(true) yields Success true with no
    /// reason.
    /// </summary>
    public ActionResultResponse(bool success, string reason = null)
    {
        Success = success;
        Reason = reason;
    }
}

public class ItemResultResponse
{
    public string Name { get; set; }
    public string Id { get; set; }
}

public class SearchResponse
{
    public object Items { get; set; } = Array.Empty<object>();
}

public class NamingDetailResponse
{
    public int TotalCount { get; set; }
    public object Files { get; set; } = Array.Empty<object>();
}

public class FolderStatsResponse
{
    public object ByExtension { get; set; } = Array.Empty<object>();
    public object LargestFolders { get; set; } = Array.Empty<object>();
}

public class DriveIdResponse
{
    public string DriveId { get; set; } = "";
}

public class ExportPauseResponse
{
    public bool Paused { get; set; }
    public string ExportId { get; set; }
    /// <summary>
    /// Nullable so the count can be absent, which is distinct from zero items written.
    /// </summary>
    public int? ItemsWritten { get; set; }
}

public class SaveLocationResponse
{
    public bool Fallback { get; set; }
    public string FilePath { get; set; } = "";
}

public class CacheIndexResponse
{
    public int Count { get; set; }
    public object Indexes { get; set; } = Array.Empty<object>();
}

public class CacheScopeDeleteResponse
{
    public bool Deleted { get; set; }
    public string DriveId { get; set; }
    public string ScopeFolderId { get; set; }
}

public class JobListResponse
{
    public object Jobs { get; set; } = Array.Empty<object>();
    public object Active { get; set; } = Array.Empty<object>();
}
