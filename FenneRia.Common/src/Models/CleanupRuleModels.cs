/*
 * Enumerations for what a cleanup rule tests and what it does with a match. Both serialize by
 * member name and carry Description text for display.
 */
using System.ComponentModel;
using System.Text.Json.Serialization;

namespace FenneRia.Models;

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum CleanupRuleKind
{
    [Description("Extension matches")]
    ExtensionMatches,
    [Description("Size below threshold")]
    SizeBelowThreshold,
    [Description("Size above threshold")]
    SizeAboveThreshold,
    [Description("Path matches glob")]
    PathMatchesGlob,
    [Description("Not modified since")]
    NotModifiedSince,
    [Description("Name regex matches")]
    NameRegexMatch,
    [Description("Owner equals")]
    OwnerEquals,
    [Description("Empty folder")]
    EmptyFolder
}

/// <summary>
/// JSON holds the member names, so renaming a member such as RenameFile breaks reading stored
/// values, while reordering only shifts the integers.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum CleanupRuleAction
{
    [Description("Keep")]
    Keep,
    [Description("Delete")]
    Delete,
    [Description("Review")]
    Review,
    [Description("None")]
    None,
    [Description("Tag")]
    Tag,
    [Description("Rename file")]
    RenameFile
}
