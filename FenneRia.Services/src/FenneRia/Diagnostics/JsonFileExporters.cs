/*
 * Two OpenTelemetry exporters append each batch to a file as JSON Lines: one object per metric
 * point for metrics, one object per span for traces. Each Export call opens the file in append
 * mode under a per-instance lock, writes every item, and closes the file again. FileShare.Read
 * lets other processes read the file while it is being written. Any exception during an export is
 * swallowed and reported to the pipeline as ExportResult.Failure.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using OpenTelemetry;
using OpenTelemetry.Metrics;

namespace FenneRia.Diagnostics;

/// <summary>
/// OpenTelemetry exporter that writes metrics as JSONL to a file.
/// </summary>
internal sealed class JsonFileMetricExporter : BaseExporter<Metric>
{
    private readonly string _filePath;
    private readonly object _lock = new();

    public JsonFileMetricExporter(string filePath)
    {
        _filePath = filePath;
        // A bare file name has no directory part, so nothing is created and the file lands in the
        // current directory.
        var dir = Path.GetDirectoryName(filePath);
        if (!string.IsNullOrEmpty(dir))
            Directory.CreateDirectory(dir);
    }

    public override ExportResult Export(in Batch<Metric> batch)
    {
        try
        {
            // Serializes concurrent Export calls on this instance, so lines from different batches
            // never interleave.
            lock (_lock)
            {
                using var stream = new FileStream(_filePath, FileMode.Append, FileAccess.Write, FileShare.Read);
                using var writer = new Utf8JsonWriter(stream);

                foreach (var metric in batch)
                {
                    foreach (ref readonly var mp in metric.GetMetricPoints())
                    {
                        writer.WriteStartObject();
                        writer.WriteString("type", "metric");
                        // The timestamp is the time of writing, not the time the point was
                        // measured.
                        writer.WriteString("timestamp", DateTimeOffset.UtcNow.ToString("o"));
                        writer.WriteString("name", metric.Name);
                        writer.WriteString("unit", metric.Unit);
                        writer.WriteString("meterName", metric.MeterName);
                        writer.WriteString("metricType", metric.MetricType.ToString());

                        // Sums and gauges write a single "value"; histograms write only "sum" and
                        // "count", without buckets; any other metric type gets no value field.
                        if (metric.MetricType == MetricType.LongSum || metric.MetricType == MetricType.LongSumNonMonotonic)
                            writer.WriteNumber("value", mp.GetSumLong());
                        else if (metric.MetricType == MetricType.DoubleSum || metric.MetricType == MetricType.DoubleSumNonMonotonic)
                            writer.WriteNumber("value", mp.GetSumDouble());
                        else if (metric.MetricType == MetricType.LongGauge)
                            writer.WriteNumber("value", mp.GetGaugeLastValueLong());
                        else if (metric.MetricType == MetricType.DoubleGauge)
                            writer.WriteNumber("value", mp.GetGaugeLastValueDouble());
                        else if (metric.MetricType == MetricType.Histogram)
                        {
                            writer.WriteNumber("sum", mp.GetHistogramSum());
                            writer.WriteNumber("count", mp.GetHistogramCount());
                        }

                        writer.WriteEndObject();
                        // Flush pushes the buffered JSON to the stream before the newline is
                        // written directly, otherwise the newline could land ahead of the object;
                        // Reset then lets the same writer start another top-level value.
                        writer.Flush();
                        writer.Reset();
                        stream.WriteByte((byte)'\n');
                    }
                }
            }
            return ExportResult.Success;
        }
        catch
        {
            // Any exception, including an IO error opening the file, becomes Failure; lines
            // already flushed earlier in this batch stay in the file.
            return ExportResult.Failure;
        }
    }
}

/// <summary>
/// OpenTelemetry exporter that writes traces/spans as JSONL to a file.
/// </summary>
internal sealed class JsonFileTraceExporter : BaseExporter<Activity>
{
    private readonly string _filePath;
    private readonly object _lock = new();

    public JsonFileTraceExporter(string filePath)
    {
        _filePath = filePath;
        var dir = Path.GetDirectoryName(filePath);
        if (!string.IsNullOrEmpty(dir))
            Directory.CreateDirectory(dir);
    }

    public override ExportResult Export(in Batch<Activity> batch)
    {
        try
        {
            lock (_lock)
            {
                using var stream = new FileStream(_filePath, FileMode.Append, FileAccess.Write, FileShare.Read);
                using var writer = new Utf8JsonWriter(stream);

                foreach (var activity in batch)
                {
                    writer.WriteStartObject();
                    writer.WriteString("type", "span");
                    writer.WriteString("traceId", activity.TraceId.ToString());
                    writer.WriteString("spanId", activity.SpanId.ToString());
                    writer.WriteString("parentSpanId", activity.ParentSpanId.ToString());
                    writer.WriteString("operationName", activity.OperationName);
                    writer.WriteString("displayName", activity.DisplayName);
                    writer.WriteString("kind", activity.Kind.ToString());
                    writer.WriteString("startTime", activity.StartTimeUtc.ToString("o"));
                    // The end time is derived as start plus duration, e.g. a start of 12:00:00.000
                    // with 250 ms gives 12:00:00.250.
                    writer.WriteString("endTime", (activity.StartTimeUtc + activity.Duration).ToString("o"));
                    writer.WriteNumber("durationMs", activity.Duration.TotalMilliseconds);
                    writer.WriteString("status", activity.Status.ToString());

                    // The "tags" object is left out entirely when the span has no tags; null tag
                    // values are written as empty strings.
                    if (activity.TagObjects.Any())
                    {
                        writer.WriteStartObject("tags");
                        foreach (var tag in activity.TagObjects)
                            writer.WriteString(tag.Key, tag.Value?.ToString() ?? "");
                        writer.WriteEndObject();
                    }

                    writer.WriteEndObject();
                    writer.Flush();
                    writer.Reset();
                    stream.WriteByte((byte)'\n');
                }
            }
            return ExportResult.Success;
        }
        catch
        {
            return ExportResult.Failure;
        }
    }
}
