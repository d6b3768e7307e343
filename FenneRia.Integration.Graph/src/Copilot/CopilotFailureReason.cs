using System.Diagnostics.CodeAnalysis;

namespace FenneRia.Integration.Graph.Copilot;

/// <summary>
/// Buckets a Copilot Chat probe failure so an operator can tell "this tenant has
/// not granted you yet" apart from "Graph rejected the call" at a glance.
/// </summary>
public enum CopilotFailureReason
{
    /// <summary>
    /// None is the default value, meaning no failure.
    /// </summary>
    None,
    /// No HTTP response.
    Transport,
    /// Our request timeout expired before Graph answered — not a Graph verdict.
    ClientTimeout,
    /// An app-only token reached Graph.
    AppOnlyToken,
    /// <summary>
    /// These categories follow the HTTP status Graph returned, as opposed to the client-side
    /// buckets above.
    /// </summary>
    Unauthenticated, Forbidden, BadRequest, NotFound, Throttled, GatewayTimeout, ServerError,
    /// <summary>
    /// For any response that fits no other bucket.
    /// </summary>
    Unclassified,
}
