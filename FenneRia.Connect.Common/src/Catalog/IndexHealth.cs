namespace FenneRia.Connect.Common.Catalog;
/// <summary>
/// Index health, starting with never indexed, then healthy, stale or failed.
/// </summary>
public enum IndexHealth
{
    NotIndexed,
    Healthy,
    Stale,
    Failed,

    /// <summary>Another name for <see cref="Healthy"/>: the index is current.</summary>
    Fresh = Healthy
}
