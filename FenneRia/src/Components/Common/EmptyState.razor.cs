using Microsoft.AspNetCore.Components;

namespace FenneRia.Components.Common;

/// <summary>
/// Canonical empty-state block for panels that have no content to show.
/// </summary>
public partial class EmptyState : ComponentBase
{
    [Parameter, EditorRequired] public string Title { get; set; } = "";
    /// <summary>
    /// A null or empty Body omits the paragraph entirely.
    /// </summary>
    [Parameter] public string? Body { get; set; }
}
