/*
 * Sets up file-based OpenTelemetry tracing and metrics for the app's instruments. Both exporters
 * write to one JSON-lines path, and one TelemetryConsent singleton gates both of them.
 */
using FenneRia.Common;
using FenneRia.Diagnostics;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using OpenTelemetry;
using OpenTelemetry.Metrics;
using OpenTelemetry.Trace;

namespace FenneRia.Diagnostics;

public static class TelemetryRegistration
{
    public static IServiceCollection AddSpfmTelemetry(
        this IServiceCollection services,
        IConfiguration configuration)
    {
        // When the setting is missing or blank, the default logs/telemetry.jsonl is used. Relative
        // paths resolve under the diagnostics root, and rooted paths are used as given.
        var fallbackFilePath = configuration["OpenTelemetry:FallbackFilePath"];
        if (string.IsNullOrWhiteSpace(fallbackFilePath))
            fallbackFilePath = "logs/telemetry.jsonl";

        var fullPath = Path.IsPathRooted(fallbackFilePath)
            ? fallbackFilePath
            : Path.Combine(FenneRia.Common.AppIdentity.DiagnosticsRoot, fallbackFilePath);

        // Creates the parent folder before the exporters open the file; a path with no directory
        // part skips this step.
        var dir = Path.GetDirectoryName(fullPath);
        if (!string.IsNullOrEmpty(dir))
            Directory.CreateDirectory(dir);

        // One consent switch gates both exporters; the app binds it to the telemetry opt-in setting.
        var consent = new TelemetryConsent();
        services.AddSingleton(consent);

        // Traces export one activity at a time as each activity ends, while metrics export every
        // 60 seconds with a 30-second timeout.
        var tracerProvider = Sdk.CreateTracerProviderBuilder()
            .AddSource(SpfmDiagnostics.ActivitySourceNames)
            .AddProcessor(new OpenTelemetry.SimpleActivityExportProcessor(
                new ConsentGatedExporter<System.Diagnostics.Activity>(new JsonFileTraceExporter(fullPath), consent)))
            .Build();

        var meterProvider = Sdk.CreateMeterProviderBuilder()
            .AddMeter(SpfmDiagnostics.MeterNames)
            .AddReader(new PeriodicExportingMetricReader(
                new ConsentGatedExporter<Metric>(new JsonFileMetricExporter(fullPath), consent),
                exportIntervalMilliseconds: 60_000,
                exportTimeoutMilliseconds: 30_000))
            .Build();

        // The providers are built here rather than by the container, and registering them lets
        // other services resolve them.
        if (tracerProvider is not null) services.AddSingleton(tracerProvider);
        if (meterProvider is not null) services.AddSingleton(meterProvider);

        return services;
    }
}
