/*
 * Operation, issue-severity and scan-depth enums, all serialized by member name.
 */
using System.ComponentModel;
using System.Text.Json.Serialization;

namespace FenneRia.Models;

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum OperationType
{
    Cleanup,
    Analysis
}

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum IssueSeverity
{
    Info,
    Warning,
    Critical
}

/// <summary>
/// Aliases share values: IndexOnly and Standard equal Incremental (0), Everything equals Full (1),
/// and MetadataOnly and Shallow equal Quick (2).
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum ScanDepth
{
    [Description("Incremental")]
    Incremental,
    [Description("Full")]
    Full,
    [Description("Quick")]
    Quick,
    // Names the scan services use for the same depths.
    IndexOnly = Incremental,
    Standard = Incremental,
    Everything = Full,
    MetadataOnly = Quick,
    Shallow = Quick
}
