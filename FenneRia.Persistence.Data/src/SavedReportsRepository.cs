/*
 * Stores named report definitions in the SQLite SavedReports table through Dapper, turning each
 * SavedReport into plain columns and back. Measures are written as a JSON array of their enum
 * integer values, the filter as JSON or NULL, and timestamps as round-trip ISO 8601 text. Map
 * reverses all three for rows read by GetAll and GetById. Each method opens its own connection
 * from the factory and disposes it before returning, so calls share no state.
 */
using System.Globalization;
using System.Text.Json;
using Dapper;
using FenneRia.Common.Models.Analytics;
using FenneRia.Common.Models.Insights;

namespace FenneRia.Persistence.Data;

/// <summary>
/// SQLite-backed <see cref="ISavedReportsRepository"/>.
/// </summary>
public class SavedReportsRepository : ISavedReportsRepository
{
    private readonly DbConnectionFactory _db;

    public SavedReportsRepository(DbConnectionFactory db)
    {
        _db = db;
    }

    public List<SavedReport> GetAll()
    {
        using var conn = _db.Open();
        // NOCASE makes "alpha" list before "Beta", although binary order would put the uppercase
        // letter first.
        var rows = conn.Query<RawRow>(@"
            SELECT Id, Name, DimensionRefId, MeasuresJson, FilterJson,
                   CreatedAt, ModifiedAt
              FROM SavedReports
             ORDER BY Name COLLATE NOCASE ASC;").ToList();
        return rows.Select(Map).ToList();
    }

    public SavedReport? GetById(long id)
    {
        using var conn = _db.Open();
        var row = conn.QuerySingleOrDefault<RawRow?>(@"
            SELECT Id, Name, DimensionRefId, MeasuresJson, FilterJson,
                   CreatedAt, ModifiedAt
              FROM SavedReports WHERE Id = @Id;", new { Id = id });
        return row == null ? null : Map(row);
    }

    public long UpsertByName(SavedReport report)
    {
        using var conn = _db.Open();
        // The "o" format keeps the UTC kind in the text, and Map restores it through
        // DateTimeStyles.RoundtripKind.
        var now = DateTime.UtcNow.ToString("o");
        var measuresJson = JsonSerializer.Serialize(report.Measures.Select(m => (int)m).ToArray());
        var filterJson = report.Filter == null ? null : JsonSerializer.Serialize(report.Filter);
        // When the name already exists, only the dimension, measures, filter and ModifiedAt
        // change, while Id and CreatedAt are kept. RETURNING gives back that kept Id, so callers
        // get the same Id after an insert or an update. SQLite accepts this conflict target only
        // when Name has a unique index or constraint.
        return conn.ExecuteScalar<long>(@"
            INSERT INTO SavedReports (Name, DimensionRefId, MeasuresJson, FilterJson, CreatedAt, ModifiedAt)
            VALUES (@Name, @DimensionRefId, @MeasuresJson, @FilterJson, @Now, @Now)
            ON CONFLICT(Name) DO UPDATE SET
                DimensionRefId = excluded.DimensionRefId,
                MeasuresJson = excluded.MeasuresJson,
                FilterJson = excluded.FilterJson,
                ModifiedAt = excluded.ModifiedAt
            RETURNING Id;", new
        {
            report.Name,
            DimensionRefId = (int)report.Dimension,
            MeasuresJson = measuresJson,
            FilterJson = filterJson,
            Now = now
        });
    }

    public void Delete(long id)
    {
        using var conn = _db.Open();
        conn.Execute("DELETE FROM SavedReports WHERE Id = @Id;", new { Id = id });
    }

    private static SavedReport Map(RawRow r)
    {
        // Empty text and a JSON null both give no measures. Each stored int is cast back to
        // AnalyticsMetric without a range check, so [0, 3] yields the metrics whose values are 0
        // and 3.
        var measureInts = string.IsNullOrEmpty(r.MeasuresJson)
            ? Array.Empty<int>()
            : JsonSerializer.Deserialize<int[]>(r.MeasuresJson) ?? Array.Empty<int>();
        var filter = string.IsNullOrEmpty(r.FilterJson)
            ? null
            : JsonSerializer.Deserialize<SavedReportFilter>(r.FilterJson);

        return new SavedReport
        {
            Id = r.Id,
            Name = r.Name,
            Dimension = (AnalyticsGroupType)r.DimensionRefId,
            Measures = measureInts.Select(i => (AnalyticsMetric)i).ToList(),
            Filter = filter,
            CreatedAt = DateTime.Parse(r.CreatedAt, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind),
            ModifiedAt = DateTime.Parse(r.ModifiedAt, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind),
        };
    }

    /// <summary>
    /// Holds the columns as raw ints and strings for Dapper to bind, before Map converts the JSON
    /// and timestamps.
    /// </summary>
    private sealed class RawRow
    {
        public long Id { get; set; }
        public string Name { get; set; } = "";
        public int DimensionRefId { get; set; }
        public string MeasuresJson { get; set; } = "";
        public string? FilterJson { get; set; }
        public string CreatedAt { get; set; } = "";
        public string ModifiedAt { get; set; } = "";
    }
}
