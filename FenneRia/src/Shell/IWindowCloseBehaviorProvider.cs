using FenneRia.Common;

namespace FenneRia.Shell;

/// <summary>
/// Holds the user's choice of what closing the main window does.
/// </summary>
public interface IWindowCloseBehaviorProvider
{
    /// <summary>
    /// UiSafe lets this member bypass the proxy and run directly on the UI thread.
    /// </summary>
    [UiSafe]
    WindowCloseBehavior Current { get; }

    /// <summary>
    /// Marked UiSafe, so setting it from the UI thread is neither moved nor reported.
    /// </summary>
    [UiSafe]
    void Set(WindowCloseBehavior behavior);
}
