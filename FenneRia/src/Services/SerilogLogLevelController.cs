/*
 * Exposes a shared Serilog level switch so the minimum log level can be read and changed at run
 * time.
 */
using FenneRia.Services.Services.Settings;
using Serilog;
using Serilog.Core;
using Serilog.Events;

namespace FenneRia.Services;

public sealed class SerilogLogLevelController(LoggingLevelSwitch sw) : ILogLevelController
{
    public string CurrentLevel => sw.MinimumLevel.ToString();

    public void SetLevel(string level)
    {
        // Case-insensitive; text that does not parse leaves the current level unchanged.
        if (Enum.TryParse<LogEventLevel>(level, ignoreCase: true, out var lvl))
            sw.MinimumLevel = lvl;
    }
}
