/*
 * Draws the shared context menu held in the injected ContextMenuState: a full-screen transparent
 * backdrop plus a positioned list of items, separators and one level of nested submenus. The
 * component subscribes to the state's OnChange and passes each change to a RenderCoalescer built
 * with InvokeAsync and Update. Update re-renders and, when the menu is open, marks the backdrop to
 * be focused after the next render so that Escape reaches HandleKeyDown. Clicking an item,
 * clicking or right-clicking the backdrop, or pressing Escape each close the menu through
 * Menu.Hide.
 */
using FenneRia.State;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Serilog;
using System;
using System.Threading.Tasks;

namespace FenneRia.Components.Common
{
    public class ContextMenu : ComponentBase, IDisposable
    {
        /// <summary>
        /// Set first in Dispose; OnMenuChanged checks it so that a notification arriving during or
        /// after teardown does not reach the coalescer.
        /// </summary>
        private bool _disposed;
        private ElementReference _backdrop;
        /// <summary>
        /// Raised by Update when it renders an open menu and consumed by OnAfterRenderAsync, so
        /// focus moves only after the backdrop element exists and _backdrop has been captured.
        /// </summary>
        private bool _focusPending;
        private readonly RenderCoalescer _render;

        [Inject]
        private ContextMenuState Menu { get; set; } = null!;

        public ContextMenu()
        {
            // Built in the constructor because it needs this instance's InvokeAsync and Update
            // delegates, which a field initializer cannot refer to.
            _render = new RenderCoalescer(InvokeAsync, Update);
        }

        protected override void BuildRenderTree(RenderTreeBuilder __builder)
        {
            // Nothing is rendered while the menu is closed, so the backdrop and its handlers exist
            // only while the menu is open.
            if (Menu.IsOpen)
            {
                __builder.OpenElement(0, "div");
                // The fixed, inset:0 backdrop covers the whole viewport, so any click or
                // right-click outside the menu lands here and hides it; preventing the default
                // contextmenu action keeps the browser's own menu from opening on top.
                __builder.AddAttribute(1, "style", "position:fixed;inset:0;z-index:59;background:transparent;");
                __builder.AddAttribute(2, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, HideMenu));
                __builder.AddAttribute(3, "oncontextmenu", EventCallback.Factory.Create<MouseEventArgs>(this, HideMenu));
                __builder.AddEventPreventDefaultAttribute(4, "oncontextmenu", true);
                __builder.AddAttribute(5, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, HandleKeyDown));
                // tabindex -1 lets the div receive programmatic focus, which is what lets it get
                // keydown events for Escape.
                __builder.AddAttribute(6, "tabindex", "-1");
                __builder.AddElementReferenceCapture(7, delegate(ElementReference __value) { _backdrop = __value; });
                __builder.CloseElement();

                __builder.OpenElement(8, "div");
                __builder.AddAttribute(9, "class", "context-menu");
                __builder.AddAttribute(10, "style", PositionStyle);
                __builder.AddAttribute(11, "role", "menu");
                // Clicks inside the menu stop propagating, so they are handled only by the item
                // buttons.
                __builder.AddEventStopPropagationAttribute(12, "onclick", true);
                __builder.AddEventPreventDefaultAttribute(13, "oncontextmenu", true);

