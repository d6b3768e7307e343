/*
 * Three scan modes, serialized to JSON by member name and tagged with display descriptions.
 */
using System.ComponentModel;
using System.Text.Json.Serialization;

namespace FenneRia.Models;

/// <summary>
/// Renaming a member changes the text written to and read from JSON.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum ScanMode
{
    [Description("Incremental")]
    Incremental = 0,

    [Description("Full")]
    Full = 1,

    [Description("Quick")]
    Quick = 2
}
