// Dragging items between the two panes of a split workspace. WorkspaceFilePane calls
// wireWorkspacePane(host, dotNetRef) once and gets an id back for unwireWorkspacePane(id).
// A drag that starts on an item of a pane reports BeginWorkspaceDrag(itemId) to that pane; a drop
// on a pane reports DropOnWorkspacePane(targetItemId) to the pane dropped on, with the id of the
// item under the pointer, or null for the pane's own folder.

const DRAG_TYPE = "application/x-workspace-pane-items";
const bindings = new Map();
let nextBindingId = 0;
let dragSource = null;

function itemElement(host, target) {
    const el = target instanceof Element ? target.closest("[data-workspace-item-id], tr[data-id]") : null;
    return el && host.contains(el) ? el : null;
}

function itemId(el) {
    return el.getAttribute("data-workspace-item-id") ?? el.getAttribute("data-id");
}

function carriesItems(e) {
    return dragSource !== null && Array.from(e.dataTransfer.types || []).includes(DRAG_TYPE);
}

export function wireWorkspacePane(host, dotNetRef) {
    const id = "workspace-pane-" + ++nextBindingId;
    const handlers = {
        // The rows are not draggable by themselves; an item becomes draggable when pressed.
        mousedown: e => {
            const el = e.button === 0 ? itemElement(host, e.target) : null;
            if (el) el.draggable = true;
        },
        dragstart: e => {
            const el = itemElement(host, e.target);
            if (!el) return;
            dragSource = { bindingId: id, itemId: itemId(el) };
            e.dataTransfer.setData(DRAG_TYPE, id);
            e.dataTransfer.effectAllowed = "copyMove";
            dotNetRef.invokeMethodAsync("BeginWorkspaceDrag", dragSource.itemId);
        },
        dragover: e => {
            if (carriesItems(e)) e.preventDefault();
        },
        drop: e => {
            if (!carriesItems(e)) return;
            e.preventDefault();
            const source = dragSource;
            dragSource = null;
            const el = itemElement(host, e.target);
            const target = el ? itemId(el) : null;
            // Dropping an item back on itself, or on its own pane's folder, changes nothing.
            if (source.bindingId === id && (target === null || target === source.itemId)) return;
            dotNetRef.invokeMethodAsync("DropOnWorkspacePane", target);
        },
        dragend: () => {
            dragSource = null;
        }
    };
    for (const [type, handler] of Object.entries(handlers)) host.addEventListener(type, handler);
    bindings.set(id, { host, handlers });
    return id;
}

export function unwireWorkspacePane(id) {
    const binding = bindings.get(id);
    if (!binding) return;
    for (const [type, handler] of Object.entries(binding.handlers)) binding.host.removeEventListener(type, handler);
    bindings.delete(id);
}
