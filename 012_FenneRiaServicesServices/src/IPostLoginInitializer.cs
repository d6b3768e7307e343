namespace FenneRia.Services.Services;

public interface IPostLoginInitializer
{
    /// <summary>
    /// Runs synchronously for the given tenant after sign-in.
    /// </summary>
    void InitializeTenantAndRun(string tenantId);
}
