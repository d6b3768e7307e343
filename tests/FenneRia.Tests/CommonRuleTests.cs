using System.Net;
using FenneRia.Common.Models.Accessibility;
using FenneRia.Common.Models.Protect;
using FenneRia.Common.Models.Scan;
using FenneRia.Common.Models.Sync;
using Xunit;

namespace FenneRia.Tests;

public class CommonRuleTests
{
    /// <summary>
    /// By default this is a read sharing link on d1/i1. With isLink false it becomes a direct
    /// grant, which keeps its anonymous scope but is not a link.
    /// </summary>
    private static PermissionGrant Grant(string id, string scope, bool isLink = true) => new()
    {
        DriveId = "d1", ItemId = "i1", PermissionId = id, Roles = ["read"], IsSharingLink = isLink, LinkScope = scope,
    };

    [Fact]
    public void ExposureRuleEngine_DefaultRules_FlagAnyoneLinksAboveOrgLinksAndSkipDirectGrants()
    {
        var ctx = new EvaluationContext(Guid.NewGuid(), DateTimeOffset.UtcNow, "s1", "d1", "i1");

        var findings = new ExposureRuleEngine().Evaluate(ctx,
            [Grant("p-anyone", "anonymous"), Grant("p-org", "organization"), Grant("p-direct", "anonymous", isLink: false)]);

        // Three grants give two findings, because the direct grant yields none.
        Assert.Equal(2, findings.Count);
        var anyone = Assert.Single(findings, f => f.RuleId == AnyoneLinkRule.RuleIdValue);
        var org = Assert.Single(findings, f => f.RuleId == OrgLinkRule.RuleIdValue);
        Assert.Equal("p-anyone", anyone.PermissionId);
        Assert.Equal(FindingStatus.Open, anyone.Status);
        // An anyone link must score above an organisation link.
        Assert.True(anyone.Score > org.Score);
        Assert.NotEmpty(anyone.EvidenceRefs);
    }

    [Theory]
    [InlineData("r1", "l2", SyncDirection.Bidirectional, SyncAction.Upload)]
    [InlineData("r1", "l2", SyncDirection.Down, SyncAction.None)]
    [InlineData("r2", "l1", SyncDirection.Down, SyncAction.Download)]
    [InlineData("r2", "l2", SyncDirection.Bidirectional, SyncAction.Conflict)]
    public void SyncReconciler_Decide_ComparesEachSideWithTheLedger(
        string remoteHash, string localHash, SyncDirection direction, SyncAction expected)
    {
        // The ledger hashes r1/l1 are the last synced state, and a side counts as changed when its
        // hash differs from them. Only local changed gives Upload when bidirectional and None when
        // Down. Only remote changed gives Download. Both changed gives Conflict.
        var facts = new SyncItemFacts(IsTracked: true, RemoteExists: true, LocalExists: true,
            RemoteHash: remoteHash, LocalHash: localHash, LedgerRemoteHash: "r1", LedgerLocalHash: "l1");

        Assert.Equal(expected, SyncReconciler.Decide(facts, direction));
    }

    [Fact]
    public void ScanTargetErrorClassifier_TellsThrottlingFromAccessDenied()
    {
        // 429 maps to Throttled and 403 to PermissionDenied.
        Assert.Equal(ScanTargetErrorCategory.Throttled,
            ScanTargetErrorClassifier.Classify(new HttpRequestException("slow down", null, HttpStatusCode.TooManyRequests)));
        Assert.Equal(ScanTargetErrorCategory.PermissionDenied,
            ScanTargetErrorClassifier.Classify(new HttpRequestException("denied", null, HttpStatusCode.Forbidden)));
    }
}
