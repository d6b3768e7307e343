using System.ComponentModel.DataAnnotations;

namespace FenneRia.Services.Services.Licensing;

/// <summary>
/// Bound from configuration; every setting defaults to an empty string or false, so an unset key
/// never arrives as null.
/// </summary>
public class FenneRiaLicensingOptions
{
    /// <summary>
    /// Required rejects empty strings by default, so the empty default fails validation until a
    /// real URL is configured.
    /// </summary>
    [Required]
    public string BaseUrl { get; set; } = "";

    /// <summary>
    /// Azure Functions function key (AD-027). Configured, never hardcoded; sent as x-functions-key.
    /// </summary>
    public string FunctionKey { get; set; } = "";

    /// <summary>
    /// PEM-encoded Ed25519 public key for verifying signed license responses (AD-028). The shell can
    /// *verify* the server's signature with this but never holds the private half, so it can check
    /// authenticity yet cannot forge a response. Configured, never hardcoded.
    /// </summary>
    public string ResponsePublicKeyPem { get; set; } = "";

    /// <summary>
    /// When true, an unsigned (server not yet signing) or badly-signed response is rejected as
    /// Invalid. Defaults to false (warn-and-allow) until WS-2 wires the server's signing key, so this
    /// shell change does not brick licensing in advance (AD-029). Flip to true once signing is live.
    /// </summary>
    public bool RequireSignedResponse { get; set; } = false;
}
