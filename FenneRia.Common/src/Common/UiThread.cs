using System.Collections.Concurrent;
using System.Diagnostics;

namespace FenneRia.Common;

/// <summary>
/// Knows which thread is the window's UI thread, so service calls made on it can be moved to the
/// pool or reported. The app registers the thread once, just before the window runs; until then
/// no thread counts as the UI thread.
/// </summary>
public static class UiThread
{
    /// <summary>Zero means no UI thread has been registered; managed thread ids start at 1.</summary>
    private static int _threadId;

    /// <summary>Each access and call site is reported once per run, so a call inside a render loop cannot flood the log.</summary>
    private static readonly ConcurrentDictionary<(string Access, string CallSite), byte> Reported = new();

    /// <summary>
    /// Receives each blocking access made on the UI thread: the member called and where it was
    /// called from. Null drops the reports.
    /// </summary>
    public static Action<string, string>? ViolationLogged { get; set; }

    /// <summary>True when the calling thread is the registered UI thread.</summary>
    public static bool IsCurrent
    {
        get
        {
            var id = Volatile.Read(ref _threadId);
            return id != 0 && id == Environment.CurrentManagedThreadId;
        }
    }

    /// <summary>Records <paramref name="managedThreadId"/> as the UI thread.</summary>
    public static void Register(int managedThreadId) => Volatile.Write(ref _threadId, managedThreadId);

    /// <summary>Passes a UI-thread violation to <see cref="ViolationLogged"/>, the first time this pair is seen.</summary>
    public static void ReportViolation(string access, string callSite)
    {
        if (Reported.TryAdd((access, callSite), 0))
        {
            ViolationLogged?.Invoke(access, callSite);
        }
    }

    /// <summary>
    /// Names the first method on the current stack outside <paramref name="skip"/>, this class,
    /// generated proxy code and the framework, as <c>Type.Method</c>.
    /// </summary>
    public static string DescribeCallSite(Type skip)
    {
        foreach (var frame in new StackTrace(1, false).GetFrames())
        {
            var method = frame.GetMethod();
            var type = method?.DeclaringType;
            if (type is null || type == skip || type == typeof(UiThread) || type.Assembly.IsDynamic)
            {
                continue;
            }

            if (type.Namespace is { } ns && (ns == "System" || ns.StartsWith("System.", StringComparison.Ordinal)))
            {
                continue;
            }

            return $"{type.FullName}.{method!.Name}";
        }

        return "unknown";
    }
}
