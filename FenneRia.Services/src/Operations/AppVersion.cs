using System.Reflection;

namespace FenneRia.Services.Services.Operations;

/// <summary>
/// Single source of truth for the app's version string. Built from the entry assembly's
/// <see cref="AssemblyInformationalVersionAttribute"/>.
///
/// Render policy:
///  • An informational version without build metadata is surfaced verbatim.
///  • An informational version of the form <c>1.3.0+&lt;sha&gt;</c> is truncated at the
///    '+' so the UI shows "1.3.0".
///  • If the attribute is not set, fall back to the three-part assembly version, or
///    <c>1.0.0</c> when that is missing too.
/// </summary>
public static class AppVersion
{
    /// <summary>
    /// Resolved once, when the type is first used. Later calls return the cached string.
    /// </summary>
    private static readonly string _current = Resolve();

    /// <summary>The user-facing version, e.g. "1.0.0". Never null, never empty.</summary>
    public static string Current => _current;

    private static string Resolve()
    {
        // Falls back to this library's own assembly when there is no entry assembly.
        var asm = Assembly.GetEntryAssembly() ?? typeof(AppVersion).Assembly;

        // Primary: informational version, with "+<sha>" build metadata stripped for the UI.
        var informational = asm.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
        if (!string.IsNullOrWhiteSpace(informational))
        {
            var plusIdx = informational.IndexOf('+');
            // Only a '+' after the first character truncates. Example: "1.3.0+abc" becomes
            // "1.3.0". A leading '+' leaves the string unchanged.
            return plusIdx > 0 ? informational[..plusIdx] : informational;
        }

        // Fallback: the assembly version alone.
        return asm.GetName().Version?.ToString(3) ?? "1.0.0";
    }
}
