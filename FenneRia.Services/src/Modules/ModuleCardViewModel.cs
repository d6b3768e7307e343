using FenneRia.Common.Models.Modules;

namespace FenneRia.Services.Services.Modules;

/// <summary>
/// One renderable module card: the catalog entry with its license label, license status hint
/// and primary action.
/// </summary>
public sealed record ModuleCardViewModel(
    ModuleCatalogEntry Entry,
    ModuleLicenseLabel LicenseLabel,
    ModuleLicenseStatusIndicator LicenseStatus,
    ModuleCardCta Cta);
