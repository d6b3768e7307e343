using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using FenneRia.Feedback.Common;
using FenneRia.Services.Feedback;

namespace FenneRia.UI.Feedback.Components;

/// <summary>
/// Optional "choose a screenshot of the problem" control for the in-app feedback
/// form.
/// <para>
/// A single-slot <c>&lt;input type="file"&gt;</c> that lets the customer
/// pick exactly one screenshot. Once a file is chosen the control renders a
/// preview of it together with a <b>consent checkbox</b>. The image is only
/// handed to the parent after the customer has reviewed the preview and
/// explicitly opted in by ticking that box.
/// </para>
/// <para>
/// Supported formats: PNG and JPEG. Files larger than 5&nbsp;MB are rejected
/// before they are read.
/// </para>
/// </summary>
public class FeedbackAttachmentPicker : ComponentBase
{
    /// <summary>
    /// Case-insensitive, so "image/PNG" and "image/png" are treated alike.
    /// </summary>
    private static readonly HashSet<string> AllowedContentTypes = new(StringComparer.OrdinalIgnoreCase)
    {
        "image/png",
        "image/jpeg",
    };

    /// <summary>The attachment produced by this control, or <c>null</c> when none is
    /// chosen.
    ///
    /// <para>
    /// Invokes with the screenshot draft when the customer ticks the consent box
    /// for a picked file, so the image is only handed over after they have reviewed
    /// the preview and opted in. It invokes with <c>null</c> when a new file is
    /// picked, the selection is cleared, the file is removed, or the customer
    /// unticks consent.
    /// </para>
    /// </summary>
    [Parameter]
    public EventCallback<FeedbackAttachmentDraft?> OnAttachmentChanged { get; set; }

    /// <summary>
    /// Which kind the chosen draft is labelled with. The picker only knows
    /// "a screenshot" as a concept; the host tells it which
    /// <see cref="FeedbackAttachmentKind"/> to put on the draft.
    /// </summary>
    [Parameter]
    public FeedbackAttachmentKind Kind { get; set; }

    /// <summary>
    /// The largest screenshot accepted, in bytes (5&nbsp;MiB).
    /// </summary>
    public const long MaxAttachmentBytes = 5L * 1024 * 1024;

    /// <summary>The cap expressed in mebibytes, for on-screen copy.</summary>
    public const int MaxAttachmentMegabytes = 5;

    // Unique, markup-safe DOM ids so a label can point at its file input and the
    // warning text region — even if more than one picker is on a page.
    private readonly string _inputId = $"afb-attach-{Guid.NewGuid():N}";

    private readonly string _warningId = $"afb-attach-warn-{Guid.NewGuid():N}";

