/*
 * Contract that checks a license response against this installation's id.
 */
using FenneRia.Licensing.Common;

namespace FenneRia.Services.Services.Licensing;

public interface ILicenseResponseVerifier
{
    bool Verify(LicenseResponse response, string installationId);
}
