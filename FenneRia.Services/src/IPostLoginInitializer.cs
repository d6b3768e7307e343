namespace FenneRia.Services.Services;

public interface IPostLoginInitializer
{
    /// <summary>
    /// Runs synchronously for the given tenant after sign-in.
    /// </summary>
    void InitializeTenantAndRun(string tenantId);

    /// <summary>
    /// Builds the tenant database and runs the startup tasks for it; throws without a tenant id.
    /// </summary>
    void InitializeTenantRequired(string tenantId);

    /// <summary>Starts the signed-in tenant's background work.</summary>
    void StartBackgroundTasks();

    /// <summary>Stops the background work and completes once it has stopped.</summary>
    Task CancelAndWaitAsync();
}
