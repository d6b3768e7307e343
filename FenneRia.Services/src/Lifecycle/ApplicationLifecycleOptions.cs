/*
 * Heartbeat interval setting; a value of zero or below becomes one second.
 */
namespace FenneRia.Services.Services.Lifecycle;

public class ApplicationLifecycleOptions
{
    public int HeartbeatIntervalSeconds { get; set; } = 60;
    public TimeSpan HeartbeatInterval => TimeSpan.FromSeconds(Math.Max(1, HeartbeatIntervalSeconds));
}
