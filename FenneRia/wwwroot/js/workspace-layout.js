// Workspace layout helpers, one module shared by WorkspaceDock, WorkspacePanelSplitter,
// WorkspaceTabs, FileGrid and FileIconsView (each imports it and calls the functions below).

// ---- WorkspaceDock: window width and the temporary (rail) panel ----

let widthObserver = null;
let temporaryPanel = null;

// Reports the window width to ViewportChanged(width) now and whenever it changes; the layout
// policy subtracts the scope rail itself, so the width is the whole window's.
export function observeWorkspaceWidth(host, dotNetRef) {
    disconnectWorkspaceWidth();
    const root = (host && host.ownerDocument || document).documentElement;
    let last = -1;
    widthObserver = new ResizeObserver(() => {
        const width = root.clientWidth;
        if (width === last) return;
        last = width;
        dotNetRef.invokeMethodAsync("ViewportChanged", width);
    });
    widthObserver.observe(root);
}

export function disconnectWorkspaceWidth() {
    if (widthObserver) widthObserver.disconnect();
    widthObserver = null;
}

// Focuses the overlay of a rail panel and reports TemporaryPanelFocusLeft(panel) when the focus
// moves to something outside it (the rail buttons toggle the panel themselves).
export function activateTemporaryPanel(overlay, panel, dotNetRef) {
    deactivateTemporaryPanel();
    if (!overlay) return;
    const onFocusOut = e => {
        const next = e.relatedTarget;
        if (!(next instanceof Element) || overlay.contains(next) || next.closest("[data-workspace-panel-rail]")) return;
        dotNetRef.invokeMethodAsync("TemporaryPanelFocusLeft", panel);
    };
    overlay.addEventListener("focusout", onFocusOut);
    temporaryPanel = { overlay, onFocusOut };
    overlay.focus({ preventScroll: true });
}

export function deactivateTemporaryPanel() {
    if (temporaryPanel) temporaryPanel.overlay.removeEventListener("focusout", temporaryPanel.onFocusOut);
    temporaryPanel = null;
}

export function focusWorkspacePanelRail(panel) {
    const button = document.querySelector('[data-workspace-panel-rail="' + CSS.escape(panel) + '"]');
    if (button) button.focus();
}

// ---- WorkspacePanelSplitter: dragging a docked panel's left edge ----

let panelResize = null;

// The panel sits on the right, so moving the pointer left widens it. Widths go to
// ResizeFromPointer(width), at most once a frame, and once more when the pointer is released.
export function startPanelResize(startX, startWidth, dotNetRef) {
    cancelPanelResize();
    const state = { width: startWidth, frame: 0 };
    const send = () => dotNetRef.invokeMethodAsync("ResizeFromPointer", state.width);
    state.move = e => {
        state.width = startWidth + (startX - e.clientX);
        if (!state.frame) state.frame = requestAnimationFrame(() => { state.frame = 0; send(); });
    };
    state.end = () => {
        cancelPanelResize();
        if (state.width !== startWidth) send();
    };
    window.addEventListener("pointermove", state.move);
    window.addEventListener("pointerup", state.end);
    window.addEventListener("pointercancel", state.end);
    document.documentElement.style.cursor = "col-resize";
    document.body.style.userSelect = "none";
    panelResize = state;
}

export function cancelPanelResize() {
    if (!panelResize) return;
    if (panelResize.frame) cancelAnimationFrame(panelResize.frame);
    window.removeEventListener("pointermove", panelResize.move);
    window.removeEventListener("pointerup", panelResize.end);
    window.removeEventListener("pointercancel", panelResize.end);
    document.documentElement.style.cursor = "";
    document.body.style.userSelect = "";
    panelResize = null;
}

// ---- WorkspaceTabs: the scrolling tab strip ----

const tabStrips = new WeakMap();

// The mouse wheel scrolls the strip sideways, and a middle press (which closes a tab) does not
// start the browser's auto-scroll.
export function enableWorkspaceTabStrip(strip) {
    if (!strip || tabStrips.has(strip)) return;
    const onWheel = e => {
        if (Math.abs(e.deltaY) <= Math.abs(e.deltaX) || strip.scrollWidth <= strip.clientWidth) return;
        strip.scrollLeft += e.deltaY;
        e.preventDefault();
    };
    const onMouseDown = e => { if (e.button === 1) e.preventDefault(); };
    strip.addEventListener("wheel", onWheel, { passive: false });
    strip.addEventListener("mousedown", onMouseDown);
    tabStrips.set(strip, { onWheel, onMouseDown });
}

