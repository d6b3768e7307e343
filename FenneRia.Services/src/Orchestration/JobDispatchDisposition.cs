/*
 * Lists the dispositions a job dispatch can report, numbered 0 to 4.
 */
namespace FenneRia.Services.Services.Orchestration;

public enum JobDispatchDisposition
{
    Created,
    Resumed,
    ReusedActive,
    SkippedFresh,
    AcceptedUnknown,
}
