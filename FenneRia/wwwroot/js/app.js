// Globals the components call by name through IJSRuntime (loaded by index.html).

// DataGrid: the "select all" checkbox shows a partial selection.
window.FenneRia = window.FenneRia || {};
window.FenneRia.setIndeterminate = function (element, indeterminate) {
    if (element) element.indeterminate = !!indeterminate;
};

// DataGrid: files dropped from the desktop onto the grid. init(hostId, dotNetRef) listens on the
// element with that id and reports each drop to the grid's [JSInvokable] OnFilesDropped(sessionId,
// files), where a file is { name, size, relativePath, type } and a dropped folder is walked.
// One grid listens at a time; dispose() stops it.
window.fileDrop = (function () {
    let current = null;

    function carriesFiles(e) {
        return e.dataTransfer && Array.from(e.dataTransfer.types || []).includes("Files");
    }

    function readEntries(reader) {
        return new Promise((resolve, reject) => reader.readEntries(resolve, reject));
    }

    async function walk(entry, out) {
        if (entry.isFile) {
            const file = await new Promise((resolve, reject) => entry.file(resolve, reject));
            out.push({
                name: file.name,
                size: file.size,
                relativePath: entry.fullPath.replace(/^\/+/, ""),
                type: file.type || ""
            });
        } else if (entry.isDirectory) {
            const reader = entry.createReader();
            // readEntries hands back the folder in batches until it returns an empty one.
            for (let batch = await readEntries(reader); batch.length > 0; batch = await readEntries(reader)) {
                for (const child of batch) await walk(child, out);
            }
        }
    }

    function newSessionId() {
        return window.crypto && crypto.randomUUID
            ? crypto.randomUUID()
            : Date.now().toString(36) + Math.random().toString(36).slice(2);
    }

    function init(hostId, dotNetRef) {
        dispose();
        const host = document.getElementById(hostId);
        if (!host) return;
        const onDragOver = e => {
            if (!carriesFiles(e)) return;
            e.preventDefault();
            e.dataTransfer.dropEffect = "copy";
        };
        const onDrop = async e => {
            if (!carriesFiles(e)) return;
            e.preventDefault();
            // The entries must be taken while the event is being dispatched.
            const items = Array.from(e.dataTransfer.items || []);
            const entries = items.map(i => i.webkitGetAsEntry && i.webkitGetAsEntry()).filter(Boolean);
            const files = [];
            if (entries.length > 0) {
                for (const entry of entries) await walk(entry, files);
            } else {
                for (const f of Array.from(e.dataTransfer.files || [])) {
                    files.push({ name: f.name, size: f.size, relativePath: f.name, type: f.type || "" });
                }
            }
            if (files.length > 0) await dotNetRef.invokeMethodAsync("OnFilesDropped", newSessionId(), files);
        };
        host.addEventListener("dragover", onDragOver);
        host.addEventListener("drop", onDrop);
        current = { host, onDragOver, onDrop };
    }

    function dispose() {
        if (!current) return;
        current.host.removeEventListener("dragover", current.onDragOver);
        current.host.removeEventListener("drop", current.onDrop);
        current = null;
    }

    return { init, dispose };
})();

// Grids and trees: a key that the focused host's handler takes has its browser default (such as
// scrolling) prevented as it is pressed. The host lists those keys in data-prevent-keys, split by
// "|", a chord as "Ctrl+<key>"; any other key, such as Tab, keeps its default.
document.addEventListener("keydown", e => {
    const keys = e.target instanceof Element ? e.target.closest("[data-prevent-keys]")?.dataset.preventKeys.split("|") : null;
    if (keys && (keys.includes(e.key) || ((e.ctrlKey || e.metaKey) && keys.includes("Ctrl+" + e.key)))) e.preventDefault();
});
