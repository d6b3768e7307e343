/*
 * Renders the properties side panel as a Blazor component whose render tree is built by hand,
 * picking one of four views in a fixed order. A single selected comparison row comes first, then a
 * summary of any active comparison session, then a docked FileDetailPanel when exactly one item is
 * selected, and otherwise a location or multi-selection summary. OnInitialized subscribes to the
 * OnChange events of four injected state objects and routes each one to a RenderCoalescer, which
 * is built with InvokeAsync and StateHasChanged. Dispose detaches those handlers and then disposes
 * the coalescer.
 */
using System.IO;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using FenneRia.Components.Common;
using FenneRia.Helpers;
using FenneRia.Services.Services.Comparison;
using FenneRia.State;

namespace FenneRia.Components.FileBrowser;

/// <summary>
/// Implements IDisposable so that Dispose can detach the handlers attached in OnInitialized.
/// Without that step, the injected state objects would keep a reference to this component through
/// their OnChange delegates and keep calling Changed.
/// </summary>
public class PropertiesPanel : ComponentBase, IDisposable
{
    /// <summary>
    /// This is assigned in the constructor rather than in a field initializer because it needs the
    /// instance members InvokeAsync and StateHasChanged. Every change notification reaches it
    /// through Notify, and Dispose disposes it last.
    /// </summary>
    private readonly RenderCoalescer _render;

    /// <summary>
    /// Stats supplies the nullable item, file and folder counts and the total size shown in the
    /// location summary. Each of the four injected services is read during rendering and raises an
    /// OnChange event that this panel subscribes to.
    /// </summary>
    [Inject] private BrowseStatsState Stats { get; set; } = null!;
    [Inject] private AppState State { get; set; } = null!;
    [Inject] private SelectionState Selection { get; set; } = null!;
    [Inject] private WorkspaceStore Workspace { get; set; } = null!;

    /// <summary>
    /// Returns a row only when the active comparison has exactly one selected row id that matches a
    /// row in Rows. No comparison, zero ids, several ids or an id with no matching row all give
    /// null, and BuildRenderTree then falls through to the session view.
    /// </summary>
    private ComparisonRow? SelectedComparisonRow
    {
        get
        {
            var comparison = Workspace.ActiveComparison;
            if (comparison is null || comparison.SelectedRowIds.Count != 1) return null;
            // The Count check above guarantees one element, so First cannot throw here.
            var rowId = comparison.SelectedRowIds.First();
            // Scans Rows in order. A selected id that no longer matches any row yields null
            // instead of throwing.
            return comparison.Rows.FirstOrDefault(row => row.RowId == rowId);
        }
    }

    /// <summary>
    /// Only the summary branch reads this. There the count is either 0 or at least 2, because a
    /// single selected item renders FileDetailPanel instead. For example, three selected items give
    /// "3 selected".
    /// </summary>
    private string HeaderTitle
    {
        get
        {
            if (Selection.SelectedItems.Count > 0)
                return $"{Selection.SelectedItems.Count} selected";

            return "Current location";
        }
    }

    /// <summary>
    /// Falls back from the current path to the current site's name and then to a prompt. A path
    /// that is empty or only whitespace counts as absent.
    /// </summary>
    private string LocationLabel
    {
        get
        {
            if (!string.IsNullOrWhiteSpace(State.CurrentPath))
                return State.CurrentPath;
            return State.CurrentSite?.SiteName ?? "Choose a library";
        }
    }

    /// <summary>
    /// The property pattern handles a missing library and a null LastScanned alike. The time is
    /// converted to local time and formatted with the culture's general short date and time
    /// pattern.
    /// </summary>
    private string FreshnessLabel =>
        State.CurrentLibrary?.LastScanned is { } scanned
            ? scanned.ToLocalTime().ToString("g")
            : "Not analyzed";

    /// <summary>
    /// The checks run in order: missing library, then stale or drifted, then AnalysisStatus. A
    /// stale library whose AnalysisStatus is "none" therefore shows "Refresh recommended", not "Not
    /// analyzed". The comparison with "none" is exact and case-sensitive.
    /// </summary>
    private string AnalysisStatusLabel
    {
        get
        {
            var library = State.CurrentLibrary;
            if (library is null)
                return "Unavailable";
            if (library.IsStale || library.HasDrift)
                return "Refresh recommended";
            return library.AnalysisStatus == "none"
                ? "Not analyzed"
                : "Current";
        }
    }

