/*
 * Renders a row of filter chips for type, modified date, owner and size, plus a Clear button,
 * where each chip opens a dropdown of choices. The parent passes the current filter in Facets and
 * gets changes through FacetsChanged. A selection never edits Facets here: it builds a copied
 * record with one facet changed and raises the callback, so labels and checked marks only move
 * once the parent passes the new value back. Type and owner choices come from the current Items
 * through SearchFacetFilter, while modified and size choices are fixed tables. One field tracks
 * which single menu is open, and Clear goes to the injected SearchState instead of the callback.
 */
using FenneRia.Common.Models.Search;
using FenneRia.State;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace FenneRia.Components.FileManager.Search;

public class SearchFilterChips : ComponentBase
{
    /// <summary>
    /// Type and owner menu entries are drawn from this list, so those menus follow whatever result
    /// set the parent currently passes in.
    /// </summary>
    [Parameter, EditorRequired]
    public IReadOnlyList<SearchResultItem> Items { get; set; } = [];

    /// <summary>
    /// Every chip label, active chip style and aria-checked mark below reads this value.
    /// </summary>
    [Parameter]
    public SearchFacets Facets { get; set; } = SearchFacets.None;

    /// <summary>
    /// Selections leave the component only through this callback; if the parent does not bind it,
    /// picking an entry closes the menu but the chip keeps its old label.
    /// </summary>
    [Parameter]
    public EventCallback<SearchFacets> FacetsChanged { get; set; }

    /// <summary>
    /// Entries listed after "Any" in the Modified menu, in this order. Any is not in the table
    /// because it is rendered as its own first button, and these labels are repeated by hand in
    /// ModifiedLabel.
    /// </summary>
    private static readonly (string Label, ModifiedRange Value)[] ModifiedOptions =
    [
        ("Last 7 days", ModifiedRange.Last7Days),
        ("Last 30 days", ModifiedRange.Last30Days),
        ("Older than 1 year", ModifiedRange.OlderThan1Year),
    ];

    /// <summary>
    /// Entries listed after "Any" in the Size menu, in this order. Their labels must stay in step
    /// with the strings in SizeLabel.
    /// </summary>
    private static readonly (string Label, SizeRange Value)[] SizeOptions =
    [
        ("< 1 MB", SizeRange.UnderOneMb),
        ("1–10 MB", SizeRange.OneToTenMb),
        ("10–100 MB", SizeRange.TenToHundredMb),
        ("> 100 MB", SizeRange.OverHundredMb),
    ];

    /// <summary>
    /// Recomputed on each read. It is only read inside the open Type menu, so DistinctTypes runs
    /// over Items on each render while that menu is open.
    /// </summary>
    private IReadOnlyList<string> TypeOptions =>
        SearchFacetFilter.DistinctTypes(Items);

    private IReadOnlyList<string> OwnerOptions =>
        SearchFacetFilter.DistinctOwners(Items);

    /// <summary>
    /// With Type set to "pdf" the chip reads "Type: pdf"; with null it reads "Type".
    /// </summary>
    private string TypeLabel =>
        Facets.Type is null ? "Type" : $"Type: {Facets.Type}";

    /// <summary>
    /// The default arm catches values beyond the four named ones and shows plain "Modified". That
    /// chip still gets the active style, because the style test is only Modified != Any.
    /// </summary>
    private string ModifiedLabel => Facets.Modified switch
    {
        ModifiedRange.Any => "Modified",
        ModifiedRange.Last7Days => "Modified: Last 7 days",
        ModifiedRange.Last30Days => "Modified: Last 30 days",
        ModifiedRange.OlderThan1Year => "Modified: Older than 1 year",
        _ => "Modified",
    };

    private string OwnerLabel =>
        Facets.Owner is null ? "Owner" : $"Owner: {Facets.Owner}";

    /// <summary>
    /// Same pattern as ModifiedLabel: an unlisted SizeRange shows plain "Size" but still counts as
    /// active for styling.
    /// </summary>
    private string SizeLabel => Facets.Size switch
    {
        SizeRange.Any => "Size",
        SizeRange.UnderOneMb => "Size: < 1 MB",
        SizeRange.OneToTenMb => "Size: 1–10 MB",
        SizeRange.TenToHundredMb => "Size: 10–100 MB",
        SizeRange.OverHundredMb => "Size: > 100 MB",
        _ => "Size",
    };

