// Global keyboard shortcuts. KeyboardShortcutsListener calls installShortcuts(dotNetRef,
// [{ id, combo }]) with combos such as "Ctrl+Alt+Shift+N" (modifiers, then the key); a key press
// that matches one is reported to its [JSInvokable] DispatchFromJs(id). clearDotnetRef() stops
// the reports before the .NET reference is disposed.

const MODIFIER_ORDER = ["ctrl", "alt", "shift"];
const MODIFIER_NAMES = { ctrl: "ctrl", control: "ctrl", cmd: "ctrl", command: "ctrl", meta: "ctrl", mod: "ctrl", alt: "alt", option: "alt", shift: "shift" };
const KEY_NAMES = { esc: "escape", del: "delete", " ": "space", spacebar: "space", left: "arrowleft", right: "arrowright", up: "arrowup", down: "arrowdown" };

let dotNetRef = null;
let byChord = new Map();
let listening = false;

function chord(modifiers, key) {
    return MODIFIER_ORDER.filter(m => modifiers.has(m)).concat(key).join("+");
}

function parseCombo(combo) {
    const parts = String(combo).split("+").map(p => p.trim().toLowerCase()).filter(p => p.length > 0);
    if (parts.length === 0) return null;
    const key = parts.pop();
    const modifiers = new Set(parts.map(p => MODIFIER_NAMES[p] || p));
    return chord(modifiers, KEY_NAMES[key] || key);
}

function eventKey(e) {
    // Letters and digits come from the physical key, so Shift or Alt do not change them.
    if (/^Key[A-Z]$/.test(e.code)) return e.code.slice(3).toLowerCase();
    if (/^Digit[0-9]$/.test(e.code)) return e.code.slice(5);
    // WebKitGTK reports Ctrl+Shift+Tab as key "Unidentified"; the physical key still names it.
    const key = (e.key && e.key !== "Unidentified" ? e.key : e.code || "").toLowerCase();
    return KEY_NAMES[key] || key;
}

function isEditable(el) {
    return !!el && (el.isContentEditable || /^(INPUT|TEXTAREA|SELECT)$/.test(el.tagName));
}

function onKeyDown(e) {
    if (!dotNetRef || e.isComposing) return;
    const modifiers = new Set();
    if (e.ctrlKey || e.metaKey) modifiers.add("ctrl");
    if (e.altKey) modifiers.add("alt");
    if (e.shiftKey) modifiers.add("shift");
    // Plain keys (Delete, F2, Escape, letters) stay with a text field that has the focus.
    if (isEditable(e.target) && !modifiers.has("ctrl") && !modifiers.has("alt")) return;
    const id = byChord.get(chord(modifiers, eventKey(e)));
    if (id === undefined) return;
    e.preventDefault();
    // A chord with Ctrl or Alt belongs to the shortcut alone: the focused grid must not also take
    // Alt+Enter as Enter (open the item).
    if (modifiers.has("ctrl") || modifiers.has("alt")) e.stopPropagation();
    dotNetRef.invokeMethodAsync("DispatchFromJs", id);
}

export function installShortcuts(ref, combos) {
    dotNetRef = ref;
    byChord = new Map();
    for (const { id, combo } of combos || []) {
        const key = parseCombo(combo);
        if (key !== null && !byChord.has(key)) byChord.set(key, id);
    }
    if (!listening) {
        // Capture phase, so a shortcut is seen before the page's own key handlers.
        window.addEventListener("keydown", onKeyDown, true);
        listening = true;
    }
}

export function clearDotnetRef() {
    dotNetRef = null;
}