export function disableWorkspaceTabStrip(strip) {
    const handlers = strip && tabStrips.get(strip);
    if (!handlers) return;
    strip.removeEventListener("wheel", handlers.onWheel);
    strip.removeEventListener("mousedown", handlers.onMouseDown);
    tabStrips.delete(strip);
}

function workspaceTab(tabId) {
    return document.querySelector('[data-workspace-tab="' + CSS.escape(tabId) + '"]');
}

export function scrollWorkspaceTabIntoView(tabId) {
    const tab = workspaceTab(tabId);
    if (tab) tab.scrollIntoView({ block: "nearest", inline: "nearest" });
}

export function focusWorkspaceTab(tabId) {
    const tab = workspaceTab(tabId);
    if (!tab) return;
    tab.focus({ preventScroll: true });
    tab.scrollIntoView({ block: "nearest", inline: "nearest" });
}

// ---- FileGrid: scroll offset and focus of the active tab's file surface ----

const surfaces = new Map();

function scrollSurface(host) {
    return host.querySelector(".explorer-scroll-surface");
}

// Reports the surface's scroll offset to SurfaceScrollChanged(offset) once scrolling pauses.
export function observeWorkspaceSurface(host, dotNetRef) {
    if (!host || surfaces.has(host)) return;
    const state = { scroller: null, offset: 0, timer: 0, focusedItemId: null };
    state.onScroll = e => {
        if (e.target !== scrollSurface(host)) return;
        state.scroller = e.target;
        state.offset = e.target.scrollTop;
        clearTimeout(state.timer);
        state.timer = setTimeout(() => {
            state.timer = 0;
            dotNetRef.invokeMethodAsync("SurfaceScrollChanged", state.offset);
        }, 150);
    };
    // Scroll events do not bubble, so the host listens in the capture phase.
    host.addEventListener("scroll", state.onScroll, true);
    surfaces.set(host, state);
}

// Called after each render with the active tab's saved offset and focused item: the offset is
// applied when it or the scrolling element changed (a tab or view switch), never while the user's
// own scrolling is still being reported; the focus returns to the surface when it was lost.
export function restoreWorkspaceSurface(host, offset, focusedItemId) {
    const state = host && surfaces.get(host);
    if (!state) return;
    const scroller = scrollSurface(host);
    if (scroller && !state.timer && (scroller !== state.scroller || offset !== state.offset)) {
        state.scroller = scroller;
        state.offset = offset || 0;
        if (Math.abs(scroller.scrollTop - state.offset) > 1) scroller.scrollTop = state.offset;
    }
    if (focusedItemId && focusedItemId !== state.focusedItemId) {
        state.focusedItemId = focusedItemId;
        const active = document.activeElement;
        if (!active || active === document.body) {
            const target = host.querySelector("[tabindex]");
            if (target) target.focus({ preventScroll: true });
        }
    }
}

export function disconnectWorkspaceSurface(host) {
    const state = host && surfaces.get(host);
    if (!state) return;
    host.removeEventListener("scroll", state.onScroll, true);
    clearTimeout(state.timer);
    surfaces.delete(host);
}

// ---- FileIconsView: how many cards fit in a row ----

// Matches app.css: .file-icons-view padding 8px, cards at least 120px wide with an 8px gap.
const ICON_CARD_MIN_WIDTH = 120;
const ICON_GAP = 8;
const ICON_VIEW_PADDING = 8;
const iconGrids = new Map();

// Reports IconGridColumnsChanged(columns) now and whenever the view's width changes the count.
export function observeIconGridWidth(host, dotNetRef) {
    if (!host) return;
    disconnectIconGridWidth(host);
    let last = 0;
    const observer = new ResizeObserver(() => {
        const inner = host.clientWidth - 2 * ICON_VIEW_PADDING;
        const columns = Math.max(1, Math.floor((inner + ICON_GAP) / (ICON_CARD_MIN_WIDTH + ICON_GAP)));
        if (columns === last) return;
        last = columns;
        dotNetRef.invokeMethodAsync("IconGridColumnsChanged", columns);
    });
    observer.observe(host);
    iconGrids.set(host, observer);
}

export function disconnectIconGridWidth(host) {
    const observer = host && iconGrids.get(host);
    if (!observer) return;
    observer.disconnect();
    iconGrids.delete(host);
}
