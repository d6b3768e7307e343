/*
 * Renders the active tab's two-pane browsing view, a transfer review dialog and a transfer status
 * toast, all with hand-written render tree calls. OnInitialized subscribes to change events from
 * WorkspaceStore and WorkspaceTransferCoordinator, and both feed one render helper that was given
 * InvokeAsync and StateHasChanged. Dispose removes both subscriptions. User input goes back as
 * work for those services: divider moves and Compare become Workspace.ExecuteAsync commands, while
 * conflict choices and Start go through Transfers.ReplanAsync and StartAsync. The chosen conflict
 * strategy is kept in this component, so Start replans with the strategy the dialog shows.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Sections;
using Microsoft.AspNetCore.Components.Web;
using FenneRia.Services.Services.Operations;
using FenneRia.State;

namespace FenneRia.Components.FileBrowser;

public class SplitBrowseWorkspace : ComponentBase, IDisposable
{
    /// <summary>
    /// Starts at Ask and is never reset when a draft closes, so later drafts in the same component
    /// instance open with the last chosen strategy.
    /// </summary>
    private WorkspaceConflictStrategy _conflictStrategy = WorkspaceConflictStrategy.Ask;
    private readonly Common.RenderCoalescer _render;

    [Inject]
    private WorkspaceTransferCoordinator Transfers { get; set; } = default!;

    [Inject]
    private WorkspaceStore Workspace { get; set; } = default!;

    public SplitBrowseWorkspace()
    {
        // Only the component's own InvokeAsync and StateHasChanged are needed here; injected
        // services are not yet set in the constructor, which is why the subscriptions wait for
        // OnInitialized.
        _render = new Common.RenderCoalescer(InvokeAsync, StateHasChanged);
    }
    protected override void OnInitialized()
    {
        // Both services share one handler, so Dispose must unsubscribe both or the services keep
        // this component reachable.
        Workspace.OnChange += Changed;
        Transfers.OnChange += Changed;
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        var tab = Workspace.ActiveTab;
        // Without an active SplitBrowse tab with a Split, nothing renders at all, including any
        // pending draft dialog or status toast.
        if (tab is not { ContentMode: WorkspaceTabContentMode.SplitBrowse } || tab.Split is not { } split)
            return;

        RenderViewActions(builder, split);
        RenderPanes(builder, tab, split);

        if (Transfers.DraftPlan is { } plan)
            RenderTransferDialog(builder, plan);

        RenderTransferStatus(builder);
    }

    private void RenderViewActions(RenderTreeBuilder builder, WorkspaceSplitState split)
    {
        // SectionContent named "view-actions" sends the Compare button to the matching
        // SectionOutlet elsewhere in the layout rather than rendering it inline.
        builder.OpenComponent<SectionContent>(0);
        builder.AddComponentParameter(1, "SectionName", "view-actions");
        builder.AddAttribute(2, "ChildContent", (RenderFragment)(actions =>
        {
            actions.OpenElement(3, "div");
            actions.AddAttribute(4, "class", "split-workspace-actions");
            actions.OpenComponent<Common.Button>(5);
            actions.AddComponentParameter(6, "Variant", Common.Button.ButtonVariant.Primary);
            actions.AddComponentParameter(7, "Size", Common.Button.ButtonSize.Default);
            actions.AddComponentParameter(8, "Title", "Compare the current pane contexts");
            // Compare needs a location on both sides; either pane lacking one disables it.
            actions.AddComponentParameter(9, "Disabled", !split.Left.HasLocation || !split.Right.HasLocation);
            actions.AddComponentParameter(10, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, CompareAsync));
            actions.AddAttribute(11, "Icon", (RenderFragment)(icon =>
            {
                icon.OpenComponent<Common.Icons>(12);
                icon.AddComponentParameter(13, "Name", "compare");
                icon.CloseComponent();
            }));
            actions.AddAttribute(14, "ChildContent", (RenderFragment)(content => content.AddContent(15, "Compare")));
            actions.CloseComponent();
            actions.CloseElement();
        }));
        builder.CloseComponent();
    }

    private void RenderPanes(RenderTreeBuilder builder, WorkspaceTabState tab, WorkspaceSplitState split)
    {
        builder.OpenElement(16, "div");
        // The enum name is lower-cased into the class, e.g. Vertical gives "split-vertical".
        builder.AddAttribute(17, "class", "split-workspace split-" + split.Orientation.ToString().ToLowerInvariant());
        builder.AddAttribute(18, "style", SplitStyle(split));
        // RenderPane uses four sequence numbers from the one passed (19 to 22 here, 35 to 38 for
        // the right pane), so the literals around each call skip that block to stay unique and
        // stable.
        RenderPane(builder, 19, split.Left, tab.TabId);
        builder.AddMarkupContent(23, " ");
        builder.OpenElement(24, "input");
        builder.AddAttribute(25, "class", "split-workspace-divider");
        builder.AddAttribute(26, "type", "range");
        builder.AddAttribute(27, "min", "20");
        builder.AddAttribute(28, "max", "80");
        builder.AddAttribute(29, "step", "1");
        // The slider shows the ratio as a whole percent, e.g. 0.456 becomes 46; min and max limit
        // the control to 20 to 80.
        builder.AddAttribute(30, "value", (int)Math.Round(split.Ratio * 100));
        // oninput fires on every step while dragging, so each step sends its own
        // SetWorkspaceSplitRatio command.
        builder.AddAttribute(31, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, RatioChanged));
        builder.AddAttribute(32, "aria-label", $"{split.Orientation} split position");
        // aria-orientation names the divider, as the orientation does: a vertical split (side by
        // side) is moved along a vertical divider, and vice versa.
        builder.AddAttribute(33, "aria-orientation",
            split.Orientation == WorkspaceSplitOrientation.Vertical ? "vertical" : "horizontal");
        builder.CloseElement();
        builder.AddMarkupContent(34, " ");
        RenderPane(builder, 35, split.Right, tab.TabId);
        builder.CloseElement();
    }

    private void RenderPane(RenderTreeBuilder builder, int sequence, WorkspacePaneState pane, Guid tabId)
    {
        // CompletionRevision is passed to both panes, so each receives a new parameter value
        // whenever the coordinator changes that revision.
        builder.OpenComponent<WorkspaceFilePane>(sequence);
        builder.AddComponentParameter(sequence + 1, "Pane", pane);
        builder.AddComponentParameter(sequence + 2, "TabId", tabId);
        builder.AddComponentParameter(sequence + 3, "RefreshRevision", Transfers.CompletionRevision);
        builder.CloseComponent();
    }

    private void RenderTransferDialog(RenderTreeBuilder builder, WorkspaceTransferPlan plan)
    {
        // Shown only while Transfers.DraftPlan is set; closing the draft removes it on the next
        // render.
        builder.OpenElement(39, "div");
        builder.AddAttribute(40, "class", "workspace-transfer-backdrop");
        builder.AddAttribute(41, "role", "presentation");
        builder.OpenElement(42, "section");
        builder.AddAttribute(43, "class", "workspace-transfer-dialog");
        builder.AddAttribute(44, "role", "dialog");
        builder.AddAttribute(45, "aria-modal", "true");
        builder.AddAttribute(46, "aria-labelledby", "workspace-transfer-title");

        builder.OpenElement(47, "header");
        builder.OpenElement(48, "div");
        builder.AddMarkupContent(49, "<span>Review transfer</span> ");
        builder.OpenElement(50, "h2");
        builder.AddAttribute(51, "id", "workspace-transfer-title");
        // The heading joins the operation's text, the entry count and " item(s)", e.g. an
        // operation of Copy with three entries reads "Copy 3 item(s)".
        builder.AddContent(52, plan.Request.Operation);
        builder.AddContent(53, " ");
        builder.AddContent(54, plan.Entries.Count);
        builder.AddMarkupContent(55, " item(s)");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(56, " ");
        builder.OpenElement(57, "button");
        builder.AddAttribute(58, "type", "button");
        // The header close button and the footer Cancel both end in Transfers.CloseDraft.
        builder.AddAttribute(59, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Transfers.CloseDraft));
        builder.AddAttribute(60, "aria-label", "Close");
        builder.AddMarkupContent(61, "×");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(62, " ");

        builder.OpenElement(63, "div");
        builder.AddAttribute(64, "class", "workspace-transfer-summary");
        builder.OpenElement(65, "span");
        builder.AddMarkupContent(66, "<strong>From</strong> ");
        builder.AddContent(67, SourceLabel(plan));
        builder.CloseElement();
        builder.AddMarkupContent(68, " ");
        builder.AddMarkupContent(69, "<span aria-hidden=\"true\">→</span> ");
        builder.OpenElement(70, "span");
        builder.AddMarkupContent(71, "<strong>To</strong> ");
        builder.AddContent(72, plan.Request.Destination.DisplayName);
        builder.CloseElement();
        builder.CloseElement();

        // The warning block and its alert role are left out entirely when there are no warnings.
        if (plan.Warnings.Count > 0)
        {
            builder.OpenElement(73, "div");
            builder.AddAttribute(74, "class", "workspace-transfer-warning");
            builder.AddAttribute(75, "role", "alert");
            foreach (var warning in plan.Warnings)
            {
                builder.OpenElement(76, "p");
                builder.AddContent(77, warning);
                builder.CloseElement();
            }
            builder.CloseElement();
        }

        builder.OpenElement(78, "label");
        builder.AddAttribute(79, "class", "workspace-transfer-conflicts");
        builder.AddMarkupContent(80, "<span>Name conflicts</span> ");
        builder.OpenElement(81, "select");
        // The select and its options are written from enum values, and ConflictChangedAsync parses
        // the posted string back with Enum.TryParse.
        builder.AddAttribute(82, "value", _conflictStrategy);
        builder.AddAttribute(83, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, ConflictChangedAsync));
        // Each option takes three sequence numbers plus one for the spacer after it, so the blocks
        // advance by four: 84, 88, 92, 96.
        RenderConflictOption(builder, 84, WorkspaceConflictStrategy.Ask, "Ask / block");
        builder.AddMarkupContent(87, " ");
        RenderConflictOption(builder, 88, WorkspaceConflictStrategy.Skip, "Skip existing");
        builder.AddMarkupContent(91, " ");
        RenderConflictOption(builder, 92, WorkspaceConflictStrategy.Replace, "Replace existing");
        builder.AddMarkupContent(95, " ");
        RenderConflictOption(builder, 96, WorkspaceConflictStrategy.KeepBoth, "Keep both");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(99, " ");

        builder.OpenElement(100, "div");
        builder.AddAttribute(101, "class", "workspace-transfer-entry-list");
        foreach (var entry in plan.Entries)
        {
            builder.OpenElement(102, "div");
            // The risk enum picks a CSS class, e.g. Blocked gives "risk-blocked".
            builder.AddAttribute(103, "class", "workspace-transfer-entry risk-" + entry.Risk.ToString().ToLowerInvariant());
            builder.OpenComponent<Common.Icons>(104);
            builder.AddComponentParameter(105, "Name", entry.Source.IsFolder ? "folder" : "document");
            builder.CloseComponent();
            builder.AddMarkupContent(106, " ");
            builder.OpenElement(107, "strong");
            builder.AddContent(108, entry.Source.Name);
            builder.CloseElement();
            builder.AddMarkupContent(109, " ");
            builder.OpenElement(110, "span");
            builder.AddContent(111, Helpers.FileSizeFormatter.FormatAllowZero(entry.Source.Size));
            builder.CloseElement();
            builder.AddMarkupContent(112, " ");
            builder.OpenElement(113, "small");
            builder.AddContent(114, entry.Validation);
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(115, " ");

        builder.OpenElement(116, "footer");
        builder.OpenElement(117, "span");
        builder.AddContent(118, Helpers.FileSizeFormatter.FormatAllowZero(plan.EstimatedBytes));
        builder.AddContent(119, " estimated transfer");
        builder.CloseElement();
        builder.AddMarkupContent(120, " ");
        builder.OpenComponent<Common.Button>(121);
        builder.AddComponentParameter(122, "Variant", Common.Button.ButtonVariant.Secondary);
        builder.AddComponentParameter(123, "Size", Common.Button.ButtonSize.Default);
        // Cancel is locked only while queuing; during planning the user can still close the draft.
        builder.AddComponentParameter(124, "Disabled", Transfers.IsQueuing);
        builder.AddComponentParameter(125, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, _ => Transfers.CloseDraft()));
        builder.AddAttribute(126, "ChildContent", (RenderFragment)(content => content.AddMarkupContent(127, "Cancel")));
        builder.CloseComponent();
        builder.AddMarkupContent(128, " ");
        builder.OpenComponent<Common.Button>(129);
        builder.AddComponentParameter(130, "Variant", Common.Button.ButtonVariant.Primary);
        builder.AddComponentParameter(131, "Size", Common.Button.ButtonSize.Default);
        builder.AddComponentParameter(132, "Disabled", StartDisabled(plan));
        builder.AddComponentParameter(133, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, ConfirmAndExecuteAsync));
        builder.AddAttribute(134, "ChildContent", (RenderFragment)(content => content.AddContent(135, StartLabel(plan))));
        builder.CloseComponent();
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
    }

    private static void RenderConflictOption(RenderTreeBuilder builder, int sequence, WorkspaceConflictStrategy strategy, string label)
    {
        builder.OpenElement(sequence, "option");
        builder.AddAttribute(sequence + 1, "value", strategy);
        builder.AddContent(sequence + 2, label);
        builder.CloseElement();
    }

    private void RenderTransferStatus(RenderTreeBuilder builder)
    {
        // Only one toast shows, by priority: a running transfer, then the last result, then a
        // non-blank last error.
        if (Transfers.IsRunning)
        {
            builder.OpenElement(136, "div");
            builder.AddAttribute(137, "class", "workspace-transfer-toast");
            builder.AddAttribute(138, "role", "status");
            builder.AddMarkupContent(139, "<span>Transfer is running in Jobs.</span> ");
            builder.OpenElement(140, "button");
            builder.AddAttribute(141, "type", "button");
            // This Cancel stops the active transfer through the coordinator, unlike the dialog's
            // Cancel, which only closes the draft.
            builder.AddAttribute(142, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Transfers.CancelActiveAsync));
            builder.AddContent(143, "Cancel");
            builder.CloseElement();
            builder.CloseElement();
        }
        else if (Transfers.LastResult is { } result)
        {
            builder.OpenElement(144, "div");
            builder.AddAttribute(145, "class", "workspace-transfer-toast");
            builder.AddAttribute(146, "role", "status");
            builder.OpenElement(147, "span");
            builder.AddContent(148, result.Completed);
            builder.AddMarkupContent(149, " completed · ");
            builder.AddContent(150, result.Skipped);
            builder.AddMarkupContent(151, " skipped · ");
            builder.AddContent(152, result.Failed);
            builder.AddContent(153, " failed");
            builder.CloseElement();
            builder.CloseElement();
        }
        else if (!string.IsNullOrWhiteSpace(Transfers.LastError))
        {
            builder.OpenElement(154, "div");
            builder.AddAttribute(155, "class", "workspace-transfer-toast workspace-transfer-error");
            builder.AddAttribute(156, "role", "alert");
            builder.OpenElement(157, "span");
            builder.AddContent(158, Transfers.LastError);
            builder.CloseElement();
            builder.CloseElement();
        }
    }

    /// <summary>
    /// Both service events end here, whichever thread raises them; the render helper was given
    /// InvokeAsync for running StateHasChanged.
    /// </summary>
    private void Changed() => _render.Notify();

    private Task CompareAsync()
    {
        // With no active split, Compare does nothing; otherwise it opens a content comparison of
        // the two pane states.
        var split = Workspace.ActiveSplit;
        return split is null
            ? Task.CompletedTask
            : Workspace.ExecuteAsync(new OpenWorkspaceComparison(
                split.Left, split.Right, Services.Services.Comparison.ComparisonProfileKind.Content));
    }

    private Task RatioChanged(ChangeEventArgs args)
    {
        // Input that does not parse falls back to 50, so the ratio becomes 0.5; "37" gives 0.37.
        var value = double.TryParse(args.Value?.ToString(), out var parsed) ? parsed : 50;
        return Workspace.ExecuteAsync(new SetWorkspaceSplitRatio(value / 100));
    }

    private async Task ConflictChangedAsync(ChangeEventArgs args)
    {
        // An unparsable value leaves the field and the draft unchanged.
        if (!Enum.TryParse<WorkspaceConflictStrategy>(args.Value?.ToString(), out var strategy))
            return;
        _conflictStrategy = strategy;
        // Replans without confirmation, so the dialog can preview the new entry risks and labels
        // before the user starts.
        await Transfers.ReplanAsync(strategy, confirmed: false);
    }

    private async Task ConfirmAndExecuteAsync(MouseEventArgs _)
    {
        // Start always replans with confirmation first, and queues only if that new plan can
        // execute; otherwise the dialog stays open showing the replanned draft.
        await Transfers.ReplanAsync(_conflictStrategy, confirmed: true);
        if (Transfers.DraftPlan is { CanExecute: true })
            await Transfers.StartAsync();
    }

    /// <summary>
    /// A single Blocked entry is enough to count the plan as blocked.
    /// </summary>
    private static bool HasBlockedEntries(WorkspaceTransferPlan plan) =>
        plan.Entries.Any(entry => entry.Risk == WorkspaceTransferRisk.Blocked);

    /// <summary>
    /// Any busy state in the coordinator (planning, queuing or running) disables Start, as does a
    /// plan that cannot be confirmed.
    /// </summary>
    private bool StartDisabled(WorkspaceTransferPlan plan) =>
        Transfers.IsPlanning || Transfers.IsQueuing || Transfers.IsRunning || !CanConfirm(plan);

    /// <summary>
    /// A plan that waits only for the user's confirmation (a move, a replace) can be started:
    /// Start replans it confirmed before queuing it.
    /// </summary>
    private static bool CanConfirm(WorkspaceTransferPlan plan) =>
        plan.CanExecute || (plan.RequiresConfirmation && !HasBlockedEntries(plan));

    /// <summary>
    /// A blocked entry selects "Choose conflict strategy" before anything else is checked;
    /// otherwise a confirmable plan reads "Confirm and start" or "Start transfer" depending on
    /// RequiresConfirmation, and the rest read "Transfer unavailable".
    /// </summary>
    private static string StartLabel(WorkspaceTransferPlan plan) =>
        HasBlockedEntries(plan)
            ? "Choose conflict strategy"
            : CanConfirm(plan)
                ? plan.RequiresConfirmation ? "Confirm and start" : "Start transfer"
            : "Transfer unavailable";

    /// <summary>
    /// One entry shows its name; any other count is formatted with N0 in the current culture, e.g.
    /// "1,250 selected items" or "0 selected items".
    /// </summary>
    private static string SourceLabel(WorkspaceTransferPlan plan) =>
        plan.Entries.Count == 1 ? plan.Entries[0].Source.Name : $"{plan.Entries.Count:N0} selected items";

    private static string SplitStyle(WorkspaceSplitState split)
    {
        // The ratio is clamped to 20 to 80 percent and written with invariant culture so CSS
        // always gets a dot decimal: 0.1 gives "20" and "80", and 0.333 gives "33.3" and "66.7".
        var first = Math.Clamp(split.Ratio * 100, 20, 80)
            .ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
        var second = (100 - Math.Clamp(split.Ratio * 100, 20, 80))
            .ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
        // Horizontal orientation stacks the panes in rows and vertical places them in columns; the
        // fixed 8px middle track holds the divider input.
        return split.Orientation == WorkspaceSplitOrientation.Horizontal
            ? $"grid-template-rows:minmax(0,{first}fr) 8px minmax(0,{second}fr)"
            : $"grid-template-columns:minmax(0,{first}fr) 8px minmax(0,{second}fr)";
    }

    /// <summary>
    /// Unsubscribes the same handler from both services and then disposes the render helper.
    /// </summary>
    public void Dispose()
    {
        Workspace.OnChange -= Changed;
        Transfers.OnChange -= Changed;
        _render.Dispose();
    }
}
