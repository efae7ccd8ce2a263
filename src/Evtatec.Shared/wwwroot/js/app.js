// Applies the chosen theme ("system", "light" or "dark") and the UI language to the document.
export function applyTheme(theme, language) {
    const root = document.documentElement;
    root.dataset.theme = theme;
    root.lang = language;
}
