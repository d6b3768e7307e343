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
    /// <summary>
    /// Asks the licence server to e-mail the key issued to <paramref name="email"/>.
    /// </summary>
    Task<FenneRia.Licensing.Common.LicenseSignupResult> RecoverLicenseKeyAsync(string email, CancellationToken ct = default);
    /// <summary>
    /// Raised with the new state after it changes.
    /// </summary>
    event Action<LicenseState>? StateChanged;
}
