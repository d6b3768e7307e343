/*
 * Immutable records pair a site and library's optional score with dated readiness changes.
 */
namespace FenneRia.Services;
public sealed record ProofReportItem(string Summary, int ReadinessDelta, DateTime OccurredAtUtc);
public sealed record RemediationProofReport(string SiteName, string LibraryName, int? CurrentScore, IReadOnlyList<ProofReportItem> Items);
