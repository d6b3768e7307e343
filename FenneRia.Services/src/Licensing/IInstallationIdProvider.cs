/*
 * Contract for an installation id that is created on the first request and returned after that.
 */
namespace FenneRia.Services.Services.Licensing;

public interface IInstallationIdProvider
{
    string GetOrCreate();
}
