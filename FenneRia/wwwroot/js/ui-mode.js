// UI mode ("basic" | "advanced"), kept as the data-ui-mode attribute of <html>.
// Called by MainLayout at startup with the persisted mode.
export function applyUiMode(mode) {
    document.documentElement.dataset.uiMode = mode || "basic";
}
