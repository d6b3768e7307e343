namespace FenneRia.Services.Services.Licensing;

/// <summary>The "LicenseGate" settings section: where the upgrade buttons send the user.</summary>
public class LicenseGateOptions
{
    /// <summary>The purchase page the Settings page and the About box open.</summary>
    public string PurchaseUrl { get; set; } = "";
}
