namespace FenneRia.Services.Services.Cost;

/// <summary>
/// Friendly display names + US-list annual-price seeds for the license SKUs we know about, keyed by Microsoft's
/// <c>skuPartNumber</c>. Paid SKUs carry an annualized US-list price seed; the free SKUs (Power Platform/Fabric/Copilot-Studio/…)
/// are names-only with a null seed. Unknown SKUs resolve to a prettified part number with a null list-price seed.
/// </summary>
public static class SkuCatalog
{
    /// <summary>
    /// A null price means no seed; SeededParts also drops zero or negative prices.
    /// </summary>
    public readonly record struct Entry(string Name, double? UsListAnnualPrice);

    /// <summary>
    /// Lookups ignore case, so "spe_e3" and "SPE_E3" hit the same entry; a key differing only in
    /// case would make this initializer throw.
    /// </summary>
    private static readonly Dictionary<string, Entry> Map = new(StringComparer.OrdinalIgnoreCase)
    {
        // Core M365 / licensed SKUs (paid) — US-list $/yr seeds
        ["SPE_E3"] = new("Microsoft 365 E3", 432.00),
        ["SPE_E5"] = new("Microsoft 365 E5", 684.00),
        ["SPE_F1"] = new("Microsoft 365 F3", 96.00),
        ["ENTERPRISEPACK"] = new("Office 365 E3", 276.00),
        ["ENTERPRISEPREMIUM"] = new("Office 365 E5", 456.00),
        ["STANDARDPACK"] = new("Office 365 E1", 120.00),
        ["SPB"] = new("Microsoft 365 Business Premium", 264.00),
        ["O365_BUSINESS_PREMIUM"] = new("Microsoft 365 Business Standard", 150.00),
        ["O365_BUSINESS_ESSENTIALS"] = new("Microsoft 365 Business Basic", 72.00),
        ["O365_BUSINESS"] = new("Microsoft 365 Apps for Business", 99.00),
        ["OFFICESUBSCRIPTION"] = new("Microsoft 365 Apps for Enterprise", 144.00),
        ["EXCHANGESTANDARD"] = new("Exchange Online (Plan 1)", 48.00),
        ["EXCHANGEENTERPRISE"] = new("Exchange Online (Plan 2)", 96.00),
        ["MCOEV"] = new("Microsoft Teams Phone Standard", 96.00),
        ["MCOMEETADV"] = new("Microsoft Teams Audio Conferencing", 48.00),
        ["MCOPSTN1"] = new("Microsoft Teams Domestic Calling Plan", 144.00),
        ["PHONESYSTEM_VIRTUALUSER"] = new("Microsoft Teams Phone Resource Account", null),
        ["AAD_PREMIUM"] = new("Microsoft Entra ID P1", 72.00),
        ["AAD_PREMIUM_P2"] = new("Microsoft Entra ID P2", 108.00),
        ["EMS"] = new("Enterprise Mobility + Security E3", 132.00),
        ["EMSPREMIUM"] = new("Enterprise Mobility + Security E5", 174.00),
        ["ATP_ENTERPRISE"] = new("Microsoft Defender for Office 365 (Plan 1)", 24.00),
        ["THREAT_INTELLIGENCE"] = new("Microsoft Defender for Office 365 (Plan 2)", 60.00),
        // No US-list seed, so null → operators enter the renewal cost in the per-tenant override.
        ["IDENTITY_THREAT_PROTECTION"] = new("Microsoft Entra Private Access", null),
        ["POWER_BI_PRO"] = new("Power BI Pro", 168.00),
        ["POWER_BI_PREMIUM_PER_USER"] = new("Power BI Premium Per User", 240.00),
        ["FLOW_PER_USER"] = new("Power Automate Premium", 180.00),
        ["PROJECTPROFESSIONAL"] = new("Project Plan 3", 360.00),
        ["PROJECTPREMIUM"] = new("Project Plan 5", 660.00),
        ["VISIOCLIENT"] = new("Visio Plan 2", 180.00),
        ["Microsoft_365_Copilot"] = new("Microsoft 365 Copilot", 360.00),
        ["CPC_E_2C_8GB_128GB"] = new("Windows 365 Enterprise 2 vCPU, 8 GB, 128 GB", 372.00),
        // Power Platform / Fabric / Power Automate / Copilot Studio SKUs — no list-price seed, names only.
        ["POWER_BI_STANDARD"] = new("Microsoft Fabric (Free)", null),
        ["FLOW_FREE"] = new("Microsoft Power Automate Free", null),
        ["POWERAPPS_VIRAL"] = new("Microsoft Power Apps Plan 2 Trial", null),
        ["POWERAPPS_INDIVIDUAL_USER"] = new("Microsoft Power Apps for Developer", null),
        ["POWERAPPS_DEV"] = new("Microsoft Power Apps for Developer", null),
        ["CCIBOTS_PRIVPREV_VIRAL"] = new("Microsoft Copilot Studio Viral Trial", null),
        ["DYN365_ENTERPRISE_P1_IW"] = new("Dynamics 365 P1 Trial for Information Workers", null),
        ["PROJECT_MADEIRA_PREVIEW_IW_SKU"] = new("Dynamics 365 Business Central for IWs", null),
        ["MICROSOFT_BUSINESS_CENTER"] = new("Microsoft Business Center", null),
        ["Dynamics_365_Sales_Premium_Viral_Trial"] = new("Dynamics 365 Sales Premium Viral Trial", null),
        ["Power_Pages_vTrial_for_Makers"] = new("Power Pages vTrial for Makers", null),
        ["STREAM"] = new("Microsoft Stream Trial", null),
        ["TEAMS_EXPLORATORY"] = new("Microsoft Teams Exploratory", null),
        ["TEAMS_FREE"] = new("Microsoft Teams (Free)", null),
        ["MCOPSTNC"] = new("Communications Credits", null),
        ["WINDOWS_STORE"] = new("Windows Store for Business", null),
    };

