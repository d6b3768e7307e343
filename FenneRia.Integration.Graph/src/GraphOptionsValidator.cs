using Microsoft.Extensions.Options;

namespace FenneRia.Integration.Graph;

/// <summary>
/// Checks configured Graph options. Nothing configured is valid (interactive sign-in needs no
/// settings); a configured service account needs its tenant, client and either a password for
/// its user or a client secret for app-only sign-in.
/// </summary>
public sealed class GraphOptionsValidator : IValidateOptions<GraphOptions>
{
    public ValidateOptionsResult Validate(string? name, GraphOptions options)
    {
        if (string.IsNullOrEmpty(options.TenantId) && string.IsNullOrEmpty(options.ClientId)
            && string.IsNullOrEmpty(options.ServiceAccountUsername))
            return ValidateOptionsResult.Success;

        var failures = new List<string>();
        if (string.IsNullOrEmpty(options.TenantId)) failures.Add("Graph:TenantId is required.");
        if (string.IsNullOrEmpty(options.ClientId)) failures.Add("Graph:ClientId is required.");
        if (!string.IsNullOrEmpty(options.ServiceAccountUsername) && string.IsNullOrEmpty(options.ServiceAccountPassword))
            failures.Add("Graph:ServiceAccountPassword is required with a service-account user.");
        if (string.IsNullOrEmpty(options.ServiceAccountUsername) && string.IsNullOrEmpty(options.ClientSecret))
            failures.Add("Graph:ClientSecret is required for app-only sign-in.");
        if (options.Scopes is not { Length: > 0 }) failures.Add("Graph:Scopes needs at least one scope.");
        return failures.Count == 0 ? ValidateOptionsResult.Success : ValidateOptionsResult.Fail(failures);
    }
}
