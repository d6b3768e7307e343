/*
 * Carries sources, destination, operation kind and conflict strategy; destructive-effect
 * confirmation defaults to false unless a caller sets it explicitly.
 */
using System.Collections.Generic;

namespace FenneRia.Services.Services.Operations;

public sealed record WorkspaceTransferRequest(
    IReadOnlyList<WorkspaceTransferSource> Sources,
    WorkspaceTransferDestination Destination,
    WorkspaceTransferOperation Operation,
    WorkspaceConflictStrategy ConflictStrategy,
    bool UserConfirmedDestructiveEffects = false);
