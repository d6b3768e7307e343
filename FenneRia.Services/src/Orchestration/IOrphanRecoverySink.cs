namespace FenneRia.Services.Services.Orchestration;

/// <summary>
/// Receives the persisted jobs reconciled to failed during the startup pass
/// so the boot-time recovery can be surfaced to the user.
/// </summary>
public interface IOrphanRecoverySink
{
    /// <summary>
    /// Receives the full batch of reconciled jobs in one call, once per startup pass.
    /// </summary>
    void Publish(IReadOnlyList<RecoveredJobInfo> jobs);
}
