/*
 * Reports whether a settings write succeeded, carrying an error message only when it failed.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace FenneRia.Services.Services.Settings;

/// <summary>Semantic result of a settings write.</summary>
public sealed record SettingsWriteResult(bool Ok, string? Error)
{
    /// <summary>
    /// Single shared success instance, always with a null error.
    /// </summary>
    public static readonly SettingsWriteResult Success = new(true, null);
    public static SettingsWriteResult Fail(string error) => new(false, error);
}
