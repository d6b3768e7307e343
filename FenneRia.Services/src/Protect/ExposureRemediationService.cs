/*
 * Decides whether a stored exposure finding can be fixed by deleting one item permission through
 * the graph service, and carries out that deletion with audit records. CheckRemediationAsync loads
 * the finding, validates its permission id, remediation support and drive/item locator, then reads
 * the live permissions and requires the matching one to be present and not inherited.
 * RemediateAsync reruns that check, records an attempted entry, deletes the permission, then
 * re-reads permissions to verify. Each failure after the attempted entry goes through Fail, while
 * cancellation exceptions are rethrown instead of becoming results.
 */
using Microsoft.Extensions.Logging;
using FenneRia.Common.Models.Protect;
using FenneRia.Persistence.Data;
using FenneRia.Services.Services.Operations;
namespace FenneRia.Services.Services.Protect;
public sealed class ExposureRemediationService : IExposureRemediationService
{
    private readonly IGraphBrowsingService _graph;
    private readonly IExposureFindingRepository _findings;
    private readonly ILogger<ExposureRemediationService>? _logger;
    public ExposureRemediationService(IGraphBrowsingService graph, IExposureFindingRepository findings, ILogger<ExposureRemediationService>? logger = null)
    {
        _graph = graph;
        _findings = findings;
        _logger = logger;
    }

    /// <summary>
    /// Returns the first failing reason in this order: finding missing, empty permission id,
    /// support other than SafeDelete, missing drive or item id, unreadable live permissions,
    /// permission absent, permission inherited. Only a passing check carries a Descriptor.
    /// </summary>
    public async Task<RemediationCheck> CheckRemediationAsync(Guid findingId, CancellationToken ct = default)
    {
        var finding = _findings.GetById(findingId);
        if (finding is null) return Deny("Finding not found.");
        if (string.IsNullOrEmpty(finding.PermissionId))
            return Deny("This finding has no permission handle to remediate.");
        if (finding.RemediationSupport != RemediationSupport.SafeDelete)
            return Deny($"Remediation is not supported for this finding ({finding.RemediationSupport}).");
        if (string.IsNullOrEmpty(finding.DriveId) || string.IsNullOrEmpty(finding.ItemId))
            return Deny("This finding is missing its drive/item locator.");

        List<Models.PermissionInfo> perms;
        // Cancellation propagates to the caller; any other read error becomes a denial rather than
        // an exception.
        try { perms = await _graph.GetPermissionsAsync(finding.DriveId, finding.ItemId, ct); }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex)
        {
            _logger?.LogWarning(ex, "Remediation check: couldn't read live permissions for finding {Id}", findingId);
            return Deny("Couldn't read the item's current permissions.");
        }

        // Matches by permission id against the live list, so a link already removed elsewhere
        // yields a denial instead of a delete attempt.
        var perm = perms.FirstOrDefault(p => p.Id == finding.PermissionId);
        if (perm is null) return Deny("The sharing link is already gone (no longer present).");
        // A non-empty InheritedFrom means the permission comes from an ancestor item, so deleting
        // it here is refused.
        if (!string.IsNullOrEmpty(perm.InheritedFrom))
            return Deny("This permission is inherited — remediate it on the parent item, not here.");

