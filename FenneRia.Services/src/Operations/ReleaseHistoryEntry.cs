namespace FenneRia.Services.Services.Operations;

/// <summary>One published release for the release-history view.</summary>
public sealed record ReleaseHistoryEntry(
    string Version,
    string? Name = null,
    DateTimeOffset? PublishedAt = null,
    string? NotesMarkdown = null,
    string? HtmlUrl = null);
