using FenneRia.Connect.Common.Catalog;
using FenneRia.Connect.Core.Capabilities;
using FenneRia.Models;
using FenneRia.Persistence.Data;
using Xunit;

namespace FenneRia.Tests;

/// <summary>The rules Connect's capabilities check before they reach the index or Microsoft 365.</summary>
public class ConnectRuleTests
{
    [Fact]
    public void A_name_SharePoint_refuses_is_described_and_a_plain_one_passes()
    {
        // Refused names cover reserved characters, leading or trailing spaces, a trailing dot,
        // device names with or without an extension, desktop.ini, names containing _vti_, 256
        // characters, and empty.
        foreach (var refused in new[] { "a:b", "what?", "a|b", "back\\slash", " lead", "trail ", "end.", "CON", "con.txt", "LPT1", "desktop.ini", "x_vti_y", new string('n', 256), "" })
        {
            Assert.NotNull(ItemNameRules.Describe(refused));
        }

        // A device name is reserved only as the whole base name, so CONTRACTS passes. 255
        // characters is the longest accepted.
        Assert.Null(ItemNameRules.Describe("Budget 2025 (final).xlsx"));
        Assert.Null(ItemNameRules.Describe("CONTRACTS"));
        Assert.Null(ItemNameRules.Describe(new string('n', 255)));
    }

    [Fact]
    public void Index_health_reads_never_indexed_fresh_stale_incomplete_and_failed()
    {
        // Root builds a drive index taken the given minutes ago, with 7 items and IsComplete 1
        // unless overridden.
        DriveIndexInfo Root(int minutesAgo, int complete = 1) =>
            new() { DriveId = "d", IndexedAt = DateTime.UtcNow.AddMinutes(-minutesAgo).ToString("o"), ItemCount = 7, IsComplete = complete };

        // With a 60-minute limit, 5 minutes is Healthy and 61 is Stale. An incomplete index is
        // Stale even when fresh, and a failed last scan outranks a fresh index.
        Assert.Equal((IndexHealth.NotIndexed, (int?)null), Pick(IndexHealthMapper.Project(null, null, 60)));
        Assert.Equal((IndexHealth.Healthy, (int?)7), Pick(IndexHealthMapper.Project(null, Root(5), 60)));
        Assert.Equal(IndexHealth.Stale, IndexHealthMapper.Project(null, Root(61), 60).Health);
        Assert.Equal(IndexHealth.Stale, IndexHealthMapper.Project(null, Root(5, complete: 0), 60).Health);
        var failed = IndexHealthMapper.Project(new DriveScanHealth { LastScanStatus = "Failed", LastErrorCategory = default(FenneRia.Common.Models.Scan.ScanTargetErrorCategory) }, Root(5), 60);
        Assert.Equal((IndexHealth.Failed, default(FenneRia.Common.Models.Scan.ScanTargetErrorCategory).ToString()), (failed.Health, failed.LastErrorCategory));
    }

    /// <summary>
    /// Keeps only health and item count from the projection.
    /// </summary>
    private static (IndexHealth, int?) Pick((IndexHealth Health, int? ItemCount, DateTimeOffset?, string?) projected) => (projected.Health, projected.ItemCount);
}
