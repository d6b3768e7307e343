using FenneRia.Connect.Common;
using FenneRia.Licensing.Common;
using Xunit;

namespace FenneRia.Tests;

public class ContractRuleTests
{
    [Fact]
    public void LicenseSignaturePayload_IsStableAndCoversEveryField()
    {
        var response = new LicenseResponse
        {
            Valid = true,
            Tier = LicenseTier.Pro,
            Status = LicenseStatus.Active,
            InstanceId = "inst-1",
            CustomerEmail = "a@example.test",
            ExpiresAt = new DateTime(2027, 1, 1, 0, 0, 0, DateTimeKind.Utc),
        };

        var first = LicenseSignaturePayload.Build(response, "install-1");

        // A `with { }` copy gives the same payload, so the payload depends on values rather than
        // on the instance.
        Assert.Equal(first, LicenseSignaturePayload.Build(response with { }, "install-1"));
        // Changing either a field or the install id changes the payload, so the signature covers
        // both.
        Assert.NotEqual(first, LicenseSignaturePayload.Build(response with { InstanceId = "inst-2" }, "install-1"));
        Assert.NotEqual(first, LicenseSignaturePayload.Build(response, "install-2"));
    }

    [Fact]
    public void ItemRef_TryParse_AcceptsDriveAndItemAndRejectsMalformedKeys()
    {
        // The key is a drive id and an item id joined by exactly one pipe. The "b!" stays part of
        // the drive id.
        Assert.True(ItemRef.TryParse("b!drive|01ITEM", out var parsed));
        Assert.Equal(new ItemRef("b!drive", "01ITEM"), parsed);
        Assert.Equal("b!drive|01ITEM", parsed.Key);

        // An empty drive, an extra pipe and a missing pipe are all rejected.
        Assert.False(ItemRef.TryParse("|x", out _));
        Assert.False(ItemRef.TryParse("d|a|b", out _));
        Assert.False(ItemRef.TryParse("no-pipe", out _));
    }
}