    /// <summary>
    /// Differs from ChipActiveStyle only in border, background and text colour, so layout does not
    /// shift when a chip becomes active.
    /// </summary>
    private const string ChipBaseStyle =
        "display:inline-flex;align-items:center;padding:2px 10px;border-radius:999px;" +
        "border:1px solid var(--border-primary);background:var(--bg-panel-inset);" +
        "color:var(--text-secondary);font-size:11px;cursor:pointer;";

    private const string ChipActiveStyle =
        "display:inline-flex;align-items:center;padding:2px 10px;border-radius:999px;" +
        "border:1px solid var(--accent-border);background:var(--accent-dim);" +
        "color:var(--text-primary);font-size:11px;cursor:pointer;";

    /// <summary>
    /// A fixed layer over the whole viewport, drawn before the open dropdown. Its click handler
    /// closes the menu.
    /// </summary>
    private const string BackdropStyle = "position:fixed;inset:0;z-index:49;";

    /// <summary>
    /// None means no dropdown is open; each other value names the chip whose menu is shown.
    /// </summary>
    private enum FacetMenu { None, Type, Modified, Owner, Size }

    /// <summary>
    /// A single field, so opening one menu implicitly closes any other.
    /// </summary>
    private FacetMenu _openMenu = FacetMenu.None;

    private static string ChipStyle(bool active) =>
        active ? ChipActiveStyle : ChipBaseStyle;

    private void ToggleMenu(FacetMenu menu)
    {
        // Clicking the open chip again closes it. Clicking a different chip switches directly:
        // with Type open, clicking Size sets Size.
        _openMenu = _openMenu == menu ? FacetMenu.None : menu;
    }

    private void CloseMenu() => _openMenu = FacetMenu.None;

    /// <summary>
    /// Shared by all four Select methods. The menu is closed before the callback is raised.
    /// </summary>
    private Task SetFacets(SearchFacets updated)
    {
        // The onclick callbacks are created with this component as receiver, so it re-renders
        // after the handler and the closed menu disappears.
        _openMenu = FacetMenu.None;
        return FacetsChanged.InvokeAsync(updated);
    }

    /// <summary>
    /// The with expression copies the record and replaces only Type. Passing null is how "Any"
    /// clears the type filter.
    /// </summary>
    private Task SelectType(string? type) =>
        SetFacets(Facets with { Type = type });

    private Task SelectModified(ModifiedRange range) =>
        SetFacets(Facets with { Modified = range });

    private Task SelectOwner(string? owner) =>
        SetFacets(Facets with { Owner = owner });

    private Task SelectSize(SizeRange range) =>
        SetFacets(Facets with { Size = range });

    /// <summary>
    /// Used only by the Clear button.
    /// </summary>
    [Inject]
    private SearchState State { get; set; } = default!;

    /// <summary>
    /// Does not reset _openMenu or raise FacetsChanged. What gets cleared is decided by
    /// SearchState.
    /// </summary>
    private void HandleClear() => State.Clear();

    /// <summary>
    /// Blazor treats a bool attribute value as presence or absence, so aria-checked is passed as
    /// the strings "true" or "false" to always emit it.
    /// </summary>
    private static string Checked(bool value) => value ? "true" : "false";

    /// <summary>
    /// Sequence numbers are fixed per source position and increase through the method; the numbers
    /// inside each foreach repeat for every item, which Blazor's diffing expects. Any new element
    /// needs its own unused numbers in order. Each chip sits in a "relative" wrapper so that the
    /// dropdown's top:calc(100% + 4px) places it just under that chip.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "search-filter-chips");
        builder.AddAttribute(2, "style", "display:flex;align-items:center;gap:6px;flex-wrap:wrap;");

