using Microsoft.Identity.Client;

namespace FenneRia.Services.Services.Operations;

/// <summary>
/// Builds an operator-facing reason for a failed public transfer batch from its first real exception,
/// so a stale token, an access denial and a genuine empty selection can be told apart.
/// </summary>
internal static class TransferFailureReason
{
    public static string Describe(string verb, Exception? first)
    {
        // With no exception recorded, only the generic message can be given.
        if (first == null) return $"All items failed to {verb}.";

        if (RequiresInteractiveSignIn(first))
        {
            return $"All items failed to {verb}: Microsoft 365 sign-in is required. Open FenneRia, sign in again, then retry.";
        }

        return $"All items failed to {verb}: {GraphExceptionSanitizer.Summarize(first)}";
    }

    private static bool RequiresInteractiveSignIn(Exception exception)
    {
        // The whole inner-exception chain is walked, because the sign-in exception can arrive
        // wrapped inside another one.
        for (Exception? current = exception; current != null; current = current.InnerException)
        {
            if (current is MsalUiRequiredException) return true;
        }

        return false;
    }
}