    public PropertiesPanel()
    {
        _render = new RenderCoalescer(InvokeAsync, StateHasChanged);
    }

    /// <summary>
    /// Sequence numbers are literal constants tied to each call site, and the renderer uses them to
    /// diff between renders. They rise in source order and each branch has its own range (3–112,
    /// 113–165, 166–170, 171–277). New calls must take numbers that keep this order and do not
    /// collide with existing ones.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "section");
        builder.AddAttribute(1, "class", "workspace-panel-content properties-panel-content");
        builder.AddAttribute(2, "aria-label", "Properties panel");

        // Branch order decides the view. Whenever a comparison is active, one of the first two
        // branches renders, so the file selection is never summarized while a comparison session
        // exists.
        var row = SelectedComparisonRow;
        if (row is not null)
        {
            builder.OpenElement(3, "header");
            builder.AddAttribute(4, "class", "workspace-panel-header");
            builder.OpenElement(5, "div");
            builder.AddAttribute(6, "class", "workspace-panel-heading");
            // Only literal strings go through AddMarkupContent, which inserts them as HTML. Data
            // values such as DisplayName go through AddContent, which renders them as text.
            builder.AddMarkupContent(7, "<span class=\"workspace-panel-eyebrow\">Properties · Comparison</span>\r\n                ");
            builder.OpenElement(8, "h2");
            // The heading shows the short display name, while the full relative path is available
            // as the title tooltip.
            builder.AddAttribute(9, "title", row.RelativePath);
            builder.AddContent(10, row.DisplayName);
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(11, "\r\n            ");
            // Receives the panel key "properties", the same key that Collapse passes to
            // SetPanelMode.
            builder.OpenComponent<PanelModeButtons>(12);
            builder.AddComponentParameter(13, "Panel", "properties");
            builder.CloseComponent();
            builder.CloseElement();
            builder.AddMarkupContent(14, "\r\n        ");

            builder.OpenElement(15, "div");
            builder.AddAttribute(16, "class", "workspace-panel-body comparison-properties explorer-scroll-surface");

            builder.OpenElement(17, "section");
            builder.AddAttribute(18, "class", "properties-panel-section");
            builder.AddMarkupContent(19, "<h3>Comparison Summary</h3>\r\n                ");
            builder.OpenElement(20, "dl");
            builder.AddAttribute(21, "class", "workspace-panel-facts");
            builder.OpenElement(22, "div");
            builder.AddMarkupContent(23, "<dt>Status</dt>");
            builder.OpenElement(24, "dd");
            builder.AddContent(25, ComparisonLabel(row.Status));
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(26, "\r\n                    ");
            builder.OpenElement(27, "div");
            builder.AddMarkupContent(28, "<dt>Basis</dt>");
            builder.OpenElement(29, "dd");
            // Only the first basis summary is shown. An empty Bases collection shows "Not
            // compared".
            builder.AddContent(30, row.Bases.FirstOrDefault()?.Summary ?? "Not compared");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(31, "\r\n                    ");
            builder.OpenElement(32, "div");
            builder.AddMarkupContent(33, "<dt>Confidence</dt>");
            builder.OpenElement(34, "dd");
            builder.AddContent(35, row.Confidence);
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(36, "\r\n                    ");
            builder.OpenElement(37, "div");
            builder.AddMarkupContent(38, "<dt>Relative path</dt>");
            builder.OpenElement(39, "dd");
            builder.AddAttribute(40, "class", "mono");
            builder.AddContent(41, row.RelativePath);
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(42, "\r\n            ");

            builder.OpenElement(43, "section");
            builder.AddAttribute(44, "class", "properties-panel-section comparison-properties-pair");

            builder.OpenElement(45, "article");
            builder.AddMarkupContent(46, "<h3>Left item</h3>");
            // Left and Right are each checked for null separately. A row that exists on one side
            // only shows its facts on that side and an explanatory note on the other. The right
            // article repeats this structure with its own sequence numbers, 77–103.
            var left = row.Left;
            if (left is not null)
            {
                builder.OpenElement(47, "dl");
                builder.AddAttribute(48, "class", "workspace-panel-facts");
                builder.OpenElement(49, "div");
                builder.AddMarkupContent(50, "<dt>Name</dt>");
                builder.OpenElement(51, "dd");
                builder.AddContent(52, left.Name);
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(53, "\r\n                            ");
                builder.OpenElement(54, "div");
                builder.AddMarkupContent(55, "<dt>Type</dt>");
                builder.OpenElement(56, "dd");
                // Folders are labelled "Folder". Files get an extension-based label from
                // TypeLabel.
                builder.AddContent(57, left.IsFolder ? "Folder" : TypeLabel(left.Name));
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(58, "\r\n                            ");
                builder.OpenElement(59, "div");
                builder.AddMarkupContent(60, "<dt>Size</dt>");
                builder.OpenElement(61, "dd");
                builder.AddContent(62, FileSizeFormatter.FormatAllowZero(left.Size));
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(63, "\r\n                            ");
                builder.OpenElement(64, "div");
                builder.AddMarkupContent(65, "<dt>Modified</dt>");
                builder.OpenElement(66, "dd");
                // A missing timestamp is shown as an em dash, not an empty cell.
                builder.AddContent(67, left.LastModified?.ToLocalTime().ToString("g") ?? "—");
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(68, "\r\n                            ");
                builder.OpenElement(69, "div");
                builder.AddMarkupContent(70, "<dt>Modified by</dt>");
                builder.OpenElement(71, "dd");
                builder.AddContent(72, left.LastModifiedBy ?? "—");
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
            }
            else
            {
                builder.AddMarkupContent(73, "<p class=\"workspace-panel-note\">No corresponding item exists on the left.</p>");
            }
            builder.CloseElement();
            builder.AddMarkupContent(74, "\r\n                ");

            builder.OpenElement(75, "article");
            builder.AddMarkupContent(76, "<h3>Right item</h3>");
            var right = row.Right;
            if (right is not null)
            {
                builder.OpenElement(77, "dl");
                builder.AddAttribute(78, "class", "workspace-panel-facts");
                builder.OpenElement(79, "div");
                builder.AddMarkupContent(80, "<dt>Name</dt>");
                builder.OpenElement(81, "dd");
                builder.AddContent(82, right.Name);
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(83, "\r\n                            ");
                builder.OpenElement(84, "div");
                builder.AddMarkupContent(85, "<dt>Type</dt>");
                builder.OpenElement(86, "dd");
                builder.AddContent(87, right.IsFolder ? "Folder" : TypeLabel(right.Name));
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(88, "\r\n                            ");
                builder.OpenElement(89, "div");
                builder.AddMarkupContent(90, "<dt>Size</dt>");
                builder.OpenElement(91, "dd");
                builder.AddContent(92, FileSizeFormatter.FormatAllowZero(right.Size));
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(93, "\r\n                            ");
                builder.OpenElement(94, "div");
                builder.AddMarkupContent(95, "<dt>Modified</dt>");
                builder.OpenElement(96, "dd");
                builder.AddContent(97, right.LastModified?.ToLocalTime().ToString("g") ?? "—");
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(98, "\r\n                            ");
                builder.OpenElement(99, "div");
                builder.AddMarkupContent(100, "<dt>Modified by</dt>");
                builder.OpenElement(101, "dd");
                builder.AddContent(102, right.LastModifiedBy ?? "—");
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
            }
            else
            {
                builder.AddMarkupContent(103, "<p class=\"workspace-panel-note\">No corresponding item exists on the right.</p>");
            }
            builder.CloseElement();
            builder.CloseElement();

            // The reconciliation section appears whenever a draft plan exists, even one with no
            // entries. Zero entries read "0 entries are staged", and one entry reads "1 entry is
            // staged".
            var plan = Workspace.ActiveComparison?.DraftPlan;
            if (plan is not null)
            {
                builder.OpenElement(104, "section");
                builder.AddAttribute(105, "class", "properties-panel-section");
                builder.AddMarkupContent(106, "<h3>Reconciliation</h3>\r\n                    ");
                builder.OpenElement(107, "p");
                builder.AddAttribute(108, "class", "workspace-panel-note");
                builder.AddContent(109, plan.Entries.Count);
                builder.AddContent(110, " ");
                builder.AddContent(111, plan.Entries.Count == 1 ? "entry is" : "entries are");
                builder.AddMarkupContent(112, " staged in the current reviewable plan.\r\n                        Nothing has been changed yet.\r\n                    ");
                builder.CloseElement();
                builder.CloseElement();
            }

            // Closes the comparison body div opened at sequence 104.
            builder.CloseElement();
        }
        else if (Workspace.ActiveComparison is { } comparison)
        {
            // Reached when a comparison is active but no single matching row is selected. The
            // heading shows "Comparison session" for zero selected ids; otherwise it shows the
            // count with N0 grouping, for example 2500 ids give "2,500 aligned rows" under an
            // en-US culture.
            builder.OpenElement(113, "header");
            builder.AddAttribute(114, "class", "workspace-panel-header");
            builder.OpenElement(115, "div");
            builder.AddAttribute(116, "class", "workspace-panel-heading");
            builder.AddMarkupContent(117, "<span class=\"workspace-panel-eyebrow\">Properties · Comparison</span>\r\n                ");
            builder.OpenElement(118, "h2");
            builder.AddContent(119, comparison.SelectedRowIds.Count == 0
                ? "Comparison session"
                : $"{comparison.SelectedRowIds.Count:N0} aligned rows");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(120, "\r\n            ");
            builder.OpenComponent<PanelModeButtons>(121);
            builder.AddComponentParameter(122, "Panel", "properties");
            builder.CloseComponent();
            builder.CloseElement();
            builder.AddMarkupContent(123, "\r\n        ");

            builder.OpenElement(124, "div");
            builder.AddAttribute(125, "class", "workspace-panel-body comparison-properties explorer-scroll-surface");
            builder.OpenElement(126, "section");
            builder.AddAttribute(127, "class", "properties-panel-section");
            builder.OpenElement(128, "h3");
            // The two side names are joined by a literal arrow, and each name is rendered as text.
            builder.AddContent(129, comparison.Left.DisplayName);
            builder.AddMarkupContent(130, " ↔ ");
            builder.AddContent(131, comparison.Right.DisplayName);
            builder.CloseElement();
            builder.AddMarkupContent(132, "\r\n                ");
            builder.OpenElement(133, "dl");
            builder.AddAttribute(134, "class", "workspace-panel-facts");
            builder.OpenElement(135, "div");
            builder.AddMarkupContent(136, "<dt>Profile</dt>");
            builder.OpenElement(137, "dd");
            builder.AddContent(138, comparison.ProfileKind);
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(139, "\r\n                    ");
            builder.OpenElement(140, "div");
            builder.AddMarkupContent(141, "<dt>Aligned</dt>");
            builder.OpenElement(142, "dd");
            // Each summary count is formatted with N0, so the digit grouping follows the current
            // culture; for example, 12345 shows as "12,345" under en-US.
            builder.AddContent(143, comparison.Summary.Total.ToString("N0"));
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(144, "\r\n                    ");
            builder.OpenElement(145, "div");
            builder.AddMarkupContent(146, "<dt>Differences</dt>");
            builder.OpenElement(147, "dd");
            builder.AddContent(148, comparison.Summary.Different.ToString("N0"));
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(149, "\r\n                    ");
            builder.OpenElement(150, "div");
            builder.AddMarkupContent(151, "<dt>Left only</dt>");
            builder.OpenElement(152, "dd");
            builder.AddContent(153, comparison.Summary.LeftOnly.ToString("N0"));
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(154, "\r\n                    ");
            builder.OpenElement(155, "div");
            builder.AddMarkupContent(156, "<dt>Right only</dt>");
            builder.OpenElement(157, "dd");
            builder.AddContent(158, comparison.Summary.RightOnly.ToString("N0"));
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(159, "\r\n                    ");
            builder.OpenElement(160, "div");
            builder.AddMarkupContent(161, "<dt>Freshness</dt>");
            builder.OpenElement(162, "dd");
            // Shows only the stale flag. This panel offers no refresh action of its own.
            builder.AddContent(163, comparison.ResultsAreStale ? "Refresh required" : "Current");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(164, "\r\n                ");
            builder.AddMarkupContent(165, "<p class=\"workspace-panel-note\">\r\n                    Select one aligned row to inspect both items and the evidence used for its status.\r\n                    Multi-selection remains scoped to aligned comparison rows.\r\n                </p>");
            builder.CloseElement();
            builder.CloseElement();
        }
        else if (Selection.SelectedItems.Count == 1)
        {
            // With no active comparison and exactly one selected item, the whole panel is handed
            // to FileDetailPanel, which draws its own header. TabId falls back to Guid.Empty when
            // there is no active tab. OnClose calls Collapse, which switches the panel to
            // AutoHide.
            builder.OpenComponent<FileDetailPanel>(166);
            builder.AddComponentParameter(167, "Docked", true);
            builder.AddComponentParameter(168, "TabId", Workspace.ActiveTab?.TabId ?? Guid.Empty);
            builder.AddComponentParameter(169, "ShowPanelControls", true);
            builder.AddComponentParameter(170, "OnClose", EventCallback.Factory.Create(this, Collapse));
            builder.CloseComponent();
        }
        else
        {
            // This branch handles either no selection or two or more selected items. The header
            // title comes from HeaderTitle.
            builder.OpenElement(171, "header");
            builder.AddAttribute(172, "class", "workspace-panel-header");
            builder.OpenElement(173, "div");
            builder.AddAttribute(174, "class", "workspace-panel-heading");
            builder.AddMarkupContent(175, "<span class=\"workspace-panel-eyebrow\">Properties</span>\r\n                ");
            builder.OpenElement(176, "h2");
            builder.AddContent(177, HeaderTitle);
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(178, "\r\n            ");
            builder.OpenComponent<PanelModeButtons>(179);
            builder.AddComponentParameter(180, "Panel", "properties");
            builder.CloseComponent();
            builder.CloseElement();

            builder.OpenElement(181, "div");
            builder.AddAttribute(182, "class", "workspace-panel-body explorer-scroll-surface");

            // With nothing selected, the panel shows a card for the current location followed by
            // the statistics from Stats.
            if (Selection.SelectedItems.Count == 0)
            {
                builder.OpenElement(183, "div");
                builder.AddAttribute(184, "class", "properties-panel-section");
                builder.OpenElement(185, "div");
                builder.AddAttribute(186, "class", "workspace-panel-empty-state");
                builder.OpenComponent<Icons>(187);
                builder.AddComponentParameter(188, "Name", "folder");
                builder.CloseComponent();
                builder.AddMarkupContent(189, "\r\n                        ");
                builder.OpenElement(190, "h3");
                builder.AddContent(191, State.CurrentLibrary?.DisplayName ?? "No location selected");
                builder.CloseElement();
                builder.AddMarkupContent(192, "\r\n                        ");
                builder.OpenElement(193, "p");
                builder.AddContent(194, LocationLabel);
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(195, "\r\n                ");

                builder.OpenElement(196, "div");
                builder.AddAttribute(197, "class", "properties-panel-section");
                builder.AddMarkupContent(198, "<h3>Location Summary</h3>\r\n                    ");
                builder.OpenElement(199, "dl");
                builder.AddAttribute(200, "class", "workspace-panel-facts");
                builder.OpenElement(201, "div");
                builder.AddMarkupContent(202, "<dt>Items</dt>");
                builder.OpenElement(203, "dd");
                // Each Stats value is nullable. A null value shows an em dash, so an unknown count
                // looks different from a real zero.
                builder.AddContent(204, Stats.ItemCount?.ToString("N0") ?? "—");
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(205, "\r\n                        ");
                builder.OpenElement(206, "div");
                builder.AddMarkupContent(207, "<dt>Files</dt>");
                builder.OpenElement(208, "dd");
                builder.AddContent(209, Stats.FileCount?.ToString("N0") ?? "—");
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(210, "\r\n                        ");
                builder.OpenElement(211, "div");
                builder.AddMarkupContent(212, "<dt>Folders</dt>");
                builder.OpenElement(213, "dd");
                builder.AddContent(214, Stats.FolderCount?.ToString("N0") ?? "—");
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(215, "\r\n                        ");
                builder.OpenElement(216, "div");
                builder.AddMarkupContent(217, "<dt>File size</dt>");
                builder.OpenElement(218, "dd");
                // The pattern binds TotalSize only when it has a value; otherwise an em dash is
                // shown.
                builder.AddContent(219, Stats.TotalSize is { } totalSize
                    ? FileSizeFormatter.FormatAllowZero(totalSize)
                    : "—");
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(220, "\r\n                        ");
                builder.OpenElement(221, "div");
                builder.AddMarkupContent(222, "<dt>Last analyzed</dt>");
                builder.OpenElement(223, "dd");
                builder.AddContent(224, FreshnessLabel);
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(225, "\r\n                        ");
                builder.OpenElement(226, "div");
                builder.AddMarkupContent(227, "<dt>Status</dt>");
                builder.OpenElement(228, "dd");
                builder.AddContent(229, AnalysisStatusLabel);
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
            }
            else
            {
                // Multi-selection branch; Count is at least 2 here. All aggregates are recomputed
                // on every render from the current selection.
                var items = Selection.SelectedItems;
                // fileCount and folderCount split the selection by IsFolder. combinedSize sums
                // file sizes only, so folders add nothing to it. For example, files of 10, 20 and
                // 30 bytes plus one folder give fileCount 3, folderCount 1 and combinedSize 60.
                var fileCount = items.Count(item => !item.IsFolder);
                var folderCount = items.Count - fileCount;
                var combinedSize = items.Where(item => !item.IsFolder).Sum(item => item.Size);
                // Labels are made distinct without regard to case. Because TypeLabel upper-cases
                // extensions, "a.PDF" and "b.pdf" both give "PDF file", which counts as one type
                // and is shown as such. Adding a folder makes the type "Mixed".
                var types = items
                    .Select(item => item.IsFolder ? "Folder" : TypeLabel(item.Name))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToArray();
                // Blank MIME types and blank modifiers are dropped before Distinct. If only one
                // item has a value, that value is still shown as shared. If every value is blank,
                // the array is empty, so Modified by shows "Mixed" and Shared tags shows "None".
                var mimeTypes = items
                    .Select(item => item.MimeType)
                    .Where(value => !string.IsNullOrWhiteSpace(value))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToArray();
                var modifiers = items
                    .Select(item => item.LastModifiedBy)
                    .Where(value => !string.IsNullOrWhiteSpace(value))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToArray();

                builder.OpenElement(230, "div");
                builder.AddAttribute(231, "class", "properties-panel-section");
                builder.OpenElement(232, "div");
                builder.AddAttribute(233, "class", "workspace-panel-selection-summary");
                builder.OpenElement(234, "div");
                builder.AddAttribute(235, "class", "workspace-panel-count");
                builder.AddContent(236, items.Count);
                builder.CloseElement();
                builder.AddMarkupContent(237, "\r\n                        ");
                builder.OpenElement(238, "div");
                builder.AddMarkupContent(239, "<h3>items selected</h3>\r\n                            ");
                builder.OpenElement(240, "p");
                builder.AddContent(241, fileCount);
                builder.AddMarkupContent(242, " files · ");
                builder.AddContent(243, folderCount);
                builder.AddContent(244, " folders");
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(245, "\r\n                ");

                builder.OpenElement(246, "div");
                builder.AddAttribute(247, "class", "properties-panel-section");
                builder.AddMarkupContent(248, "<h3>Selection Summary</h3>\r\n                    ");
                builder.OpenElement(249, "dl");
                builder.AddAttribute(250, "class", "workspace-panel-facts");
                builder.OpenElement(251, "div");
                builder.AddMarkupContent(252, "<dt>Combined size</dt>");
                builder.OpenElement(253, "dd");
                builder.AddContent(254, FileSizeFormatter.FormatAllowZero(combinedSize));
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(255, "\r\n                        ");
                builder.OpenElement(256, "div");
                builder.AddMarkupContent(257, "<dt>Type</dt>");
                builder.OpenElement(258, "dd");
                builder.AddContent(259, types.Length == 1 ? types[0] : "Mixed");
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(260, "\r\n                        ");
                builder.OpenElement(261, "div");
                builder.AddMarkupContent(262, "<dt>Modified by</dt>");
                builder.OpenElement(263, "dd");
                builder.AddContent(264, modifiers.Length == 1 ? modifiers[0] : "Mixed");
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(265, "\r\n                        ");
                builder.OpenElement(266, "div");
                builder.AddMarkupContent(267, "<dt>Shared tags</dt>");
                builder.OpenElement(268, "dd");
                // Shows a MIME type only when exactly one distinct non-blank value remains. Zero
                // or several values show "None".
                builder.AddContent(269, mimeTypes.Length == 1 ? "mimeType: " + mimeTypes[0] : "None");
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(270, "\r\n                        ");
                builder.OpenElement(271, "div");
                builder.AddMarkupContent(272, "<dt>Location</dt>");
                builder.OpenElement(273, "dd");
                builder.AddAttribute(274, "class", "mono");
                builder.AddContent(275, LocationLabel);
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(276, "\r\n                    ");
                builder.AddMarkupContent(277, "<p class=\"workspace-panel-note\">\r\n                        Only actions valid for every selected item are available from the workspace toolbar.\r\n                    </p>");
                builder.CloseElement();
            }

            builder.CloseElement();
        }

