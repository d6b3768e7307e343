using System.Security.Cryptography;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using FenneRia.Licensing.Common;

namespace FenneRia.Services.Services.Licensing;

/// <summary>
/// Verifies a signed response's ECDSA signature against the PUBLIC response-
/// signing key (the matching private half lives ONLY on the licensing server,
/// so a client can verify but never forge). The signed payload is defined by
/// <see cref="LicenseSignaturePayload"/>, shared byte-for-byte with the
/// server.
/// </summary>
public sealed class EcdsaResponseVerifier : ILicenseResponseVerifier, IDisposable
{
    private readonly ECDsa? _key;
    private readonly bool _required;
    private readonly ILogger<EcdsaResponseVerifier> _logger;
    private readonly object _lock = new();

    public EcdsaResponseVerifier(IOptions<FenneRiaLicensingOptions> options, ILogger<EcdsaResponseVerifier> logger)
    {
        var opt = options.Value;
        _required = opt.RequireSignedResponse;
        _logger = logger;

        // With no key configured, _key stays null and Verify falls back to the
        // RequireSignedResponse setting.
        if (!string.IsNullOrWhiteSpace(opt.ResponsePublicKeyPem))
        {
            _key = ECDsa.Create();
            // A malformed PEM throws here, so the verifier cannot be constructed at all rather
            // than running with no key.
            _key.ImportFromPem(opt.ResponsePublicKeyPem);
        }
    }

    public bool Verify(LicenseResponse response, string installationId)
    {
        if (string.IsNullOrEmpty(response.Signature))
        {
            if (_required) _logger.LogWarning("License response is unsigned but signed responses are required");
            // An unsigned response is accepted only when signing is not required.
            return !_required;
        }

        if (_key is null)
        {
            // Signed response but no key to verify it with. If we're strict we
            // can't trust it; otherwise treat as unverified-but-accepted (the
            // key simply wasn't configured).
            if (_required) _logger.LogWarning("License response is signed but no public key is configured to verify it");
            return !_required;
        }

        try
        {
            // The installation id is part of the signed bytes, so a response signed for a
            // different installation fails verification.
            var payload = LicenseSignaturePayload.Build(response, installationId);
            // Bad base64 throws FormatException, which falls into the catch below and returns
            // false even in non-strict mode.
            var signature = Convert.FromBase64String(response.Signature);

            // ECDsa instances are NOT thread-safe, so serialize Verify on the
            // shared key.
            bool ok;
            lock (_lock)
            {
                // The signature must be in the format VerifyData expects by default, IEEE P1363
                // r||s, hashed with SHA-256.
                ok = _key.VerifyData(payload, signature, HashAlgorithmName.SHA256);
            }

            if (!ok) _logger.LogWarning("License response signature verification failed");
            return ok;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "License response signature could not be verified");
            return false;
        }
    }

    public void Dispose() => _key?.Dispose();
}
