/*
 * Renders the feedback categories as a group of radio cards and, only for the plain "Other"
 * choice, a free-text note field. Category, feature area and note are two-way bound to the parent
 * through their Changed callbacks. Each card stands for a (report type, feature area) pair.
 * Picking a card sends out whichever half of that pair changed, then clears the note once the note
 * field would be hidden.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using FenneRia.Feedback.Common;
using FenneRia.Services.Feedback;

namespace FenneRia.UI.Feedback.Components;

public class FeedbackTypeSelector : ComponentBase
{
    /// <summary>
    /// Fresh ids per instance keep the radios of several selectors on one page from merging into
    /// one group. The note id ties the label's "for" to its input.
    /// </summary>
    private readonly string _groupName = $"afb-type-{Guid.NewGuid():N}";
    private readonly string _otherNoteId = $"afb-other-{Guid.NewGuid():N}";

    /// <summary>
    /// A card is identified by the pair (Type, FeatureArea), not by Type alone, because three
    /// options share FeedbackReportType.Issue and differ only in FeatureArea.
    /// </summary>
    private sealed record FeedbackTypeOption(
        string Title,
        string Description,
        FeedbackReportType Type,
        string? FeatureArea);

    /// <summary>
    /// This order is the display order. Only the "Other" entry is General with no feature area, so
    /// it alone satisfies ShowOtherNote.
    /// </summary>
    private static readonly IReadOnlyList<FeedbackTypeOption> Options =
    [
        new("Something isn't working", "Report a bug or unexpected behavior", FeedbackReportType.Issue, null),
        new("Performance or error", "App is slow, crashes, or errors", FeedbackReportType.Performance, null),
        new("File operation problem", "Copy, move, delete, upload, etc.", FeedbackReportType.Issue, "FileOperations"),
        new("Connection or authentication", "Issues connecting to SharePoint/OneDrive", FeedbackReportType.Issue, "Connectivity"),
        new("Other", "Something else", FeedbackReportType.General, null),
    ];

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "div");
        __builder.AddAttribute(1, "class", "afb-type-grid");
        __builder.AddAttribute(2, "role", "radiogroup");
        __builder.AddAttribute(3, "aria-label", "What's the issue about?");

        foreach (var opt in Options)
        {
            bool selected = IsSelected(opt);
            __builder.OpenElement(4, "label");
            // For an unselected card, concatenating null leaves just "afb-type-card " with a
            // trailing space.
            __builder.AddAttribute(5, "class", "afb-type-card " + (selected ? "afb-type-card--selected" : null));

            __builder.OpenElement(6, "input");
            __builder.AddAttribute(7, "type", "radio");
            __builder.AddAttribute(8, "name", _groupName);
            __builder.AddAttribute(9, "checked", selected);
            // Each foreach iteration has its own opt, so every card's handler selects that card's
            // option. The change payload itself is ignored.
            __builder.AddAttribute(10, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, () => SelectAsync(opt)));
            __builder.CloseElement();

            __builder.AddMarkupContent(11, "\r\n            ");
            __builder.OpenElement(12, "span");
            __builder.AddAttribute(13, "class", "afb-type-card-title");
            __builder.AddContent(14, opt.Title);
            __builder.CloseElement();

            __builder.AddMarkupContent(15, "\r\n            ");
            __builder.OpenElement(16, "span");
            __builder.AddAttribute(17, "class", "afb-type-card-desc");
            __builder.AddContent(18, opt.Description);
            __builder.CloseElement();

            __builder.CloseElement();
        }

        __builder.CloseElement();

        if (ShowOtherNote)
        {
            __builder.OpenElement(19, "div");
            __builder.AddAttribute(20, "class", "afb-field");

            __builder.OpenElement(21, "label");
            __builder.AddAttribute(22, "class", "afb-label");
            __builder.AddAttribute(23, "for", _otherNoteId);
            __builder.AddContent(24, "Tell us a little more");
            __builder.CloseElement();

            __builder.AddMarkupContent(25, "\r\n        ");
            __builder.OpenElement(26, "input");
            __builder.AddAttribute(27, "id", _otherNoteId);
            __builder.AddAttribute(28, "class", "afb-input");
            __builder.AddAttribute(29, "type", "text");
            __builder.AddAttribute(30, "placeholder", "Briefly, what's this about?");
            __builder.AddAttribute(31, "value", OtherNote);
            __builder.AddAttribute(32, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, OnOtherNoteInput));
            __builder.AddAttribute(33, "aria-label", "Describe your feedback");
            __builder.CloseElement();

            __builder.CloseElement();
        }
    }

    [Parameter] public FeedbackReportType? SelectedType { get; set; }
    [Parameter] public EventCallback<FeedbackReportType?> SelectedTypeChanged { get; set; }

    [Parameter] public string? FeatureArea { get; set; }
    [Parameter] public EventCallback<string?> FeatureAreaChanged { get; set; }

    [Parameter] public string? OtherNote { get; set; }
    [Parameter] public EventCallback<string?> OtherNoteChanged { get; set; }

    /// <summary>
    /// Example: the "Other" card sets General and null, giving true. No other option pairs General
    /// with an empty area.
    /// </summary>
    private bool ShowOtherNote => SelectedType == FeedbackReportType.General && string.IsNullOrEmpty(FeatureArea);

    /// <summary>
    /// Ordinal comparison matches null only to null. So with area "Connectivity", the plain
    /// "Something isn't working" card (Issue, null) stays unchecked even though its type matches.
    /// </summary>
    private bool IsSelected(FeedbackTypeOption option)
        => SelectedType == option.Type && string.Equals(FeatureArea, option.FeatureArea, StringComparison.Ordinal);

    /// <summary>
    /// The parameters are assigned locally before each callback, so the final ShowOtherNote check
    /// sees the new pair before the parent re-renders. Example: moving from "Other" with note
    /// "slow" to "File operation problem" sends Issue, then "FileOperations", and then a null note.
    /// </summary>
    private async Task SelectAsync(FeedbackTypeOption option)
    {
        if (SelectedType != option.Type)
        {
            SelectedType = option.Type;
            await SelectedTypeChanged.InvokeAsync(SelectedType);
        }
        if (!string.Equals(FeatureArea, option.FeatureArea, StringComparison.Ordinal))
        {
            FeatureArea = option.FeatureArea;
            await FeatureAreaChanged.InvokeAsync(FeatureArea);
        }
        // Clearing only a non-empty note avoids a redundant OtherNoteChanged call when switching
        // between cards that never showed the field.
        if (!ShowOtherNote && !string.IsNullOrEmpty(OtherNote))
        {
            OtherNote = null;
            await OtherNoteChanged.InvokeAsync(OtherNote);
        }
    }

    private async Task OnOtherNoteInput(ChangeEventArgs e)
    {
        // A null event value becomes a null note. Each keystroke is pushed to the parent
        // immediately.
        OtherNote = e.Value?.ToString();
        await OtherNoteChanged.InvokeAsync(OtherNote);
    }
}
