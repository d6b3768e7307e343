/*
 * Pairs a success flag with a message; Ok sets the flag true and Failed sets it false.
 */
namespace FenneRia.Services;

public readonly record struct ReportRenderOutcome(bool Success, string Message)
{
    public static ReportRenderOutcome Ok(string message) => new(true, message);
    public static ReportRenderOutcome Failed(string message) => new(false, message);
}
