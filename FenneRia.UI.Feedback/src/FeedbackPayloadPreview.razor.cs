/*
 * Renders a review panel for a feedback report from a FeedbackPreview snapshot. It shows a status
 * line that summarizes redactions by category, a table with one row per entry (name, per-entry
 * redaction count, kind label and formatted size) plus a total row, and an optional collapsible
 * block that shows RawPayloadJson verbatim. While Preview is null, only a placeholder status
 * message appears. When the parent wires OnRemoveItem, each row gains a Remove button that reports
 * the entry's 0-based position back. The component never edits Preview itself, so a row disappears
 * only when the parent passes in a new Preview.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using FenneRia.Services.Feedback;

namespace FenneRia.UI.Feedback.Components;

/// <summary>
/// File-first feedback framework: shows exactly what will be sent —
/// each real payload item's name/type/size and per-item redaction summary, the overall
/// itemized total, plus a sanitized assurance line.
///
/// This component takes a <see cref="FeedbackPreview"/> (the core's itemized snapshot)
/// rather than a raw payload JSON blob.
///
/// The optional remove-before-send review step: when <see cref="OnRemoveItem"/> is wired,
/// one control per item drops it from the payload. Title and Description are not removable,
/// so the report always keeps the text that says what it is about.
///
/// The optional raw-JSON section shows <see cref="RawPayloadJson"/> as supplied by the caller.
/// </summary>
public class FeedbackPayloadPreview : ComponentBase
{
    // Unique per instance, so the DOM id referenced via aria-labelledby never collides.
    private readonly string _reviewLabelId = $"afb-review-label-{Guid.NewGuid():N}";

    /// <summary>Title/Description — see the class remarks for why these rows carry no remove control.</summary>
    private static readonly HashSet<string> NonRemovableTextFields = new(StringComparer.Ordinal) { "Title", "Description" };

    /// <summary>
    /// Null means the snapshot is not built yet, and only the placeholder hint renders. The Total
    /// row shows TotalSizeBytes as supplied rather than a sum of the rows.
    /// </summary>
    [Parameter]
    public FeedbackPreview? Preview { get; set; }

    /// <summary>Optional raw serialized payload JSON, for the technical-details section.</summary>
    [Parameter]
    public string? RawPayloadJson { get; set; }

    /// <summary>
    /// Called with the 0-based position of the item the user chose to remove; omit for a
    /// read-only preview. Title and Description are not removable — see the component remarks.
    /// </summary>
    [Parameter]
    public EventCallback<int> OnRemoveItem { get; set; }

    /// <summary>
    /// Sequence numbers are fixed per call site, so Blazor can diff renders. The conditional blocks
    /// keep their own numbers whether or not they appear.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "div");
        __builder.AddAttribute(1, "class", "afb-field");
        __builder.OpenElement(2, "span");
        __builder.AddAttribute(3, "class", "afb-label");
        __builder.AddAttribute(4, "id", _reviewLabelId);
        __builder.AddContent(5, "Review before sending");
        __builder.CloseElement();
        __builder.AddMarkupContent(6, "\r\n    ");
        __builder.AddMarkupContent(7, "<p class=\"afb-hint\">\r\n        This is exactly what will be included. Remove anything you don't want to send, or expand the\r\n        technical details of each item.\r\n    </p>");
        if (Preview is null)
        {
            __builder.AddMarkupContent(8, "<p class=\"afb-hint\" role=\"status\">Building the preview of what will be sent…</p>");
        }
        else
        {
            // Remove controls are on only when a handler is attached. The extra header cell, the
            // per-row button cell and the blank total cell all depend on this flag, so every row
            // keeps the same column count.
            var removable = OnRemoveItem.HasDelegate;

            __builder.OpenElement(9, "div");
            __builder.AddAttribute(10, "class", "afb-assurance");
            __builder.AddAttribute(11, "role", "status");
            __builder.AddMarkupContent(12, "<span class=\"afb-assurance-icon\" aria-hidden=\"true\">&#10003;</span>\r\n            ");
            __builder.OpenElement(13, "span");
            __builder.AddContent(14, AssuranceText);
            __builder.CloseElement();
            __builder.CloseElement();

            __builder.OpenElement(15, "table");
            __builder.AddAttribute(16, "class", "afb-review-table");
            __builder.AddAttribute(17, "aria-labelledby", _reviewLabelId);
            __builder.OpenElement(18, "thead");
            __builder.OpenElement(19, "tr");
            __builder.AddMarkupContent(20, "<th scope=\"col\">Item</th>\r\n                    ");
            __builder.AddMarkupContent(21, "<th scope=\"col\">Type</th>\r\n                    ");
            __builder.AddMarkupContent(22, "<th scope=\"col\" class=\"afb-review-size\">Size</th>");
            if (removable)
            {
                __builder.AddMarkupContent(23, "<th scope=\"col\" aria-hidden=\"true\"></th>");
            }

            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(24, "\r\n            ");
            __builder.OpenElement(25, "tbody");
            // Select pairs each entry with its position, which is the index later handed to
            // OnRemoveItem. It matches Preview.Entries[index] only while the list keeps this
            // order.
            foreach (var (entry, position) in Preview.Entries.Select((e, i) => (e, i)))
            {
                // The click lambda captures this per-row copy, so each button reports its own
                // row's position.
                var itemIndex = position;
                __builder.OpenElement(26, "tr");
                __builder.OpenElement(27, "td");
                __builder.AddContent(28, entry.Name);
                // This is null when the entry has no redactions, and then the " — N items removed"
                // suffix is left out entirely.
                var summary = RedactionSummaryFor(entry);
                if (summary is not null)
                {
                    __builder.OpenElement(29, "span");
                    __builder.AddAttribute(30, "class", "afb-hint");
                    __builder.AddMarkupContent(31, " — ");
                    __builder.AddContent(32, summary);
                    __builder.CloseElement();
                }

                __builder.CloseElement();
                __builder.AddMarkupContent(33, "\r\n                        ");
                __builder.OpenElement(34, "td");
                __builder.AddContent(35, KindLabel(entry.ContentKind));
                __builder.CloseElement();
                __builder.AddMarkupContent(36, "\r\n                        ");
                __builder.OpenElement(37, "td");
                __builder.AddAttribute(38, "class", "afb-review-size");
                __builder.AddContent(39, FormatBytes(entry.SizeBytes));
                __builder.CloseElement();
                if (removable)
                {
                    __builder.OpenElement(40, "td");
                    __builder.AddAttribute(41, "class", "afb-review-size");
                    __builder.OpenElement(42, "button");
                    __builder.AddAttribute(43, "type", "button");
                    __builder.AddAttribute(44, "class", "afb-btn afb-btn--secondary");
                    // Title and Description rows still get a button, rendered disabled, which
                    // keeps the column aligned. RemoveAsync checks again before calling the
                    // parent.
                    __builder.AddAttribute(45, "disabled", !IsRemovable(entry));
                    __builder.AddAttribute(46, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => RemoveAsync(itemIndex)));
                    __builder.AddAttribute(47, "aria-label", $"Remove {entry.Name}");
                    __builder.AddMarkupContent(48, "\r\n                                    Remove\r\n                                ");
                    __builder.CloseElement();
                    __builder.CloseElement();
                }

                __builder.CloseElement();
            }

            // The Item and Type cells are fixed markup. Only the size cell and the optional
            // trailing cell vary.
            __builder.OpenElement(49, "tr");
            __builder.AddMarkupContent(50, "<td><strong>Total</strong></td>\r\n                    <td></td>\r\n                    ");
            __builder.OpenElement(51, "td");
            __builder.AddAttribute(52, "class", "afb-review-size");
            __builder.OpenElement(53, "strong");
            __builder.AddContent(54, FormatBytes(Preview.TotalSizeBytes));
            __builder.CloseElement();
            __builder.CloseElement();
            if (removable)
            {
                __builder.AddMarkupContent(55, "<td></td>");
            }

            __builder.CloseElement();
            __builder.CloseElement();
            __builder.CloseElement();

            // A null, empty or whitespace-only RawPayloadJson hides the technical-details section
            // completely.
            if (!string.IsNullOrWhiteSpace(RawPayloadJson))
            {
                __builder.OpenElement(56, "details");
                __builder.AddAttribute(57, "class", "afb-field");
                __builder.AddMarkupContent(58, "<summary class=\"afb-label\" style=\"cursor: pointer;\">\r\n                    Show technical details of each item\r\n                </summary>\r\n                ");
                __builder.OpenElement(59, "pre");
                __builder.AddAttribute(60, "class", "afb-input");
                __builder.AddAttribute(61, "style", "max-height: 14rem; overflow: auto; white-space: pre-wrap; word-break: break-word; margin: 0;");
                __builder.AddAttribute(62, "tabindex", "0");
                __builder.AddAttribute(63, "role", "group");
                __builder.AddAttribute(64, "aria-label", "Itemized payload details");
                __builder.AddContent(65, RawPayloadJson);
                __builder.CloseElement();
                __builder.CloseElement();
            }
        }

        __builder.CloseElement();
    }

    /// <summary>
    /// Only Text entries whose name is exactly "Title" or "Description" (ordinal, case-sensitive)
    /// are blocked. For example, a Text entry named "title" or an Attachment named "Title" stays
    /// removable.
    /// </summary>
    private static bool IsRemovable(FeedbackPreviewEntry entry) =>
        entry.ContentKind is not FeedbackPreviewContentKind.Text || !NonRemovableTextFields.Contains(entry.Name);

    private async Task RemoveAsync(int index)
    {
        // The index is checked against the Preview current at click time. If the parent swapped in
        // a shorter list after rendering, a stale position is dropped silently instead of
        // throwing.
        if (Preview is null || index < 0 || index >= Preview.Entries.Count)
        {
            return;
        }

        if (!IsRemovable(Preview.Entries[index]))
        {
            return;
        }

        // The parent receives only the position. Mapping it to an entry and rebuilding Preview is
        // up to the parent.
        await OnRemoveItem.InvokeAsync(index);
    }

    private string AssuranceText
    {
        get
        {
            // With no redaction counts, a fixed reassurance sentence is shown instead of an
            // itemized one.
            if (Preview is null || Preview.RedactionCountsByCategory.Count == 0)
            {
                return "Your data is sanitized. No file names, paths, URLs, or tenant data are included.";
            }

            // Ordinal key order keeps the sentence stable across renders. For example, {Url: 2,
            // Email: 1} gives "Removed before sending: 1 email address, 2 URLs."
            var parts = Preview.RedactionCountsByCategory
                .OrderBy(kv => kv.Key, StringComparer.Ordinal)
                .Select(kv => $"{kv.Value} {HumanizeCategory(kv.Key, kv.Value)}");
            return $"Your data is sanitized. Removed before sending: {string.Join(", ", parts)}.";
        }
    }

    private static string? RedactionSummaryFor(FeedbackPreviewEntry entry)
    {
        if (entry.RedactionCountsByCategory.Count == 0)
        {
            return null;
        }

        // Counts from all categories are summed into one figure. For example, {Email: 1, Path: 2}
        // gives "3 items removed", and a total of exactly 1 gives "1 item removed".
        var total = entry.RedactionCountsByCategory.Values.Sum();
        return $"{total} item{(total == 1 ? string.Empty : "s")} removed";
    }

    private static string HumanizeCategory(string category, int count)
    {
        // Known redaction categories; the fallback handles any category not
        // explicitly mapped here.
        var noun = category switch
        {
            "Email" => "email address",
            "Url" => "URL",
            "Path" => "file path",
            "SharePointPath" => "SharePoint path",
            "Token" => "token",
            "Ip" or "IpAddress" => "IP address",
            _ => SpaceCamelCase(category).ToLowerInvariant(),
        };

        // Any count other than 1, including 0, takes the plural form. For example, ("Path", 3)
        // gives "file paths".
        return count == 1 ? noun : Pluralize(noun);
    }

    /// <summary>Lowercase noun phrases only ("file path", "URL", "IP address") — pluralize
    /// with the usual English -s/-es rules.</summary>
    private static string Pluralize(string noun)
    {
        // A noun ending in "ss" gains "es", so "IP address" becomes "IP addresses". Any other noun
        // ending in "s" is returned unchanged, as though already plural.
        if (noun.EndsWith("s", StringComparison.Ordinal))
        {
            return noun.EndsWith("ss", StringComparison.Ordinal) ? $"{noun}es" : noun;
        }

        // Sibilant endings take "es", for example "box" becomes "boxes". The checks are ordinal
        // and case-sensitive, so "URL" falls through to a plain "s".
        if (noun.EndsWith("x", StringComparison.Ordinal) || noun.EndsWith("z", StringComparison.Ordinal)
            || noun.EndsWith("ch", StringComparison.Ordinal) || noun.EndsWith("sh", StringComparison.Ordinal))
        {
            return $"{noun}es";
        }

        return $"{noun}s";
    }

    /// <summary>
    /// Best-effort PascalCase-to-words split, used only for a category string the
    /// mapping in <see cref="HumanizeCategory"/> doesn't explicitly handle.
    /// </summary>
    private static string SpaceCamelCase(string value)
    {
        // Null or empty input is returned as is, so the caller's ToLowerInvariant sees the same
        // value.
        if (string.IsNullOrEmpty(value))
        {
            return value;
        }

        // The extra 4 characters are only a capacity hint for the inserted spaces. The builder
        // grows if more are needed.
        var builder = new System.Text.StringBuilder(value.Length + 4);
        for (var i = 0; i < value.Length; i++)
        {
            var c = value[i];
            // A space goes before an uppercase letter only when the previous letter is not
            // uppercase, so uppercase runs stay together. "OAuthToken" becomes "OAuth Token", and
            // "HTTPHeader" stays one word.
            if (i > 0 && char.IsUpper(c) && !char.IsUpper(value[i - 1]))
            {
                builder.Append(' ');
            }

            builder.Append(c);
        }

        return builder.ToString();
    }

    /// <summary>
    /// Enum values without a mapping fall back to the enum member's own name.
    /// </summary>
    private static string KindLabel(FeedbackPreviewContentKind kind) => kind switch
    {
        FeedbackPreviewContentKind.Text => "Text",
        FeedbackPreviewContentKind.Diagnostics => "Diagnostics",
        FeedbackPreviewContentKind.LogExcerpt => "Log excerpt",
        FeedbackPreviewContentKind.Metadata => "App info",
        FeedbackPreviewContentKind.Attachment => "Attachment",
        _ => kind.ToString(),
    };

    /// <summary>
    /// A negative size renders as a dash. Sizes under 1024 stay in bytes, for example "512 B".
    /// </summary>
    private static string FormatBytes(long bytes)
    {
        if (bytes < 0)
        {
            return "—";
        }

        if (bytes < 1024)
        {
            return $"{bytes} B";
        }

        // The loop always divides at least once, so unit starts at KB. It stops at TB even for
        // larger values, so 2048 TB stays "2048 TB".
        string[] units = ["KB", "MB", "GB", "TB"];
        var value = (double)bytes;
        var unit = -1;
        do
        {
            value /= 1024d;
            unit++;
        }
        while (value >= 1024d && unit < units.Length - 1);

        // Values of 10 or more, or whole values, are rounded to an integer, and the rest get one
        // decimal in the current culture. For example, 1536 gives "1.5 KB", 2048 gives "2 KB" and
        // 15360 gives "15 KB". 1048575 bytes is 1023.999… KB, which rounds to "1024 KB".
        return value >= 10d || value == Math.Floor(value)
            ? $"{Math.Round(value)} {units[unit]}"
            : $"{value:0.0} {units[unit]}";
    }
}