    /// <summary>
    /// Accepts any part number, including ones not in the catalogue.
    /// </summary>
    public static string DisplayName(string skuPartNumber)
    {
        // A catalogued entry with an empty name falls through to Prettify, so callers always get
        // some display text for a non-blank part number.
        return Map.TryGetValue(skuPartNumber, out var e) && !string.IsNullOrEmpty(e.Name)
            ? e.Name
            : Prettify(skuPartNumber);
    }

    private static string Prettify(string skuPartNumber)
    {
        // Null, empty or whitespace-only input is handed back unchanged instead of being split.
        if (string.IsNullOrWhiteSpace(skuPartNumber))
            return skuPartNumber;
        // Underscores become word breaks and runs of them collapse, so "POWER__BI" yields two
        // words, never an empty one; that keeps w[0] in range.
        var words = skuPartNumber.Replace('_', ' ').Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // Each word is title-cased invariantly: "FLOW_PER_USER" becomes "Flow Per User", and a
        // one-letter word stays as its upper-cased letter.
        return string.Join(' ', words.Select(w => char.ToUpperInvariant(w[0]) + (w.Length > 1 ? w[1..].ToLowerInvariant() : "")));
    }

    /// <summary>US-list annual-price seed for a catalogued SKU, or null if we don't have one.</summary>
    public static double? SeedAnnualPrice(string skuPartNumber)
        => Map.TryGetValue(skuPartNumber, out var e) ? e.UsListAnnualPrice : null;

    /// <summary>The catalog's seeded SKUs (part number → name + US-list annual price). SKUs without a positive
    /// list-price seed are excluded.</summary>
    public static IEnumerable<(string Part, string Name, double Price)> SeededParts()
        => Map.Where(kv => kv.Value.UsListAnnualPrice is > 0).Select(kv => (kv.Key, kv.Value.Name, kv.Value.UsListAnnualPrice!.Value));
}
