using System.Collections.Generic;

namespace FenneRia.Services.Services;

/// <summary>
/// Tiny immutable record describing a single keyboard shortcut.
/// </summary>
/// <param name="Id">Stable identifier of the shortcut.</param>
/// <param name="Combo">Canonical chord string ("Ctrl+Alt+Shift+N").</param>
/// <param name="Label">Human-readable name shown in the help-page table.</param>
/// <param name="Section">Section heading the shortcut is grouped under.</param>
public sealed record ShortcutDefinition(string Id, string Combo, string Label, string Section);

/// <summary>
/// A grouped collection of <see cref="ShortcutDefinition"/> rows.
/// </summary>
/// <param name="Title">Heading shown above the table (e.g. "Playbook" / "Shared controls").</param>
/// <param name="Rows">Ordered shortcut rows that belong to this section.</param>
public sealed record ShortcutSection(string Title, IReadOnlyList<ShortcutDefinition> Rows);
