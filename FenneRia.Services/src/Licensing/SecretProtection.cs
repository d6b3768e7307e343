using System.Security.Cryptography;
using System.Text;

namespace FenneRia.Services.Services.Licensing;

/// <summary>
/// Protects a secret at rest with DPAPI (current user) on Windows, stored as <c>dpapi:</c> plus
/// base64. Elsewhere DPAPI is not available and the value is returned unchanged, which callers
/// treat as "left as it was".
/// </summary>
public static class SecretProtection
{
    private const string Prefix = "dpapi:";

    public static string? Protect(string? plain)
    {
        if (string.IsNullOrEmpty(plain) || !OperatingSystem.IsWindows() || plain.StartsWith(Prefix, StringComparison.Ordinal))
            return plain;
        var cipher = ProtectedData.Protect(Encoding.UTF8.GetBytes(plain), null, DataProtectionScope.CurrentUser);
        return Prefix + Convert.ToBase64String(cipher);
    }

    public static string? Unprotect(string? stored)
    {
        if (string.IsNullOrEmpty(stored) || !stored.StartsWith(Prefix, StringComparison.Ordinal) || !OperatingSystem.IsWindows())
            return stored;
        var plain = ProtectedData.Unprotect(Convert.FromBase64String(stored[Prefix.Length..]), null, DataProtectionScope.CurrentUser);
        return Encoding.UTF8.GetString(plain);
    }
}