        return new RemediationCheck { CanRemediate = true, Reason = "Ready to remove this sharing link.", Descriptor = Describe(perm) };
    }

    public async Task<RemediationResult> RemediateAsync(Guid findingId, string? actor = null, CancellationToken ct = default)
    {
        // Re-check inside the call regardless of UI state (spec).
        var check = await CheckRemediationAsync(findingId, ct);
        // A denial writes no audit entry; if the finding lookup returns null, the reported status
        // falls back to Open.
        if (!check.CanRemediate)
            return new RemediationResult { Succeeded = false, NewStatus = _findings.GetById(findingId)?.Status ?? FindingStatus.Open, Message = check.Reason };

        // The passing check confirmed that the finding exists and that DriveId, ItemId and
        // PermissionId are non-empty, which is what the null-forgiving operators below rely on.
        var finding = _findings.GetById(findingId)!;
        var now = DateTimeOffset.UtcNow;
        // RemediationRequested is recorded before the delete, so each later failure adds a
        // RemediationFailed entry after it; a cancellation thrown past this point leaves
        // RemediationRequested as the last recorded status.
        _findings.RecordAudit(findingId, FindingAuditEventType.RemediationAttempted,
            newStatus: FindingStatus.RemediationRequested, newOwner: null, applyOwner: false, note: "Remediation started", actor: actor, at: now);

        try
        {
            await _graph.DeleteItemPermissionAsync(finding.DriveId!, finding.ItemId!, finding.PermissionId!, ct);
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex)
        {
            _logger?.LogWarning(ex, "Remediation: delete failed for finding {Id}", findingId);
            return Fail(findingId, actor, "Delete call failed — exposure NOT removed.",
                userMessage: "The delete call failed; the exposure was not removed.");
        }

        // Verify by read — never assume success from the delete call (spec).
        bool stillPresent;
        try
        {
            var afterPerms = await _graph.GetPermissionsAsync(finding.DriveId!, finding.ItemId!, ct);
            // True when the permission id still appears in the re-read list, meaning the delete
            // had no visible effect.
            stillPresent = afterPerms.Any(p => p.Id == finding.PermissionId);
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex)
        {
            _logger?.LogWarning(ex, "Remediation: post-delete verify read failed for finding {Id}", findingId);
            return Fail(findingId, actor, "Delete sent but verification read failed — confirm manually.",
                userMessage: "Delete sent, but verification couldn't be confirmed.");
        }

        if (stillPresent)
            return Fail(findingId, actor, "Permission still present after delete.",
                userMessage: "Verification failed — the sharing link is still present.");

        // Reached only when both the delete and the verification read succeeded and the id was
        // absent.
        _findings.RecordAudit(findingId, FindingAuditEventType.SharingLinkRemoved, newStatus: FindingStatus.Fixed, newOwner: null, applyOwner: false,
            note: "Sharing link removed and verified gone.", actor: actor, at: DateTimeOffset.UtcNow);
        return new RemediationResult { Succeeded = true, NewStatus = FindingStatus.Fixed, Message = "Sharing link removed." };
    }

    /// <summary>
    /// Records RemediationFailed with the detailed audit note and returns the shorter user message;
    /// the two texts differ for each failure path.
    /// </summary>
    private RemediationResult Fail(Guid findingId, string? actor, string auditNote, string userMessage)
    {
        _findings.RecordAudit(findingId, FindingAuditEventType.SharingLinkRemoved,
            newStatus: FindingStatus.RemediationFailed, newOwner: null, applyOwner: false, note: auditNote, actor: actor, at: DateTimeOffset.UtcNow);
        return new RemediationResult { Succeeded = false, NewStatus = FindingStatus.RemediationFailed, Message = userMessage };
    }

    private static RemediationCheck Deny(string reason) =>
        new RemediationCheck { CanRemediate = false, Reason = reason };

    /// <summary>No copyable link URL often exists — describe the permission by its link metadata instead.</summary>
    private static string Describe(Models.PermissionInfo p)
    {
        // Example: LinkScope "anonymous", LinkType "view" and Roles read and write give
        // "scope=anonymous; type=view; roles=read/write"; with no link metadata and no roles the
        // result is "sharing permission".
        var parts = new List<string>();
        if (!string.IsNullOrEmpty(p.LinkScope)) parts.Add("scope=" + p.LinkScope);
        if (!string.IsNullOrEmpty(p.LinkType)) parts.Add("type=" + p.LinkType);
        if (p.Roles.Count > 0) parts.Add("roles=" + string.Join("/", p.Roles));
        return parts.Count > 0 ? string.Join("; ", parts) : "sharing permission";
    }
}
