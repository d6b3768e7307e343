/*
 * Record of transfer progress: completed entries, success, failure and total counts, and a plan
 * that may be null.
 */
using System.Collections.Generic;

namespace FenneRia.Models
{
    public sealed record TransferCheckpoint
    {
        public List<string> Completed { get; init; } = [];
        public int Ok { get; init; }
        public int Fail { get; init; }
        public int Total { get; init; }
        public List<DownloadPlanItem>? Plan { get; init; }
    }
}
