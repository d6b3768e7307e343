using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Text.Json.Serialization;
using FenneRia.Common.Models.Accessibility;

// Publish Readiness Protect Findings (Phase 2).
//
// Contracts live in FenneRia.Common so the Shell module core, the optional Protect
// module, admin tooling, metadata refresh, fixtures, and documentation generators all
// reference ONE set of semantics. Keeping these in the shell core (not in the Protect
// module) prevents the same-pack drift bug: the module and the shell bundler must not
// diverge on what "reliability" or a finding state means.

namespace FenneRia.Common.Models.Protect;

/// <summary>Reliability of an evidence record. Controls report wording, not just grading.</summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum EvidenceReliability
{
    Direct,       // Read straight from the source catalog/provider.
    Derived,      // Computed from other direct data (rule output).
    Imported,     // Supplied by an external system or file.
    FirstObserved,// Only first-observation times are exact; prior state unknowable.
    Unknown       // Evidence unavailable or insufficient — needs human review.
}

/// <summary>Severity is decoupled from status: severity describes the risk, status the lifecycle.</summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum FindingSeverity
{
    Critical,
    High,
    Medium,
    Low,
    Informational
}

/// <summary>
/// Lifecycle status. Dismissed is the explicit move-on state: the owner reviewed the
/// finding and decided no separate action is needed (the exposure is already covered by
/// other active findings, or is an accepted business decision).
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum FindingStatus
{
    Open,
    /// <summary>
    /// Description gives the spaced display text; the JSON converter still writes the member name
    /// "InReview".
    /// </summary>
    [Description("In Review")] InReview,
    [Description("Accepted Risk")] AcceptedRisk,
    Planned,
    Remediating,
    Remediated,
    [Description("Verification Failed")] VerificationFailed,
    Dismissed,
    Stale,
    // Names the Protect services use for the same states.
    Acknowledged = AcceptedRisk,
    Fixed = Remediated,
    RemediationRequested = Remediating,
    RemediationFailed = VerificationFailed
}

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum RemediationSupport
{
    Supported,
    Unsupported,
    RequiresHigherPermission,
    Dangerous,
    Unknown,
    // Names the Protect services use for Supported.
    SafeDelete = Supported,
    SupportedForGuidedRemediation = Supported
}

/// <summary>
/// Unlike its neighbours this enum has no string converter, so it serializes as a number and member
/// order is significant.
/// </summary>
public enum ExceptionRuleKind
{
    Site,
    Owner,
    Rule,
    Custom
}

/// <summary>
/// Audit categories are deliberately simple: status change, owner change, note, and
/// remediation outcome. No classify/acknowledge/suppress events exist because no such
/// state exists in the workflow anymore.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum FindingAuditEventType
{
    StatusChange,
    OwnerChange,
    Note,
    Remediation,
    // Names the Protect services use for the same categories.
    StatusTransition = StatusChange,
    OwnerAssigned = OwnerChange,
    RemediationAttempted = Remediation,
    SharingLinkRemoved = Remediation
}

/// <summary>
/// An exposure rule that turns a permission grant into a Finding. One rule here
/// represents one finding rule ID, e.g. DOC-OPEN-ANYONE.
/// </summary>
public interface IExposureRule
{
    /// <summary>
    /// The rule ID doubles as the finding's identity, so it must stay unique and stable across
    /// releases.
    /// </summary>
    string RuleId { get; }
    string Title { get; }
    /// <summary>
    /// Decides per grant whether this rule produces a finding; it should be side-effect free
    /// because every grant may be tested against every rule.
    /// </summary>
    bool Applies(PermissionGrant grant);
    /// <summary>
    /// Text stating what this rule cannot detect, shown alongside its findings.
    /// </summary>
    string Limitation { get; }
}

/// <summary>Protection band buckets for the 0–100 score.</summary>
public enum ProtectionBand
{
    Poor,
    Fair,
    Good,
    Excellent
}

/// <summary>Export format for the report.</summary>
public enum ProtectExportFormat
{
    Csv,
    Json,
    Markdown
}
