/*
 * Receives one event for each search that completes.
 */
using FenneRia.Common.Models.Search;

namespace FenneRia.Services.Services.Search;

public interface ISearchTelemetry
{
    void RecordSearchCompleted(SearchTelemetryEvent searchEvent);
}
