namespace FenneRia.Licensing.Common;

/// <summary>
/// Outcome of <see cref="Client.SignupProvider.SignupAsync"/>.
/// </summary>
public record LicenseSignupResult
{
    /// <summary>True if the server accepted the signup request (HTTP 202 Accepted). Email may or may not have been delivered — the server logs and surfaces delivery in admin OPS.</summary>
    public bool Accepted { get; init; }

    /// <summary>True if the customer's email has already been verified for this installation. Common case: re-running the wizard after a prior successful signup.</summary>
    public bool AlreadyVerified { get; init; }

    /// <summary>Human-readable error message when <see cref="Accepted"/> is false.</summary>
    public string? Error { get; init; }
}
