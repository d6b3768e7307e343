using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;

namespace FenneRia.Components.Common;

/// <summary>
/// The shared primitive button — one visual styling for every control displayed to users.
/// Render it with <see cref="ChildContent"/> (text, optional icon) or <see cref="Icon"/>
/// (icon-only; <see cref="Title"/> and <see cref="AriaLabel"/> should then describe it).
/// Native button attributes such as <c>title</c> and <c>aria-*</c> splat onto the rendered element.
/// </summary>
public partial class Button
{
    /// <summary>
    /// Visual weight. <see cref="ButtonVariant.Primary"/> is reserved for one confident action
    /// per screen; <see cref="ButtonVariant.Danger"/> is destructive/halting.
    /// </summary>
    public enum ButtonVariant
    {
        Primary,
        Secondary,
        Ghost,
        Danger
    }

    /// <summary>Size scale.</summary>
    public enum ButtonSize
    {
        Default,
        Large,
        Small,
        Tiny
    }

    private ElementReference _element;

    /// <summary>Focuses the rendered button element.</summary>
    public ValueTask FocusAsync() => _element.FocusAsync();

    /// <summary>The rendered button element.</summary>
    public ElementReference Element => _element;

    [Parameter] public ButtonVariant Variant { get; set; } = ButtonVariant.Secondary;

    [Parameter] public ButtonSize Size { get; set; } = ButtonSize.Default;

    /// <summary>Native <c>type</c> attribute; defaults to <c>"button"</c> (never submits by accident).</summary>
    [Parameter] public string Type { get; set; } = "button";

    /// <summary>Leading icon markup, rendered before the child content.</summary>
    [Parameter] public RenderFragment? Icon { get; set; }

    [Parameter] public RenderFragment? ChildContent { get; set; }

    [Parameter] public EventCallback<MouseEventArgs> OnClick { get; set; }

    /// <summary>Calls <c>stopPropagation()</c> in the click handler — for buttons nested in clickable rows.</summary>
    [Parameter] public bool StopPropagation { get; set; }

    [Parameter] public bool Disabled { get; set; }

    /// <summary>Native hover tooltip.</summary>
    [Parameter] public string? Title { get; set; }

    /// <summary>Accessible name; for icon-only buttons it defaults to <see cref="Title"/>.</summary>
    [Parameter] public string? AriaLabel { get; set; }

    /// <summary>
    /// Extra css classes appended after the variant/size classes; the primitives-level
    /// <c>galnerio-btn*</c> classes always come first.
    /// </summary>
    [Parameter] public string? Class { get; set; }

    /// <summary>Native button attributes (<c>title</c>, <c>aria-*</c>, <c>form</c>, …) splat onto the element.</summary>
    [Parameter(CaptureUnmatchedValues = true)]
    public IReadOnlyDictionary<string, object>? AdditionalAttributes { get; set; }

    /// <summary>
    /// A button counts as icon-only only when there is no child content; that drives both the CSS
    /// class and the aria fallback.
    /// </summary>
    private bool IsIconOnly => Icon is not null && ChildContent is null;

    private string? CssClass
    {
        get
        {
            // Defaults produce "galnerio-btn galnerio-btn-secondary galnerio-btn--default". Enum
            // names are lowercased, so renaming a member changes the CSS class.
            var css = $"galnerio-btn galnerio-btn-{Variant.ToString().ToLowerInvariant()} galnerio-btn--{Size.ToString().ToLowerInvariant()}";
            if (IsIconOnly) css += " is-icon-only";
            // Consumer classes come last, so they can override the primitive styles.
            if (!string.IsNullOrWhiteSpace(Class)) css += " " + Class;
            return css;
        }
    }

    /// <summary>
    /// An explicit AriaLabel always wins. Title is reused only for icon-only buttons, where there
    /// is no visible text to name the button.
    /// </summary>
    private string? EffectiveAriaLabel => AriaLabel ?? (IsIconOnly ? Title : null);
}
