namespace FenneRia.Common.Models.Cost;

/// <summary>
/// Category of a cost line item.
/// </summary>
public enum CostCategory
{
    /// <summary>Licensing utilization.</summary>
    License = 0,

    /// <summary>Storage consumption.</summary>
    Storage = 1,

    /// <summary>Storage hygiene and governance.</summary>
    StorageGovernance = 2
}
