using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using FenneRia.Services.Services.Licensing;

namespace FenneRia.Auth;

/// <summary>
/// Declarative license gate for a Web API endpoint. <c>[RequiresLicense(FeatureNames.X)]</c> on a
/// controller action rejects with <c>403</c> — a machine-readable body carrying the required tier
/// and an upgrade link — when the tenant's license doesn't cover the named feature.
/// </summary>
[AttributeUsage(AttributeTargets.Class | AttributeTargets.Method, AllowMultiple = true)]
public class RequiresLicenseAttribute : Attribute, IAsyncActionFilter
{
    private readonly string _featureName;

    public RequiresLicenseAttribute(string featureName) => _featureName = featureName;

    public async Task OnActionExecutionAsync(ActionExecutingContext context, ActionExecutionDelegate next)
    {
        // LicenseService is resolved per request from the request's own scope rather than
        // injected, since an attribute instance is built once and shared by every request.
        var licenses = context.HttpContext.RequestServices.GetRequiredService<LicenseService>();
        if (!licenses.IsFeatureAllowed(_featureName))
        {
            // The checkout options are optional: when they aren't registered, the link falls back
            // to null and the refusal still goes out.
            var checkoutUrl = context.HttpContext.RequestServices
                .GetService<IOptions<LemonSqueezyOptions>>()?.Value?.CheckoutUrl;
            // Setting Result without calling next short-circuits the pipeline, so the action never
            // runs for a refused request.
            context.Result = new ObjectResult(BuildErrorBody(_featureName, checkoutUrl))
            {
                StatusCode = StatusCodes.Status403Forbidden
            };
            return;
        }

        await next();
    }

    /// <summary>The machine-readable body a refused request carries — also what a test asserts on.</summary>
    public static object BuildErrorBody(string featureName, string? upgradeUrl = null)
    {
        // The tier shown comes from FeatureGate, not from the caller, so the body always names the
        // tier mapped to that feature.
        var requiredTier = FeatureGate.RequiredTier(featureName);
        return new
        {
            error = "Feature not available",
            feature = featureName,
            requiredTier = requiredTier.ToString(),
            message = $"The '{featureName}' feature requires a {requiredTier} license.",
            upgradeUrl = upgradeUrl ?? ""
        };
    }
}
