/*
 * Records returned by comparison work: a hierarchy snapshot of items, acquisition details,
 * warnings and a partial flag, and a job handle with completion and cancel delegates.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using FenneRia.Models;

namespace FenneRia.Services.Services.Comparison;

public sealed record ComparisonHierarchySnapshot(
    IReadOnlyList<ComparisonItem> Items,
    ComparisonAcquisitionInfo Acquisition,
    IReadOnlyList<string> Warnings,
    bool IsPartial);

public sealed record ComparisonJobHandle(
    string JobId,
    Task<ComparisonResult> Completion,
    Func<Task<bool>> CancelAsync);
