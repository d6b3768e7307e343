/*
 * Contract for fetching the crash not yet answered, null when there is none, and recording the
 * user's answer so it is not offered again.
 */
using System.Text.Json;
using FenneRia.Diagnostics;
using FenneRia.Services.Services.Operations;

namespace FenneRia.Services.Services.Feedback;

public interface IPendingCrashPromptService
{
    ValueTask<PendingCrashPrompt?> GetUnacknowledgedAsync(CancellationToken cancellationToken);

    ValueTask AcknowledgeAsync(
        PendingCrashPrompt prompt,
        PendingCrashPromptOutcome outcome,
        CancellationToken cancellationToken);
}
