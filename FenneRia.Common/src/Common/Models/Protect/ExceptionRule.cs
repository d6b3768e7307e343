namespace FenneRia.Common.Models.Protect;

/// <summary>
/// Durable, operator-editable policy row decl. spec §6.3.
/// The <see cref="ParamsJson"/> shape is interpreted by the evaluator
/// based on <see cref="Kind"/>; the common envelope is stable across
/// versions while the payload evolves.
/// </summary>
public sealed class ExceptionRule
{
    /// <summary>
    /// Zero until the store assigns a key on insert.
    /// </summary>
    public long Id { get; set; }

    /// <summary>Human-readable name shown in the configuration UI.</summary>
    public string Name { get; set; } = "";

    public string Description { get; set; } = "";

    /// <summary>
    /// Decides how ParamsJson is read, so changing Kind on an existing row can leave the payload
    /// unreadable.
    /// </summary>
    public ExceptionRuleKind Kind { get; set; }

    /// <summary>
    /// Kind-specific JSON, e.g. <c>{"siteId": "...example..."}</c>.
    /// The store validates the minimum required fields per <see cref="Kind"/>.
    /// </summary>
    public string ParamsJson { get; set; } = "{}";

    /// <summary>Lower values are applied first when multiple rules could match.</summary>
    public int SortOrder { get; set; }

    /// <summary>
    /// Rules default to active, so a new row takes effect unless it is explicitly switched off.
    /// </summary>
    public bool Enabled { get; set; } = true;

    /// <summary>
    /// Set by the caller or store; nothing here keeps UpdatedAt at or after CreatedAt.
    /// </summary>
    public DateTime CreatedAt { get; set; }

    public DateTime UpdatedAt { get; set; }
}
