namespace FenneRia.Common.Models.Analytics;

/// <summary>
/// How metric rows are grouped for analytics aggregation.
/// </summary>
public enum AnalyticsGroupType
{
    /// <summary>Single row per tenant.</summary>
    Tenant = 0,

    /// <summary>One row per site.</summary>
    Site = 1,

    /// <summary>One row per library.</summary>
    Library = 2,

    /// <summary>One row per person.</summary>
    Person = 3,

    /// <summary>Grouped by file type.</summary>
    FileType = 4,

    /// <summary>Grouped by age bucket.</summary>
    AgeBucket = 5,

    /// <summary>Grouped by parent folder.</summary>
    ParentFolder = 6,

    /// <summary>Grouped by person and file type.</summary>
    PersonFileType = 7
}