                foreach (var item in Menu.Items)
                {
                    if (item.Separator)
                    {
                        __builder.AddMarkupContent(14, "<div class=\"context-menu-separator\"></div>");
                    }
                    else if (item.Submenu != null)
                    {
                        __builder.OpenElement(15, "div");
                        __builder.AddAttribute(16, "class", "context-menu-item has-submenu");
                        __builder.AddAttribute(17, "role", "menuitem");
                        __builder.AddAttribute(18, "aria-haspopup", "true");
                        __builder.AddAttribute(19, "tabindex", "0");
                        __builder.AddEventStopPropagationAttribute(20, "onclick", true);

                        __builder.OpenElement(21, "span");
                        __builder.AddAttribute(22, "class", "context-menu-label");
                        __builder.AddContent(23, item.Label);
                        __builder.CloseElement();

                        __builder.AddMarkupContent(24, "\r\n                    ");
                        __builder.AddMarkupContent(25, "<svg class=\"context-menu-chevron\" width=\"12\" height=\"12\" fill=\"none\" stroke=\"currentColor\" viewBox=\"0 0 24 24\" aria-hidden=\"true\"><path stroke-linecap=\"round\" stroke-linejoin=\"round\" stroke-width=\"2\" d=\"M9 5l7 7-7 7\"></path></svg>\r\n                    ");

                        __builder.OpenElement(26, "div");
                        __builder.AddAttribute(27, "class", "context-submenu");
                        __builder.AddAttribute(28, "role", "menu");

                        foreach (var child in item.Submenu)
                        {
                            if (child.Separator)
                            {
                                __builder.AddMarkupContent(29, "<div class=\"context-menu-separator\"></div>");
                            }
                            else
                            {
                                __builder.OpenElement(30, "button");
                                __builder.AddAttribute(31, "class", "context-menu-item " + (child.Danger ? "danger" : ""));
                                __builder.AddAttribute(32, "type", "button");
                                // A disabled button raises no click event, so Invoke is not
                                // reached for a disabled child.
                                __builder.AddAttribute(33, "disabled", child.Disabled);
                                __builder.AddAttribute(34, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Invoke(child)));

                                __builder.OpenElement(35, "span");
                                __builder.AddAttribute(36, "class", "context-menu-label");
                                __builder.AddContent(37, child.Label);
                                __builder.CloseElement();
                                __builder.CloseElement();
                            }
                        }
                        __builder.CloseElement();
                        __builder.CloseElement();
                    }
                    else
                    {
                        __builder.OpenElement(38, "button");
                        __builder.AddAttribute(39, "class", "context-menu-item " + (item.Danger ? "danger" : ""));
                        __builder.AddAttribute(40, "type", "button");
                        __builder.AddAttribute(41, "disabled", item.Disabled);
                        __builder.AddAttribute(42, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Invoke(item)));

                        __builder.OpenElement(43, "span");
                        __builder.AddAttribute(44, "class", "context-menu-label");
                        __builder.AddContent(45, item.Label);
                        __builder.CloseElement();
                        __builder.CloseElement();
                    }
                }

                __builder.CloseElement();
            }
        }

        protected override void OnInitialized()
        {
            Menu.OnChange += OnMenuChanged;
        }

        protected override async Task OnAfterRenderAsync(bool firstRender)
        {
            // Focus is attempted once per render of an open menu because the flag is cleared
            // before the call; any failure from FocusAsync is swallowed so that the render cycle
            // does not fault.
            if (_focusPending && Menu.IsOpen)
            {
                _focusPending = false;
                try
                {
                    await _backdrop.FocusAsync();
                }
                catch
                {
                }
            }
        }

        private void OnMenuChanged()
        {
            if (_disposed)
            {
                return;
            }

            _render.Notify();
        }

        private void Update()
        {
            if (Menu.IsOpen)
            {
                _focusPending = true;
            }

            StateHasChanged();
        }

        private string PositionStyle
        {
            get
            {
                // The menu coordinates are used directly as pixel offsets, e.g. X=120 and Y=48
                // give "left:120px;top:48px;".
                var left = Menu.X;
                var top = Menu.Y;
                return $"left:{left}px;top:{top}px;";
            }
        }

        /// <summary>
        /// Hides the menu before running the action, so the menu closes even while a slow action
        /// runs. An exception from the action is logged with the item's label and not rethrown.
        /// Items with no Action just close the menu.
        /// </summary>
        private async Task Invoke(ContextMenuItem item)
        {
            Menu.Hide();
            if (item.Action != null)
            {
                try
                {
                    await item.Action();
                }
                catch (Exception ex)
                {
                    Log.Warning(ex, "Context menu action failed: {Label}", item.Label);
                }
            }
        }

        private void HideMenu()
        {
            Menu.Hide();
        }

        private void HandleKeyDown(KeyboardEventArgs e)
        {
            if (e.Key == "Escape")
            {
                Menu.Hide();
            }
        }

        public void Dispose()
        {
            // The flag is set before unsubscribing so that a change raised concurrently is ignored
            // by OnMenuChanged.
            _disposed = true;

            Menu.OnChange -= OnMenuChanged;
            _render.Dispose();
        }
    }
}
