namespace FenneRia.Connect.Common;

/// <summary>
/// Stable failure vocabulary per the Connect public contract section 11.6.
/// Transport mapping from MCP tool transport and future MCP resource handlers.
/// </summary>
public enum CapabilityErrorCode
{
    /// <summary>Unexpected server fault.</summary>
    Internal,
    /// <summary>Missing or failed authentication.</summary>
    NotAuthenticated,
    /// <summary>Refresh or session expired.</summary>
    AuthExpired,
    /// <summary>Requested scope is denied.</summary>
    AuthorizationDenied,
    /// <summary>Request tenant does not match session tenant.</summary>
    TenantMismatch,
    /// <summary>Drive or item-scoped request is outside allowlisted drives or roots.</summary>
    OutOfScope,
    /// <summary>Named resource not found in current scope.</summary>
    NotFound,
    /// <summary>Multiple matches; caller must disambiguate.</summary>
    Ambiguous,
    /// <summary>Continuation handle is older than the current snapshot generation.</summary>
    StaleHandle,
    /// <summary>Proposed payload size, mime, or path constraints violated.</summary>
    UnsupportedContent,
    /// <summary>Local path is missing, incomplete (`.download`), or outside the connector staging root.</summary>
    LocalPathDenied,
    /// <summary>ETag, precondition, or transformation id mismatch.</summary>
    Conflict,
    /// <summary>Remote provider quota or backoff.</summary>
    GraphThrottled,
    /// <summary>Remote provider temporarily unavailable.</summary>
    GraphUnavailable,
    /// <summary>Snapshot store, index refresh, or shared index unavailable.</summary>
    IndexUnavailable,
    /// <summary>Snapshot freshness fails and no authorized live discovery is available.</summary>
    IndexStale,
    /// <summary>Unsupported parameter or enum combination.</summary>
    InvalidArgument,
    /// <summary>Bounded wait expired.</summary>
    Timeout,
    /// <summary>Admission limit reached (extends the contract vocabulary).</summary>
    RateLimited,
    /// <summary>Tenant has not accepted the Write entitlement (extends the contract vocabulary).</summary>
    FeatureNotLicensed,
    /// <summary>Server is running without the <c>CONNECT_ENABLE_WRITE_TOOLS</c> opt-in, or the family is run-disabled by the operator (extends the contract vocabulary).</summary>
    WriteDisabled,
    /// <summary>A write disposition was invoked with <c>confirm=false</c>; the caller must acknowledge before the connector performs the side-effect (extends the contract vocabulary).</summary>
    ConfirmationRequired,
    /// <summary>The server host is shutting down; the planner refused to start work that would not drain cleanly inside the configured grace window (extends the contract vocabulary).</summary>
    ServerShuttingDown,
    /// <summary>Moving a folder is not offered; its files are moved one by one (extends the contract vocabulary).</summary>
    FolderMoveUnsupported,

    // Aliases: other names the capabilities and tools use for the same failures.
    ValidationError = InvalidArgument,
    ValidationFailed = InvalidArgument,
    BadRequest = InvalidArgument,
    Throttled = RateLimited,
    TimedOut = Timeout,
    ShuttingDown = ServerShuttingDown,
    SignInRequired = NotAuthenticated,
    LicenseRequired = FeatureNotLicensed,
    LocationNotConfigured = OutOfScope,
    TargetNotFound = NotFound,
    NameConflict = Conflict,
    Forbidden = LocalPathDenied,
    ConstraintViolation = LocalPathDenied,
    Unavailable = IndexUnavailable,
    InternalError = Internal,
    Unknown = Internal
}