    /// <summary>
    /// _pending and _previewDataUri are always set and cleared together, and _included is false
    /// whenever _pending is null.
    /// </summary>
    private FeedbackAttachmentDraft? _pending;
    private string? _previewDataUri;
    private bool _included;
    private string? _error;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Sequence numbers are fixed literals so Blazor's diff can match frames between renders.
        // Keep them constant, unique and increasing, and never compute them in a loop or at
        // runtime.
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "afb-field");

        builder.OpenElement(2, "label");
        builder.AddAttribute(3, "class", "afb-label");
        builder.AddAttribute(4, "for", _inputId);
        builder.AddContent(5, "Attach a screenshot (optional)");
        builder.CloseElement();

        builder.OpenElement(6, "p");
        builder.AddAttribute(7, "class", "afb-hint");
        builder.AddMarkupContent(8, "PNG or JPEG, up to ");
        builder.AddContent(9, MaxAttachmentMegabytes);
        builder.AddMarkupContent(10, "&nbsp;MB. You'll see a preview and confirm before it is included.");
        builder.CloseElement();

        builder.OpenComponent<InputFile>(11);
        builder.AddAttribute(12, "id", _inputId);
        builder.AddAttribute(13, "class", "afb-input");
        builder.AddAttribute(14, "accept", "image/png,image/jpeg");
        builder.AddAttribute(15, "OnChange",
            EventCallback.Factory.Create<InputFileChangeEventArgs>(this, OnFileSelectedAsync));
        builder.AddAttribute(16, "aria-describedby", _warningId);
        builder.CloseComponent();

        builder.OpenElement(17, "p");
        builder.AddAttribute(18, "id", _warningId);
        builder.AddAttribute(19, "class", "afb-message");
        builder.AddAttribute(20, "role", "note");
        builder.AddMarkupContent(21,
            "A screenshot may contain visible customer data (file names, email addresses, document content). " +
            "Review the preview and only include it if it is safe to share.");
        builder.CloseElement();

        if (_error is not null)
        {
            builder.OpenElement(22, "p");
            builder.AddAttribute(23, "class", "afb-message afb-message--error");
            builder.AddAttribute(24, "role", "alert");
            builder.AddContent(25, _error);
            builder.CloseElement();
        }

        if (_previewDataUri is not null && _pending is not null)
        {
            builder.OpenElement(26, "div");
            builder.AddAttribute(27, "class", "afb-field");
            builder.AddMarkupContent(28, "<span class=\"afb-label\">Preview</span>");

            builder.OpenElement(29, "img");
            builder.AddAttribute(30, "src", _previewDataUri);
            builder.AddAttribute(31, "alt", "Preview of " + _pending.FileName);
            builder.AddAttribute(32, "style", "max-width: 100%; max-height: 14rem; border-radius: 0.5rem; display: block;");
            builder.CloseElement();

            builder.OpenElement(33, "span");
            builder.AddAttribute(34, "class", "afb-hint");
            // The file name goes through AddContent and the alt attribute, so it renders as text,
            // not markup.
            builder.AddContent(35, _pending.FileName);
            builder.AddMarkupContent(36, " — ");
            builder.AddContent(37, FormatBytes(_pending.SizeBytes));
            builder.CloseElement();

            builder.OpenElement(38, "label");
            builder.AddAttribute(39, "class", "afb-consent-row");
            builder.OpenElement(40, "input");
            builder.AddAttribute(41, "type", "checkbox");
            // Bound to _included, so a newly picked file renders unticked.
            builder.AddAttribute(42, "checked", _included);
            builder.AddAttribute(43, "onchange",
                EventCallback.Factory.Create<ChangeEventArgs>(this, OnIncludeChangedAsync));
            builder.AddAttribute(44, "aria-describedby", _warningId);
            builder.CloseElement();
            builder.AddMarkupContent(45,
                "<span class=\"afb-consent-text\"><span class=\"afb-consent-title\">Include this screenshot</span> " +
                "<span class=\"afb-consent-help\">Off until you confirm the preview above is safe to send.</span></span>");
            builder.CloseElement();

            builder.OpenElement(46, "div");
            builder.AddAttribute(47, "class", "afb-footer");
            builder.OpenElement(48, "button");
            builder.AddAttribute(49, "type", "button");
            builder.AddAttribute(50, "class", "afb-btn afb-btn--secondary");
            builder.AddAttribute(51, "onclick",
                EventCallback.Factory.Create<MouseEventArgs>(this, RemoveAsync));
            builder.AddContent(52, "Remove screenshot");
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();
        }

        builder.CloseElement();
    }

    private async Task OnFileSelectedAsync(InputFileChangeEventArgs e)
    {
        // Reset first so an earlier rejection message doesn't linger over a new, valid pick.
        _error = null;

        IBrowserFile? file = e.File;
        if (file is null)
        {
            // The picker was emptied (the user cancelled the dialog) — drop any
            // pending attachment so the form does not upload a stale file.
            await ClearPendingAsync();
            return;
        }

        // The accept attribute only filters the browser dialog. This check on the reported content
        // type is what actually gates the file.
        if (!AllowedContentTypes.Contains(file.ContentType))
        {
            _error = "That file type isn't supported. Attach a PNG or JPEG image.";
            await ClearPendingAsync();
            return;
        }

        // Checked before any read so an oversized file is never streamed.
        if (file.Size > MaxAttachmentBytes)
        {
            _error =
                $"That image is too large ({FormatBytes(file.Size)}). The limit is {MaxAttachmentMegabytes} MB.";
            await ClearPendingAsync();
            return;
        }

        // Read and preview the file only after the user actively chose it. The read
        // stream is capped at the 5 MB limit.
        byte[] bytes;
        try
        {
            // The stream throws if more than the cap actually arrives, even when the reported Size
            // passed. That failure lands in the catch below.
            await using var stream = file.OpenReadStream(maxAllowedSize: MaxAttachmentBytes);
            using var memory = new MemoryStream();
            await stream.CopyToAsync(memory);
            bytes = memory.ToArray();
        }
        catch (Exception)
        {
            // Browser cancelled the read mid-stream or otherwise failed — surface a
            // friendly message and clear the selection.
            _error = $"Couldn't read that image. Make sure it's a valid file under {MaxAttachmentMegabytes} MB.";
            await ClearPendingAsync();
            return;
        }

        var contentType = file.ContentType;
        // Base64 grows the payload by 4/3. A 5,242,880-byte image becomes about 6,990,508
        // characters of src attribute.
        _previewDataUri = $"data:{contentType};base64,{Convert.ToBase64String(bytes)}";

        _pending = new FeedbackAttachmentDraft
        {
            LocalAttachmentId = Guid.NewGuid().ToString("N"),
            Kind = Kind,
            FileName = file.Name,
            ContentType = contentType,
            SizeBytes = bytes.LongLength,
            OpenReadAsync = _ =>
            {
                // Each call wraps the same buffer in a new read-only stream, so the draft can be
                // opened more than once and no reader can change the bytes.
                Stream readable = new MemoryStream(bytes, writable: false);
                return new ValueTask<Stream>(readable);
            },
        };

        // A freshly picked / replaced file always starts unconsented — the customer
        // must see the preview and tick the box again before it can be sent.
        _included = false;

        // Deliver no draft until the customer reviews the preview and opts in.
        await OnAttachmentChanged.InvokeAsync(null);
    }

    private async Task OnIncludeChangedAsync(ChangeEventArgs e)
    {
        // Any value that isn't a bool true counts as unticked, so consent is never granted by
        // default.
        _included = e.Value is bool b && b;

        // Hand the screenshot over only once the customer has reviewed it and opted
        // in; revoking consent withdraws it again.
        await OnAttachmentChanged.InvokeAsync(_included ? _pending : null);
    }

    private Task RemoveAsync() => ClearPendingAsync();

    private async Task ClearPendingAsync()
    {
        // The parent is notified only if a draft existed, so repeated clears don't raise duplicate
        // null callbacks. _error is left alone so a rejection message stays visible.
        var hadPending = _pending is not null;
        _pending = null;
        _previewDataUri = null;
        _included = false;

        if (hadPending)
        {
            await OnAttachmentChanged.InvokeAsync(null);
        }
    }

    /// <summary>
    /// Negative input gives a dash, and under 1024 gives whole bytes. Otherwise the value divides
    /// by 1024 until it is below 1024 or reaches TB. Examples: 512 gives "512 B", 1536 gives "1.5
    /// KB", 5,242,880 gives "5 MB".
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

        string[] units = ["KB", "MB", "GB", "TB"];
        double value = bytes;
        int unit = -1;
        do
        {
            value /= 1024;
            unit++;
        }
        while (value >= 1024 && unit < units.Length - 1);

        // Below 10 a fractional value shows one decimal. At 10 and above, or when whole, it is
        // rounded. Math.Round rounds halves to even, so 12.5 KB shows as "12 KB".
        return value >= 10 || Math.Floor(value) == value
            ? $"{Math.Round(value)} {units[unit]}"
            : $"{value:0.0} {units[unit]}";
    }
}
