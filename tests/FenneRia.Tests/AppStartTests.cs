using FenneRia.Hosting;
using FenneRia.Shell;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;

namespace FenneRia.Tests;

public class AppStartTests
{
    /// <summary>
    /// The hide-to-background result ("Background") needs all of these: the close is not approved,
    /// no exit was requested, a tray is available and the setting is Background. An approved close
    /// just closes. Every other combination shuts down.
    /// </summary>
    [Theory]
    [InlineData(true, true, true, WindowCloseBehavior.Background, "Close")]
    [InlineData(false, false, true, WindowCloseBehavior.Background, "Background")]
    [InlineData(false, true, true, WindowCloseBehavior.Background, "Shutdown")]
    [InlineData(false, false, false, WindowCloseBehavior.Background, "Shutdown")]
    [InlineData(false, false, true, WindowCloseBehavior.Exit, "Shutdown")]
    public void WindowCloseDecision_HidesOnlyOnAPlainCloseWithATrayAndTheBackgroundSetting(
        bool approved, bool exitRequested, bool canBackground, WindowCloseBehavior behavior, string expected)
    {
        Assert.Equal(expected, WindowCloseDecision.For(approved, exitRequested, canBackground, behavior).ToString());
    }

    [Fact]
    public async Task SingleInstanceGuard_SecondStartGetsNoLockAndRaisesTheFirst()
    {
        // A fresh root per run stops the lock and the signal from meeting other test runs or a
        // running app. Eight hex characters of a Guid are enough here.
        var root = Path.Combine(Path.GetTempPath(), "fr-start-" + Guid.NewGuid().ToString("N")[..8]);
        var first = SingleInstanceGuard.TryAcquire(root, "App");
        Assert.NotNull(first);
        try
        {
            Assert.Null(SingleInstanceGuard.TryAcquire(root, "App"));

            // RunContinuationsAsynchronously keeps the awaiting test from resuming inline on the
            // listener's thread inside TrySetResult.
            var raised = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            first.BeginListening(() => raised.TrySetResult(), NullLogger.Instance);
            Assert.True(SingleInstanceGuard.TrySignalExistingInstance(root, "App"));
            await raised.Task.WaitAsync(TimeSpan.FromSeconds(10));
        }
        finally
        {
            // Disposing has to release both the lock and the listener, because the checks below
            // rely on both being gone.
            await first.DisposeAsync();
        }

        // Once the first has gone, nothing answers a signal and the next start wins the lock.
        Assert.False(SingleInstanceGuard.TrySignalExistingInstance(root, "App"));
        var next = SingleInstanceGuard.TryAcquire(root, "App");
        Assert.NotNull(next);
        await next.DisposeAsync();
        Directory.Delete(root, true);
    }
}
