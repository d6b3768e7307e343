/*
 * Routes interface calls made on the UI thread: awaitable results (Task, ValueTask and their
 * generic forms) are started on the thread pool and handed back as the same awaitable type, while
 * other calls are reported to the sink and then run inline. Create builds the proxy around a
 * target and a sink. Each Invoke looks up a cached Route for the method, which holds the
 * pass-through flag, the report label and the hop delegate. Off the UI thread, calls go straight
 * to the target.
 */
using System.Collections.Concurrent;
using System.Reflection;
using FenneRia.Common;

namespace FenneRia.Async;

/// <summary>
/// Interface proxy that moves awaitable calls made on the UI thread onto the thread pool and
/// reports synchronous calls made there. Event accessors and members marked
/// <see cref="UiSafeAttribute"/> always pass straight through.
/// </summary>
public class UiAsyncProxy : DispatchProxy
{
    /// <summary>
    /// Shared by every proxy of every service type, so reflection runs about once per method; a
    /// GetOrAdd race may build two equivalent Routes.
    /// </summary>
    private static readonly ConcurrentDictionary<MethodInfo, Route> Routes = new();
    private static readonly MethodInfo HopTaskOfT = Helper(nameof(RunTask));
    private static readonly MethodInfo HopValueTaskOfT = Helper(nameof(RunValueTask));

    private object _target;
    private IUiThreadViolationSink _sink;

    internal object Target => _target;

    public static object Create(Type serviceType, object target, IUiThreadViolationSink sink)
    {
        ArgumentNullException.ThrowIfNull(serviceType);
        ArgumentNullException.ThrowIfNull(target);
        ArgumentNullException.ThrowIfNull(sink);

        var proxy = (UiAsyncProxy)DispatchProxy.Create(serviceType, typeof(UiAsyncProxy));
        proxy._target = target;
        proxy._sink = sink;
        return proxy;
    }

    protected override object? Invoke(MethodInfo? targetMethod, object?[]? args)
    {
        ArgumentNullException.ThrowIfNull(targetMethod);

        // The Route is fetched before the thread check because pass-through members and off-UI
        // calls both need its invoker.
        var route = Routes.GetOrAdd(targetMethod, method => new Route(method));
        if (route.PassesThrough || !UiThread.IsCurrent)
        {
            return route.Invoke(_target, args);
        }

        // A null Hop means the return type cannot be awaited, so the call cannot move without
        // changing its signature; it is reported with its call site and then run inline.
        if (route.Hop is null)
        {
            _sink.Report(route.Access, UiThread.DescribeCallSite(typeof(UiAsyncProxy)));
            return route.Invoke(_target, args);
        }

        var target = _target;
        // The target method itself runs on a pool thread, so even its synchronous start leaves the
        // UI thread.
        return route.Hop(() => route.Invoke(target, args));
    }

    /// <summary>
    /// Task.Run with a Task-returning delegate unwraps it, so the result completes when the
    /// target's task does, not when it merely starts.
    /// </summary>
    private static object RunTask(Func<object> invoke) =>
        Task.Run(() => (Task)invoke());

    private static object RunTask<T>(Func<object> invoke) =>
        Task.Run(() => (Task<T>)invoke());

    /// <summary>
    /// The target's ValueTask becomes a Task on the pool thread and is rewrapped, giving the caller
    /// the declared ValueTask type.
    /// </summary>
    private static object RunValueTask(Func<object> invoke) =>
        new ValueTask(Task.Run(() => ((ValueTask)invoke()).AsTask()));

    private static object RunValueTask<T>(Func<object> invoke) =>
        new ValueTask<T>(Task.Run(() => ((ValueTask<T>)invoke()).AsTask()));

    /// <summary>
    /// Each name is shared by a generic and a non-generic overload; IsGenericMethodDefinition makes
    /// Single pick the generic one.
    /// </summary>
    private static MethodInfo Helper(string name) =>
        typeof(UiAsyncProxy)
            .GetMethods(BindingFlags.Static | BindingFlags.NonPublic)
            .Single(method => method.Name == name && method.IsGenericMethodDefinition);

    private sealed class Route
    {
        private readonly MethodInvoker _invoker;

        public Route(MethodInfo method)
        {
            _invoker = MethodInvoker.Create(method);
            PassesThrough = IsEventAccessor(method) || IsUiSafe(method);
            // Example: method Load on IFoo gives "Synchronous IFoo.Load".
            Access = "Synchronous " + method.DeclaringType!.Name + "." + method.Name;
            Hop = HopFor(method.ReturnType);
        }

        public bool PassesThrough { get; }

        public string Access { get; }

        /// <summary>Runs the call on the thread pool and returns a matching awaitable; null for non-awaitable returns.</summary>
        public Func<Func<object>, object>? Hop { get; }

        public object? Invoke(object target, object?[]? args)
        {
            if (args is { Length: > 0 })
            {
                return _invoker.Invoke(target, args.AsSpan());
            }

            return _invoker.Invoke(target);
        }

        /// <summary>
        /// Example: Task&lt;int&gt; has definition Task&lt;&gt;, so RunTask&lt;int&gt; is closed
        /// and bound as a delegate; List&lt;int&gt; is generic but matches neither and yields null.
        /// </summary>
        private static Func<Func<object>, object>? HopFor(Type returnType)
        {
            if (returnType == typeof(Task))
            {
                return RunTask;
            }

            if (returnType == typeof(ValueTask))
            {
                return RunValueTask;
            }

            if (!returnType.IsGenericType)
            {
                return null;
            }

            var definition = returnType.GetGenericTypeDefinition();
            var helper = definition == typeof(Task<>) ? HopTaskOfT
                : definition == typeof(ValueTask<>) ? HopValueTaskOfT
                : null;
            if (helper is null)
            {
                return null;
            }

            return helper
                .MakeGenericMethod(returnType.GetGenericArguments()[0])
                .CreateDelegate<Func<Func<object>, object>>();
        }

        private static bool IsEventAccessor(MethodInfo method) =>
            method.IsSpecialName
            && method.DeclaringType!.GetEvents().Any(e => e.AddMethod == method || e.RemoveMethod == method);

        private static bool IsUiSafe(MethodInfo method)
        {
            // A closed generic method is mapped back to its definition before the attribute check;
            // inherit is false.
            var definition = method.IsGenericMethod ? method.GetGenericMethodDefinition() : method;
            if (definition.IsDefined(typeof(UiSafeAttribute), false))
            {
                return true;
            }

            return method.IsSpecialName
                && method.DeclaringType!.GetProperties().Any(property =>
                    (property.GetMethod == method || property.SetMethod == method)
                    && property.IsDefined(typeof(UiSafeAttribute), false));
        }
    }
}
