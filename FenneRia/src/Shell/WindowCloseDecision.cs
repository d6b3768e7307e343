namespace FenneRia.Shell;

/// <summary>
/// Resolves the native close request into the action to take.
/// </summary>
internal static class WindowCloseDecision
{
    public static WindowCloseAction For(bool closeApproved, bool exitRequested, bool canBackground, WindowCloseBehavior behavior)
    {
        // An approved close wins over every other input, even a stored Background preference.
        if (closeApproved) return WindowCloseAction.Close;
        // Backgrounding needs all three: no explicit quit, a usable tray icon, and the Background
        // preference; otherwise the app shuts down.
        if (!exitRequested && canBackground && behavior == WindowCloseBehavior.Background) return WindowCloseAction.Background;
        return WindowCloseAction.Shutdown;
    }
}