        // Type
        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "relative");
        builder.OpenElement(5, "button");
        builder.AddAttribute(6, "type", "button");
        builder.AddAttribute(7, "class", "search-filter-chip");
        // Active whenever any type is chosen.
        builder.AddAttribute(8, "style", ChipStyle(Facets.Type is not null));
        builder.AddAttribute(9, "title", "Filter by type");
        builder.AddAttribute(10, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ToggleMenu(FacetMenu.Type)));
        builder.AddContent(11, TypeLabel);
        builder.CloseElement();
        // Backdrop and menu exist in the tree only while this chip's menu is open.
        if (_openMenu == FacetMenu.Type)
        {
            builder.OpenElement(12, "div");
            builder.AddAttribute(13, "style", BackdropStyle);
            builder.AddAttribute(14, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseMenu));
            builder.CloseElement();
            builder.AddMarkupContent(15, "\r\n            ");
            builder.OpenElement(16, "div");
            builder.AddAttribute(17, "class", "account-dropdown");
            builder.AddAttribute(18, "role", "menu");
            builder.AddAttribute(19, "style", "left:0;right:auto;top:calc(100% + 4px);width:160px;");
            builder.OpenElement(20, "button");
            builder.AddAttribute(21, "class", "account-dropdown-item");
            builder.AddAttribute(22, "type", "button");
            builder.AddAttribute(23, "role", "menuitemradio");
            // "Any" is checked exactly when no type is set.
            builder.AddAttribute(24, "aria-checked", Checked(Facets.Type is null));
            builder.AddAttribute(25, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SelectType(null)));
            builder.AddContent(26, "Any");
            builder.CloseElement();
            // Each button's lambda captures its own type, because a C# foreach gives every
            // iteration a fresh variable. The buttons carry no key.
            foreach (var type in TypeOptions)
            {
                builder.OpenElement(27, "button");
                builder.AddAttribute(28, "class", "account-dropdown-item");
                builder.AddAttribute(29, "type", "button");
                builder.AddAttribute(30, "role", "menuitemradio");
                builder.AddAttribute(31, "aria-checked", Checked(Facets.Type == type));
                builder.AddAttribute(32, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SelectType(type)));
                builder.AddContent(33, type);
                builder.CloseElement();
            }
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(34, "\r\n    ");

        // Modified
        builder.OpenElement(35, "div");
        builder.AddAttribute(36, "class", "relative");
        builder.OpenElement(37, "button");
        builder.AddAttribute(38, "type", "button");
        builder.AddAttribute(39, "class", "search-filter-chip");
        // Active whenever the range is not Any.
        builder.AddAttribute(40, "style", ChipStyle(Facets.Modified != ModifiedRange.Any));
        builder.AddAttribute(41, "title", "Filter by modified date");
        builder.AddAttribute(42, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ToggleMenu(FacetMenu.Modified)));
        builder.AddContent(43, ModifiedLabel);
        builder.CloseElement();
        if (_openMenu == FacetMenu.Modified)
        {
            builder.OpenElement(44, "div");
            builder.AddAttribute(45, "style", BackdropStyle);
            builder.AddAttribute(46, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseMenu));
            builder.CloseElement();
            builder.AddMarkupContent(47, "\r\n            ");
            builder.OpenElement(48, "div");
            builder.AddAttribute(49, "class", "account-dropdown");
            builder.AddAttribute(50, "role", "menu");
            builder.AddAttribute(51, "style", "left:0;right:auto;top:calc(100% + 4px);width:180px;");
            builder.OpenElement(52, "button");
            builder.AddAttribute(53, "class", "account-dropdown-item");
            builder.AddAttribute(54, "type", "button");
            builder.AddAttribute(55, "role", "menuitemradio");
            // Any is sent explicitly as ModifiedRange.Any rather than null, since this facet is an
            // enum.
            builder.AddAttribute(56, "aria-checked", Checked(Facets.Modified == ModifiedRange.Any));
            builder.AddAttribute(57, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SelectModified(ModifiedRange.Any)));
            builder.AddContent(58, "Any");
            builder.CloseElement();
            // Each option's Value is captured per iteration, so every button selects its own
            // range.
            foreach (var option in ModifiedOptions)
            {
                builder.OpenElement(59, "button");
                builder.AddAttribute(60, "class", "account-dropdown-item");
                builder.AddAttribute(61, "type", "button");
                builder.AddAttribute(62, "role", "menuitemradio");
                builder.AddAttribute(63, "aria-checked", Checked(Facets.Modified == option.Value));
                builder.AddAttribute(64, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SelectModified(option.Value)));
                builder.AddContent(65, option.Label);
                builder.CloseElement();
            }
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(66, "\r\n    ");

        // Owner
        builder.OpenElement(67, "div");
        builder.AddAttribute(68, "class", "relative");
        builder.OpenElement(69, "button");
        builder.AddAttribute(70, "type", "button");
        builder.AddAttribute(71, "class", "search-filter-chip");
        // Active whenever an owner is chosen.
        builder.AddAttribute(72, "style", ChipStyle(Facets.Owner is not null));
        builder.AddAttribute(73, "title", "Filter by owner");
        builder.AddAttribute(74, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ToggleMenu(FacetMenu.Owner)));
        builder.AddContent(75, OwnerLabel);
        builder.CloseElement();
        if (_openMenu == FacetMenu.Owner)
        {
            builder.OpenElement(76, "div");
            builder.AddAttribute(77, "style", BackdropStyle);
            builder.AddAttribute(78, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseMenu));
            builder.CloseElement();
            builder.AddMarkupContent(79, "\r\n            ");
            builder.OpenElement(80, "div");
            builder.AddAttribute(81, "class", "account-dropdown");
            builder.AddAttribute(82, "role", "menu");
            builder.AddAttribute(83, "style", "left:0;right:auto;top:calc(100% + 4px);width:200px;");
            builder.OpenElement(84, "button");
            builder.AddAttribute(85, "class", "account-dropdown-item");
            builder.AddAttribute(86, "type", "button");
            builder.AddAttribute(87, "role", "menuitemradio");
            builder.AddAttribute(88, "aria-checked", Checked(Facets.Owner is null));
            builder.AddAttribute(89, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SelectOwner(null)));
            builder.AddContent(90, "Any");
            builder.CloseElement();
            foreach (var owner in OwnerOptions)
            {
                builder.OpenElement(91, "button");
                builder.AddAttribute(92, "class", "account-dropdown-item");
                builder.AddAttribute(93, "type", "button");
                builder.AddAttribute(94, "role", "menuitemradio");
                builder.AddAttribute(95, "aria-checked", Checked(Facets.Owner == owner));
                builder.AddAttribute(96, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SelectOwner(owner)));
                // Long owner names are cut with an ellipsis, and the full name is kept in the
                // title tooltip.
                builder.AddAttribute(97, "style", "overflow:hidden;text-overflow:ellipsis;white-space:nowrap;");
                builder.AddAttribute(98, "title", owner);
                builder.AddContent(99, owner);
                builder.CloseElement();
            }
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(100, "\r\n    ");

        // Size
        builder.OpenElement(101, "div");
        builder.AddAttribute(102, "class", "relative");
        builder.OpenElement(103, "button");
        builder.AddAttribute(104, "type", "button");
        builder.AddAttribute(105, "class", "search-filter-chip");
        // Active whenever the size range is not Any.
        builder.AddAttribute(106, "style", ChipStyle(Facets.Size != SizeRange.Any));
        builder.AddAttribute(107, "title", "Filter by size");
        builder.AddAttribute(108, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ToggleMenu(FacetMenu.Size)));
        builder.AddContent(109, SizeLabel);
        builder.CloseElement();
        if (_openMenu == FacetMenu.Size)
        {
            builder.OpenElement(110, "div");
            builder.AddAttribute(111, "style", BackdropStyle);
            builder.AddAttribute(112, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseMenu));
            builder.CloseElement();
            builder.AddMarkupContent(113, "\r\n            ");
            builder.OpenElement(114, "div");
            builder.AddAttribute(115, "class", "account-dropdown");
            builder.AddAttribute(116, "role", "menu");
            builder.AddAttribute(117, "style", "left:0;right:auto;top:calc(100% + 4px);width:160px;");
            builder.OpenElement(118, "button");
            builder.AddAttribute(119, "class", "account-dropdown-item");
            builder.AddAttribute(120, "type", "button");
            builder.AddAttribute(121, "role", "menuitemradio");
            builder.AddAttribute(122, "aria-checked", Checked(Facets.Size == SizeRange.Any));
            builder.AddAttribute(123, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SelectSize(SizeRange.Any)));
            builder.AddContent(124, "Any");
            builder.CloseElement();
            // Options render in table order, from smallest to largest range.
            foreach (var option in SizeOptions)
            {
                builder.OpenElement(125, "button");
                builder.AddAttribute(126, "class", "account-dropdown-item");
                builder.AddAttribute(127, "type", "button");
                builder.AddAttribute(128, "role", "menuitemradio");
                builder.AddAttribute(129, "aria-checked", Checked(Facets.Size == option.Value));
                builder.AddAttribute(130, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SelectSize(option.Value)));
                builder.AddContent(131, option.Label);
                builder.CloseElement();
            }
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(132, "\r\n    ");

        // Clear
        builder.OpenElement(133, "button");
        builder.AddAttribute(134, "type", "button");
        builder.AddAttribute(135, "class", "search-filter-chip");
        builder.AddAttribute(136, "style", ChipStyle(false));
        // Routes to SearchState, so this reset does not pass through FacetsChanged.
        builder.AddAttribute(137, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, HandleClear));
        builder.AddContent(138, "Clear");
        builder.CloseElement();

        // Closes the outer flex row opened at the start of the method.
        builder.CloseElement();
    }
}
