/*
 * Contract for saving, loading and clearing the single stored service-account credential record.
 */
namespace FenneRia.Persistence.Configuration
{
    public interface ICredentialStore
    {
        void SaveServiceAccountCredentials(CredentialStore.ServiceAccountCredentials creds);
        CredentialStore.ServiceAccountCredentials? TryGetServiceAccountCredentials();
        void ClearServiceAccountCredentials();
    }
}
