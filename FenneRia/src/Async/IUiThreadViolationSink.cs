namespace FenneRia.Async;

/// <summary>
/// Receives reports of synchronous service calls made on the UI thread that could not be
/// moved off it.
/// </summary>
public interface IUiThreadViolationSink
{
    /// <summary>
    /// access names the member called; callSite describes where the call came from on the UI
    /// thread.
    /// </summary>
    void Report(string access, string callSite);
}