        builder.CloseElement();
    }

    /// <summary>
    /// Subscribes here rather than in the constructor because injected properties are not yet set
    /// when the constructor runs. Dispose removes each handler using the same method group.
    /// </summary>
    protected override void OnInitialized()
    {
        Workspace.OnChange += Changed;
        Selection.OnChange += Changed;
        State.OnChange += Changed;
        Stats.OnChange += Changed;
    }

    /// <summary>
    /// All four sources share this handler. What Notify does with repeated calls is decided inside
    /// RenderCoalescer, which was given InvokeAsync and StateHasChanged.
    /// </summary>
    private void Changed()
    {
        _render.Notify();
    }

    /// <summary>
    /// Returns the task from ExecuteAsync, so the EventCallback created for OnClose awaits the
    /// panel-mode change.
    /// </summary>
    private Task Collapse() =>
        Workspace.ExecuteAsync(new SetPanelMode("properties", WorkspacePanelMode.AutoHide));

    /// <summary>
    /// Path.GetExtension returns the extension with its dot, and TrimStart removes that dot. For
    /// example, "report.docx" gives "DOCX file", while "README" and "archive." give "File".
    /// ".gitignore" gives "GITIGNORE file".
    /// </summary>
    private static string TypeLabel(string name)
    {
        var extension = Path.GetExtension(name).TrimStart('.');
        return string.IsNullOrWhiteSpace(extension) ? "File" : $"{extension.ToUpperInvariant()} file";
    }

    /// <summary>
    /// The handlers are detached before the coalescer is disposed, so no Notify from these events
    /// reaches it after it is disposed.
    /// </summary>
    public void Dispose()
    {
        Workspace.OnChange -= Changed;
        Selection.OnChange -= Changed;
        State.OnChange -= Changed;
        Stats.OnChange -= Changed;
        _render.Dispose();
    }

    /// <summary>
    /// Maps the listed statuses to display text. Any other value falls back to the enum member's
    /// name through ToString.
    /// </summary>
    private static string ComparisonLabel(ComparisonOverallStatus status) => status switch
    {
        ComparisonOverallStatus.LeftOnly => "Left only",
        ComparisonOverallStatus.RightOnly => "Right only",
        ComparisonOverallStatus.NewerOnLeft => "Newer on left",
        ComparisonOverallStatus.NewerOnRight => "Newer on right",
        ComparisonOverallStatus.ContentDiffers => "Content differs",
        ComparisonOverallStatus.MetadataDiffers => "Metadata differs",
        ComparisonOverallStatus.PermissionsDiffer => "Permissions differ",
        ComparisonOverallStatus.TypeConflict => "Type conflict",
        _ => status.ToString()
    };
}
