namespace FenneRia.Common.Models.Modules;

/// <summary>
/// Canonical identifiers for the seven FenneRia modules sold on the
/// platform.
/// </summary>
/// <remarks>
/// These strings are persisted identifiers. Treat additions as forward-only;
/// do not rename a module's identifier without a data migration.
/// </remarks>
public static class ModuleIds
{
    /// <summary>FenneRia.Cost module.</summary>
    public static readonly ModuleId Cost = new("fenneria.cost");

    /// <summary>FenneRia.Protect module.</summary>
    public static readonly ModuleId Protect = new("fenneria.protect");

    /// <summary>FenneRia.Prepare module.</summary>
    public static readonly ModuleId Prepare = new("fenneria.prepare");

    /// <summary>FenneRia.Assess module.</summary>
    public static readonly ModuleId Assess = new("fenneria.assess");

    /// <summary>FenneRia.Remediate module.</summary>
    public static readonly ModuleId Remediate = new("fenneria.remediate");

    /// <summary>FenneRia.Insights module.</summary>
    public static readonly ModuleId Insights = new("fenneria.insights");

    /// <summary>FenneRia.Explore module.</summary>
    public static readonly ModuleId Explore = new("fenneria.explore");
}
