namespace FenneRia.Licensing.Common;

/// <summary>
/// Well-known license provider identifiers, used as values of
/// <see cref="ModuleClaim.ProviderId"/>.
/// <para>
/// <see cref="SelfIssued"/> marks licenses signed by the vendor itself.
/// </para>
/// <para>
/// <see cref="Relayed"/> marks licenses brokered through Lemon Squeezy.
/// </para>
/// <para>
/// <see cref="ModuleClaim.ProviderId"/> is intentionally a free string so a
/// client can round-trip an unknown provider id verbatim.
/// </para>
/// </summary>
public static class LicenseProviders
{
    /// <summary>
    /// Const values get compiled into calling assemblies, and signed payloads already carry these
    /// exact strings, so changing either one breaks matching.
    /// </summary>
    public const string SelfIssued = "fenneria";
    public const string Relayed    = "lemonsqueezy";
}
