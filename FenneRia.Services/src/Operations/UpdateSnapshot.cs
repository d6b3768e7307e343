namespace FenneRia.Services.Services.Operations;

/// <summary>
/// The update flow's state for the Updates row and the footer chip. Message holds why updates
/// cannot run or the last failure.
/// </summary>
public sealed record UpdateSnapshot(
    UpdatePhase Phase,
    string? CurrentVersion = null,
    string? LatestVersion = null,
    DateTime? LastCheckUtc = null,
    string? Message = null);
