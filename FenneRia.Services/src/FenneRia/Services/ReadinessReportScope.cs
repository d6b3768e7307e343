/*
 * Selects a full readiness report or only an executive summary.
 */
namespace FenneRia.Services;

public enum ReadinessReportScope
{
    Full,
    ExecutiveSummary,
}
