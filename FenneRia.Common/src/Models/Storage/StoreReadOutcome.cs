namespace FenneRia.Models.Storage;

/// <summary>Outcome of reading a stored state.</summary>
public enum StoreReadOutcome
{
    /// <summary>Not determined.</summary>
    Unknown = 0,

    /// <summary>The state was read.</summary>
    Read = 1,

    /// <summary>Reading threw.</summary>
    ReadThrew = 2,

    /// <summary>The stored content could not be parsed.</summary>
    Unparseable = 3
}
