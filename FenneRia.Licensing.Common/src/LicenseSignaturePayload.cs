/*
 * Turns a license response, an installation id and the response's module claims into one
 * newline-separated text and returns its UTF-8 bytes. The result starts with a fixed version tag.
 * Because the fields always come in the same order, the same inputs give the same bytes.
 */
using System.Text;
using System.Text.Json;

namespace FenneRia.Licensing.Common;

/// <summary>
/// Canonical byte payload for signing <see cref="LicenseResponse"/>.
/// </summary>
public static class LicenseSignaturePayload
{
    /// <summary>
    /// Wire-format version included in the signed payload.
    /// </summary>
    private const string Version = "mp-lic-sig-v2";

    public static byte[] Build(LicenseResponse r, string installationId)
    {
        var sb = new StringBuilder();
        sb.Append(Version).Append('\n');
        sb.Append(r.Valid).Append('\n');
        sb.Append(r.Tier).Append('\n');
        sb.Append(r.Status).Append('\n');
        // A null expiry becomes an empty line, so the field still keeps its place in the order. A
        // set expiry is converted to UTC round-trip text.
        sb.Append(r.ExpiresAt?.ToUniversalTime().ToString("o") ?? "").Append('\n');
        sb.Append(r.InstanceId ?? "").Append('\n');
        sb.Append(r.CustomerEmail ?? "").Append('\n');
        sb.Append(installationId).Append('\n');
        sb.Append(r.SignedAtUtc?.ToUniversalTime().ToString("o") ?? "");

        AppendModuleClaims(sb, r.Modules);

        return Encoding.UTF8.GetBytes(sb.ToString());
    }

    /// <summary>
    /// Appends a length-prefixed view of the modules claim, in list order.
    /// </summary>
    private static void AppendModuleClaims(StringBuilder sb, IReadOnlyList<ModuleClaim>? modules)
    {
        var list = modules ?? Array.Empty<ModuleClaim>();
        // Null modules count as an empty list and give "modules:0". Two modules give "modules:2"
        // followed by ten lines, five for each module.
        sb.Append('\n').Append("modules:").Append(list.Count).Append('\n');
        foreach (var m in list)
        {
            sb.Append(m.ModuleId ?? "").Append('\n');
            sb.Append(m.Level).Append('\n');
            sb.Append(m.Status).Append('\n');
            sb.Append(m.ProviderId ?? "").Append('\n');
            sb.Append(m.ExpiresAt?.ToUniversalTime().ToString("o") ?? "").Append('\n');
        }
    }
}
