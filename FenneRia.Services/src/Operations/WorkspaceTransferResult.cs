/*
 * Tallies completed, skipped and failed counts, bytes transferred, and a list of error messages.
 */
using System.Collections.Generic;

namespace FenneRia.Services.Services.Operations;

public sealed record WorkspaceTransferResult(
    int Completed,
    int Skipped,
    int Failed,
    long BytesTransferred,
    IReadOnlyList<string> Errors);
