/*
 * Describes one source's target name, flags for an existing target or type conflict, a risk value
 * and validation text.
 */
namespace FenneRia.Services.Services.Operations;

public sealed record WorkspaceTransferPlanEntry(
    WorkspaceTransferSource Source,
    string TargetName,
    bool TargetExists,
    bool TargetTypeConflict,
    WorkspaceTransferRisk Risk,
    string Validation);
