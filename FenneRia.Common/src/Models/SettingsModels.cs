using System.ComponentModel;
using System.Text.Json.Serialization;

namespace FenneRia.Models;

public enum SettingCategory
{
    [Description("General")]
    General,
    [Description("Advanced")]
    Advanced
}

public static class SettingKeys
{
    // Appearance
    public const string Theme = "theme";
    // Free/Pro mode - "Free" or "Pro", gates advanced features (Intelligence tab, peer AI).
    public const string UiMode = "uiMode";
    // How date/time values (Jobs' Started/Completed, File Explorer's Modified, detail
    // panels, etc.) are displayed. Display-only — nothing ever writes a converted value
    // back into storage, so flipping this never changes the underlying fact.
    public const string DisplayTimeZone = "displayTimeZone"; // DisplayTimeZone enum: "Utc" or "Local"
    public const string DisplayTimeFormat = "displayTimeFormat"; // DisplayTimeFormat enum: "TwentyFourHour" or "TwelveHour"

    // Files workspace: Explorer vs Intelligence two-tab default.
    public const string DefaultViewMode = "defaultViewMode"; // FilesDefaultSurfaceMode: "Recommended" or "AllFiles"
    public const string DefaultIntelligenceTab = "defaultIntelligenceTab"; // IntelligenceTabSettingValue, e.g. "cleanup", "preserve", "duplicates"
    public const string ShellViewMode = "shellViewMode"; // ShellViewModeSettingValue: "Files" or "Sites"
    public const string IndexNoiseCopilotDismissed = "indexNoiseCopilotDismissed"; // bool — Index Noise Copilot banner dismissed for this session

    // Onboarding
    public const string OnboardingCompleted = "onboardingCompleted"; // bool
    // Pipe-delimited list of walkthrough tour ids already shown once —
    // tours fire once then become explicit buttons, never auto-restart.
    public const string ToursSeen = "toursSeen";

    // General-intent first-run path: persona + a dismissal list for content
    // orientations, so dismissing an orientation card is remembered.
    public const string FirstRunPersona = "firstRunPersona";
    // Pipe-delimited list of FileExplorerOrientation kinds the user has dismissed
    // (e.g. "Growth|NearLimit"). Content-intent kinds (Prepare/AtRisk/Cleanup) are
    // selection prompts, never dismissible, so they are not stored here.
    public const string DismissedOrientations = "dismissedOrientations";

    // Folder-structure ingestion
    public const string FetchLimit = "fetchLimit"; // FetchLimitSettingValue: "2000", "10000", "50000", or "Unlimited"
    /// <summary>
    /// 1000 is the largest page size the service accepts; values above it are not offered.
    /// </summary>
    public const string DeltaPageSize = "deltaPageSize"; // "100", "200", "500", or "1000" (Graph max)
    public const string ParallelDelta = "parallelDelta"; // "true"/"false" (default "false") — fetch deltas for several folders in parallel (bounded)
    /// <summary>
    /// Zero is a valid override, making every site's cache expire at once; absence means the
    /// per-site value applies.
    /// </summary>
    public const string CacheTtlMinutes = "cacheTtlMinutes"; // null/absent = use the per-site TTL column (6h default); a non-negative integer overrides every site's TTL at once
    /// <summary>
    /// Allowed values are only 1, 2 or 4; the default is 2 when the setting is unset.
    /// </summary>
    public const string JobConcurrency = "jobConcurrency"; // "1" (Low), "2" (Normal, default), or "4" (High) — max concurrent background jobs

    // Scan auto-update — on launch and every 30 minutes afterwards, any site whose
    // cached structure is stale gets a background incremental scan automatically.
    public const string AutoUpdate = "autoUpdate"; // "true"/"false" (default "true")

    // Scan behavior
    public const string IncludeMetadata = "includeMetadata"; // "true"/"false" (default "true")
    public const string IncludePermissions = "includePermissions"; // "true"/"false" (default "false")

    // Microsoft 365 license consent. NULL = never asked; "true" = the user granted
    // organization permissions; "false" = the user explicitly declined.
    public const string LicenseConsentAvailable = "licenseConsentAvailable";
    // Same shape as LicenseConsentAvailable, for the AuditLog.Read.All grant the
    // lastSignInDateTime column needs. Its own key so granting one consent can't
    // silently mark the other available.
    public const string SignInActivityConsentAvailable = "signInActivityConsentAvailable";
    // Tenant-wide OneDrive usage — same shape as LicenseConsentAvailable, for the
    // Reports.Read.All consent the Costs usage section needs.
    public const string UsageReportConsentAvailable = "usageReportConsentAvailable";
    // Named file-type groups (comma-separated) whose file-row details pane should
    // auto-fetch an inline preview — "images, pdf, text" style. Empty/absent = preview
    // stays originate-by-click (the default).
    public const string PreviewAutoLoad = "previewAutoLoad";
    /// <summary>
    /// Comma-separated group names; empty or absent keeps previews click-only.
    /// </summary>
    public const string PreviewAutoLoadTypes = "previewAutoLoadTypes";
    /// <summary>
    /// A file larger than this size is not previewed automatically; absent means 25 MB, which is
    /// 26,214,400 bytes.
    /// </summary>
    public const string PreviewMaxSizeBytes = "previewMaxSizeBytes"; // long; null/absent = use the 25 MB default

    // In-app feedback: one random device-scoped installation ID, plus opt-in flags
    // that are OFF by default.
    public const string InstallationId = "installationId";
    public const string FeedbackTelemetryOptIn = "feedbackTelemetryOptIn";
    public const string FeedbackPerformanceMetricsOptIn = "feedbackPerformanceMetricsOptIn";
    public const string FeedbackFeatureUsageOptIn = "feedbackFeatureUsageOptIn";

    // Crash-report preferences: CrashReportAsk asks each detected crash,
    // "Always"/"Never" silence the prompt for that kind;
    // LastAcknowledgedCrash is the highest crash id the user has seen — drives the
    // unacknowledged-count badge.
    public const string FeedbackCrashReportAsk = "feedbackCrashReportAsk"; // CrashReportAskPreference enum: "Ask" (default), "Always", or "Never"
    /// <summary>
    /// Crashes with ids above this value count toward the badge; 0 means every recorded crash is
    /// unacknowledged.
    /// </summary>
    public const string FeedbackLastAcknowledgedCrash = "feedbackLastAcknowledgedCrash"; // long, 0 = nothing ever seen
    public const string FeedbackCrashIncludeSystemInfo = "feedbackCrashIncludeSystemInfo"; // "true"/"false" (default "false")
    public const string FeedbackHighAssuranceMode = "feedbackHighAssuranceMode"; // "true"/"false" (default "false") — GCC-High/ECC air-gapped guardrails

    // Search experience
    public const string RecentSearches = "recentSearches"; // JSON-serialized list of recent "<scope>|<query>" entries (ContextSearchService), capped there.

    // Thresholds
    public const string StaleThresholdDays = "staleThresholdDays";
    public const string LargeFileThresholdBytes = "largeFileThresholdBytes";

    // Local tenant-database path config — stores a path, never a connection itself.
    public const string TenantDbBasePath = "tenantDbBasePath";
    /// <summary>
    /// A changed path is staged here and applied later; any failure is recorded in
    /// TenantDbMigrationError, leaving the current path in force.
    /// </summary>
    public const string PendingTenantDbBasePath = "pendingTenantDbBasePath";
    public const string TenantDbMigrationError = "tenantDbMigrationError";
}
