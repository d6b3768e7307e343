namespace FenneRia.Services.Services.Licensing;

public interface ILicenseService
{
    LicenseState GetCurrentState();
    bool IsFeatureAllowed(string featureName);
    /// <summary>
    /// This method returns nothing, unlike IsFeatureAllowed.
    /// </summary>
    void EnsureFeature(string featureName);
    Task<LicenseState> ActivateAsync(string licenseKey);
    Task<LicenseState> DeactivateAsync();
    Task<LicenseState> RevalidateAsync();
    Task<FenneRia.Licensing.Common.LicenseSignupResult> RequestLicenseAsync(string email, CancellationToken ct = default);
    /// <summary>
    /// Raised with the new state after it changes.
    /// </summary>
    event Action<LicenseState>? StateChanged;
}
