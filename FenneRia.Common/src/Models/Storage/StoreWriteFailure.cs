namespace FenneRia.Models.Storage;

/// <summary>Outcome of writing a stored state.</summary>
public enum StoreWriteFailure
{
    /// <summary>Not determined.</summary>
    Unknown = 0,

    /// <summary>The state was stored.</summary>
    Stored = 1,

    /// <summary>The write failed.</summary>
    WriteFailed = 2,

    /// <summary>Refused because the existing state could not be read.</summary>
    RefusedUnreadableState = 3,

    /// <summary>Refused because the existing state could not be parsed.</summary>
    RefusedUnparseableState = 4,

    /// <summary>There was nothing to write.</summary>
    NothingToWrite = 5
}
