using FenneRia.Models;

namespace FenneRia.Services.Services.Auth;

public interface ITermsService
{
    string CurrentTermsVersion { get; }
    /// <summary>
    /// Compares the user's recorded events with CurrentTermsVersion.
    /// </summary>
    bool HasAcceptedCurrentTerms(string userId);
    /// <summary><see cref="HasAcceptedCurrentTerms"/> off the caller's thread, for the UI.</summary>
    Task<bool> HasAcceptedCurrentTermsAsync(string userId);
    void RecordEvent(string termsVersion, TermsEvent eventType, string appVersion, string userId);
    /// <summary>Removes the terms events recorded for a user.</summary>
    int DeleteByUserId(string userId);
}
