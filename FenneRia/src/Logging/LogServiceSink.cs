using FenneRia.State;
using Serilog.Core;
using Serilog.Events;

namespace FenneRia.Logging;

/// <summary>
/// Serilog sink that copies each event into the in-memory <see cref="LogService"/> behind the log
/// drawer and the feedback log excerpt.
/// </summary>
public sealed class LogServiceSink : ILogEventSink
{
    private readonly LogService _logs;

    public LogServiceSink(LogService logs)
    {
        _logs = logs ?? throw new ArgumentNullException(nameof(logs));
    }

    /// <summary>
    /// Verbose folds into Debug and Fatal into Error, the drawer's four levels. An exception adds
    /// its type and message to the line, not its stack.
    /// </summary>
    public void Emit(LogEvent logEvent)
    {
        var level = logEvent.Level switch
        {
            LogEventLevel.Verbose or LogEventLevel.Debug => LogLevel.Debug,
            LogEventLevel.Information => LogLevel.Info,
            LogEventLevel.Warning => LogLevel.Warning,
            _ => LogLevel.Error
        };

        var message = logEvent.RenderMessage();
        if (logEvent.Exception is { } ex)
        {
            message += $" ({ex.GetType().Name}: {ex.Message})";
        }

        _logs.Add(level, message);
    }
}
