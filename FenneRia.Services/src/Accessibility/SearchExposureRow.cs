namespace FenneRia.Services.Services.Accessibility;

/// <summary>
/// One search hit that is exposed to anonymous users or external users.
/// </summary>
public sealed record SearchExposureRow
{
    public string UniqueId { get; init; } = "";

    public long DocId { get; init; }

    /// <summary>
    /// The two exposure flags are independent, so a row may set either or both.
    /// </summary>
    public bool ViewableByAnonymousUsers { get; init; }

    public bool ViewableByExternalUsers { get; init; }
}
