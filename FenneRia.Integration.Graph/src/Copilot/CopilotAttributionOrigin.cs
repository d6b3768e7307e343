namespace FenneRia.Integration.Graph.Copilot;

/// Where an attribution's URL came from.
public enum CopilotAttributionOrigin
{
    /// <summary>
    /// Unknown is the default value, so an unset origin is not taken as Tenant or External.
    /// </summary>
    Unknown,
    Tenant,
    External,
}
