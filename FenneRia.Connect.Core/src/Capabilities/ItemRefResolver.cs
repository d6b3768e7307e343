using FenneRia.Connect.Common;

namespace FenneRia.Connect.Core.Capabilities;

/// <summary>
/// Reads the item a request names, either as one composite id ("driveId|itemId", parsed by
/// <see cref="ItemRef.TryParse"/>) or as a drive id with an item id. Exactly one of the two forms.
/// </summary>
internal static class ItemRefResolver
{
    /// <summary>
    /// <see langword="false"/> with an InvalidArgument error when both forms or neither are given, or
    /// the composite id is malformed.
    /// </summary>
    public static bool TryResolve(string? id, string? driveId, string? itemId, out ItemRef itemRef, out CapabilityError? error)
    {
        error = null;
        itemRef = default;
        var hasId = !string.IsNullOrWhiteSpace(id);
        var hasPair = !string.IsNullOrWhiteSpace(driveId) || !string.IsNullOrWhiteSpace(itemId);
        if (hasId == hasPair)
        {
            error = new CapabilityError(CapabilityErrorCode.InvalidArgument, "Supply either id, or driveId with itemId, but not both.");
            return false;
        }

        if (hasId)
        {
            if (ItemRef.TryParse(id, out itemRef))
            {
                return true;
            }

            error = new CapabilityError(CapabilityErrorCode.InvalidArgument, "id must be a composite item id of the form driveId|itemId, as a search row gives it.");
            return false;
        }

        if (string.IsNullOrWhiteSpace(driveId) || string.IsNullOrWhiteSpace(itemId))
        {
            error = new CapabilityError(CapabilityErrorCode.InvalidArgument, "driveId and itemId must be supplied together.");
            return false;
        }

        itemRef = new ItemRef(driveId, itemId);
        return true;
    }
}
