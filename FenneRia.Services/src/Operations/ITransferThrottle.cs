namespace FenneRia.Services.Services.Operations;

/// <summary>
/// Bounds how many transfer operations run in flight. Invoke-with-a-work-delegate
/// signature lets callers hold one shared instance across their own
/// concurrent paths.
/// </summary>
public interface ITransferThrottle
{
    /// <summary>
    /// The upper limit on how many delegates passed to RunAsync may run at once.
    /// </summary>
    int MaxConcurrency { get; }
    Task RunAsync(Func<CancellationToken, Task> work, CancellationToken ct);
}
