// Colour theme: app.css reads the data-theme attribute of <html>.
// Called by MainLayout (startup) and the Settings page with the resolved theme name.
export function applyTheme(theme) {
    document.documentElement.dataset.theme = theme || "dark";
}
