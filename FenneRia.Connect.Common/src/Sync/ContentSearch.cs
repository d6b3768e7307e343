using System.Collections.Generic;

namespace FenneRia.Connect.Common.Sync;

/// <summary>Request body for content search (Phase 7.2).</summary>
public sealed record SearchContentRequest
{
    /// <summary>Human-readable query (file name tokens, extension filters, etc.).</summary>
    public required string Query { get; init; }

    /// <summary>Workspace caps are clamped server-side.</summary>
    public ContentSearchScope Scope { get; init; } = ContentSearchScope.Local;

    /// <summary>Required for <see cref="ContentSearchScope.PerSync"/>; must refer to a visible sync.</summary>
    public string? SyncId { get; init; }

    /// <summary>Hard cap on returned hits (Connect enforces its own ceiling).</summary>
    public int Limit { get; init; } = 25;
}

/// <summary>One ranked content row.</summary>
public sealed record ContentMatch(
    string? Id,
    string Name,
    string RelativePath,
    string Provider,
    string? WebUrl);

/// <summary>Response wrapper for content search.</summary>
public sealed record SearchContentResponse(
    IReadOnlyList<ContentMatch> Matches,
    ContentSearchScope Scope,
    string Coverage);
