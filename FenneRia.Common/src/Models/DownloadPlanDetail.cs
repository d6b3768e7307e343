/*
 * Record for a download plan whose kind string and version default to the class constants; the
 * item list starts empty.
 */
using System.Collections.Generic;

namespace FenneRia.Models
{
    public sealed record DownloadPlanDetail
    {
        public const string PlanKind = "download.plan";
        public const int PlanVersion = 1;

        public string Kind { get; init; } = PlanKind;
        public int V { get; init; } = PlanVersion;
        public List<DownloadPlanItem> Plan { get; init; } = [];
    }
}
