namespace FenneRia.Services.Services.Operations;

/// <summary>
/// Searches inside the files of a local folder (a sync's working copy) by reading them directly:
/// a file matches when one of its lines contains the query, ignoring case. That finds text in
/// plain-text formats, not inside compressed documents such as Word or Excel, and needs no
/// operating-system content index.
/// </summary>
public sealed class LocalContentSearch : ILocalContentSearch
{
    public bool HasOsIndex => false;

    public string ProviderName => "File scan";

    /// <summary>Hits in the order the folder is walked; a file that cannot be read is passed over.</summary>
    public async Task<IReadOnlyList<LocalContentHit>> SearchAsync(string folder, string query, int limit, CancellationToken cancellationToken)
    {
        var hits = new List<LocalContentHit>();
        if (limit <= 0 || string.IsNullOrEmpty(query) || !Directory.Exists(folder))
            return hits;

        foreach (var path in ContainedFiles.Enumerate(folder))
        {
            cancellationToken.ThrowIfCancellationRequested();
            try
            {
                await foreach (var line in File.ReadLinesAsync(path, cancellationToken).ConfigureAwait(false))
                {
                    if (line.Contains(query, StringComparison.OrdinalIgnoreCase))
                    {
                        hits.Add(new LocalContentHit(path, ProviderName));
                        break;
                    }
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                continue;
            }

            if (hits.Count >= limit)
                break;
        }

        return hits;
    }
}
