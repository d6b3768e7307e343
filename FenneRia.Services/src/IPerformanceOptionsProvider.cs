/*
 * Exposes the performance options currently in effect through one property.
 */
namespace FenneRia.Services.Services;

public interface IPerformanceOptionsProvider
{
    PerformanceOptions Current { get; }
}
