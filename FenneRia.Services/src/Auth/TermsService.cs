using FenneRia.Persistence.Data;
using FenneRia.Models;

namespace FenneRia.Services.Services.Auth;

/// <summary>
/// Data-access layer for the versioned Terms &amp; Conditions consent audit
/// log. All calls are delegated to <see cref="ITermsRepository"/>.
/// </summary>
public sealed class TermsService : ITermsService
{
    private readonly ITermsRepository _terms;

    public TermsService(ITermsRepository terms) => _terms = terms;

    /// <summary>The version of the terms currently in force.</summary>
    public string CurrentTermsVersion => "1.0";

    /// <summary>
    /// Answers for the version stored behind the repository, which need not be the literal in
    /// CurrentTermsVersion; callers that compare versions should not assume the two agree.
    /// </summary>
    public bool HasAcceptedCurrentTerms(string userId)
        => _terms.HasAcceptedCurrentTerms(userId);

    public Task<bool> HasAcceptedCurrentTermsAsync(string userId)
        => Task.Run(() => HasAcceptedCurrentTerms(userId));

    public void RecordEvent(string termsVersion, TermsEvent eventType, string appVersion, string userId)
        => _terms.RecordEvent(termsVersion, eventType, appVersion, userId);

    /// <summary>
    /// Returns the repository's count of removed audit rows; zero means the user had no recorded
    /// events.
    /// </summary>
    public int DeleteByUserId(string userId) => _terms.DeleteByUserId(userId);
}
