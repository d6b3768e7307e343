namespace FenneRia.Common.Exceptions;

/// <summary>
/// Thrown when a lock cannot be acquired within the configured timeout.
/// </summary>
public class LockTimeoutException : TimeoutException
{
    public string ServiceName { get; }
    public string ResourceName { get; }
    public int TimeoutMs { get; }

    /// <summary>
    /// The message embeds the timeout in milliseconds, for example 5000 yields "Timed out after
    /// 5000ms"; arguments are stored unchanged.
    /// </summary>
    public LockTimeoutException(string serviceName, string resourceName, int timeoutMs)
        : base($"Timed out after {timeoutMs}ms waiting for lock on '{resourceName}' in {serviceName}.")
    {
        ServiceName = serviceName;
        ResourceName = resourceName;
        TimeoutMs = timeoutMs;
    }
}
