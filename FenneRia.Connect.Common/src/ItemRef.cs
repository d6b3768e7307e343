/*
 * Converts an item reference to and from its pipe-joined key: Key joins the two ids, and TryParse
 * splits them back at the first pipe.
 */
namespace FenneRia.Connect.Common;

// Identifies an item inside a drive. The wire key is the pipe-delimited string
// "DriveId|ItemId".
public readonly record struct ItemRef(string DriveId, string ItemId)
{
    public string Key => $"{DriveId}|{ItemId}";

    public static bool TryParse(string? key, out ItemRef value)
    {
        value = default;

        if (string.IsNullOrWhiteSpace(key))
        {
            return false;
        }

        int idx = key.IndexOf('|');

        // Rejects a key with no pipe (-1), a leading pipe (0) or a trailing pipe, so both ids come
        // out non-empty.
        if (idx <= 0 || idx == key.Length - 1)
        {
            return false;
        }

        string driveId = key[..idx];
        string itemId = key[(idx + 1)..];

        if (itemId.Contains('|'))
        {
            return false;
        }

        value = new ItemRef(driveId, itemId);

        return true;
    }
}
