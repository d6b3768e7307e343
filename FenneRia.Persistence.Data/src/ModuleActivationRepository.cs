/*
 * Reads and writes per-module activation state in the ModuleActivations table through Dapper.
 * Reads open their own connection from the factory, while Upsert writes through its ExecuteWrite
 * path. The private Row class is the column shape that reads map into before it becomes a
 * ModuleActivationState.
 */
using Dapper;
using FenneRia.Common.Models.Modules;

namespace FenneRia.Persistence.Data;

public sealed class ModuleActivationRepository : IModuleActivationRepository
{
    private readonly DbConnectionFactory _db;

    public ModuleActivationRepository(DbConnectionFactory db) => _db = db;

    public IReadOnlyList<ModuleActivationState> GetAll()
    {
        using var conn = _db.Open();
        var rows = conn.Query<Row>("SELECT * FROM ModuleActivations;").ToList();
        return rows.Select(r => r.ToState()).ToList();
    }

    public ModuleActivationState? Get(ModuleId moduleId)
    {
        using var conn = _db.Open();
        // QuerySingleOrDefault gives null when no row matches, and Get returns that null; ModuleId
        // is the upsert's conflict key, so at most one row exists per module.
        var row = conn.QuerySingleOrDefault<Row>(
            "SELECT * FROM ModuleActivations WHERE ModuleId = @ModuleId;",
            new { ModuleId = moduleId.Value });
        return row?.ToState();
    }

    public void Upsert(ModuleActivationState state)
    {
        // One round-trip ISO 8601 timestamp fills both CreatedAt and ModifiedAt on insert; on
        // conflict only ModifiedAt is overwritten, so CreatedAt keeps the first insert's time.
        var nowIso = DateTimeOffset.UtcNow.ToString("o");
        _db.ExecuteWrite(conn => conn.Execute(
            """
            INSERT INTO ModuleActivations
                (ModuleId, IsEnabled, EnabledAtUtc, EnabledBy, ConfigurationJson, CreatedAt, ModifiedAt)
            VALUES
                (@ModuleId, @IsEnabled, @EnabledAtUtc, @EnabledBy, @ConfigurationJson, @Now, @Now)
            ON CONFLICT(ModuleId) DO UPDATE SET
                IsEnabled = excluded.IsEnabled,
                EnabledAtUtc = excluded.EnabledAtUtc,
                EnabledBy = excluded.EnabledBy,
                ConfigurationJson = excluded.ConfigurationJson,
                ModifiedAt = excluded.ModifiedAt;
            """,
            new
            {
                ModuleId = state.ModuleId.Value,
                IsEnabled = state.IsEnabled ? 1 : 0,
                EnabledAtUtc = state.EnabledAtUtc?.ToString("o"),
                state.EnabledBy,
                state.ConfigurationJson,
                Now = nowIso
            }));
    }

    private sealed class Row
    {
        public string ModuleId { get; set; } = "";
        public long IsEnabled { get; set; }
        public string? EnabledAtUtc { get; set; }
        public string? EnabledBy { get; set; }
        public string? ConfigurationJson { get; set; }

        /// <summary>
        /// IsEnabled is written as 1 or 0 and read back as a long, so any nonzero value maps to
        /// true; EnabledAtUtc is parsed from the "o" string Upsert writes, keeping its offset.
        /// </summary>
        public ModuleActivationState ToState() => new()
        {
            ModuleId = new ModuleId(ModuleId),
            IsEnabled = IsEnabled != 0,
            EnabledAtUtc = EnabledAtUtc is null ? null : DateTimeOffset.Parse(EnabledAtUtc),
            EnabledBy = EnabledBy,
            ConfigurationJson = ConfigurationJson
        };
    }
}
