using System;
using System.Collections.Generic;
using System.Text.Json;
using Dapper;
using FenneRia.Common.Models.Protect;

namespace FenneRia.Persistence.Data;

/// <summary>
/// Phase 1.16 — Sqlite-backed CRUD over <c>ExceptionRules</c>. Sibling of
/// <see cref="IRuleRepository"/>; the two coexist for now and unify only when
/// Phase 1.17's apply pipeline grows to evaluate both kinds end-to-end.
/// </summary>
public sealed class ExceptionRuleRepository : IExceptionRuleRepository
{
    /// <summary>Max accepted rule Name length. Mirrors the DLP-rule
    /// repository column cap. Shared across the surface so the editor UI
    /// always has one number to wire the inline counter against.</summary>
    public const int MaxNameLength = 200;

    /// <summary>Max accepted JSON length for rule params. Tighter than the
    /// pre-1.16.6 8 MB free-form bound — a regex pattern, exempt domain
    /// list, or named group ID has no business exceeding a couple of KB. A 8 MB
    /// construction could be pasted via the API to burn CPU at preview time
    /// or bloat <c>ExceptionRules.ParamsJson</c> to hundreds of MB.</summary>
    public const int MaxParamsLength = 8192;   // 8 KB

    private readonly DbConnectionFactory _db;
    public ExceptionRuleRepository(DbConnectionFactory db) { _db = db; }

    public List<ExceptionRule> GetAll()
    {
        using var conn = _db.Open();
        // Id breaks ties between equal SortOrder values.
        return conn.Query<ExceptionRule>(@"SELECT Id, Name, Description, Kind, ParamsJson, Enabled, SortOrder, CreatedAt, UpdatedAt
                FROM ExceptionRules ORDER BY SortOrder, Id").AsList();
    }

    public ExceptionRule? GetById(long id)
    {
        using var conn = _db.Open();
        return conn.QuerySingleOrDefault<ExceptionRule>(@"SELECT Id, Name, Description, Kind, ParamsJson, Enabled, SortOrder, CreatedAt, UpdatedAt
                FROM ExceptionRules WHERE Id = @Id", new { Id = id });
    }

    public long Create(string name, string description, ExceptionRuleKind kind, string paramsJson, bool enabled = true)
    {
        // The name is trimmed before the checks, so a null or whitespace-only name is rejected and
        // the length limit applies to the trimmed text.
        name = (name ?? "").Trim();
        if (string.IsNullOrEmpty(name)) throw new ArgumentException("Rule name is required", nameof(name));
        if (name.Length > MaxNameLength) throw new ArgumentException($"Rule name max {MaxNameLength} chars", nameof(name));
        // Param JSON gets its own bound: a legitimate
        // regex pattern, exempt domain list, or named group ID is
        // well under 8 KB. An unbounded JSON in ParamsJson risks
        // DoS via CPU on the preview evaluator.
        paramsJson ??= "{}";
        // Only the length in UTF-16 chars is checked; the JSON is not parsed here. A null value is
        // stored as {}.
        if (paramsJson.Length > MaxParamsLength)
            throw new ArgumentException($"Params JSON max {MaxParamsLength} chars", nameof(paramsJson));
        // One UTC round-trip timestamp serves both CreatedAt and UpdatedAt, so a new row shows
        // them equal.
        var now = DateTime.UtcNow.ToString("o");
        return _db.ExecuteWrite(conn =>
        {
            // New rules go last, one past the current highest SortOrder, so a max of 4 gives 5. An
            // empty table gives MAX = NULL, so COALESCE yields -1 + 1 = 0.
            var sortOrder = conn.ExecuteScalar<int>("SELECT COALESCE(MAX(SortOrder), -1) + 1 FROM ExceptionRules");
            // last_insert_rowid() is per connection, so the SELECT must run on the same connection
            // as the INSERT to return this row's Id.
            return conn.ExecuteScalar<long>(@"
                INSERT INTO ExceptionRules (Name, Description, Kind, ParamsJson, Enabled, SortOrder, CreatedAt, UpdatedAt)
                VALUES (@Name, @Description, @Kind, @ParamsJson, @Enabled, @SortOrder, @CreatedAt, @UpdatedAt);
                SELECT last_insert_rowid();",
                new { Name = name, Description = description ?? "", Kind = kind.ToString(),
                      ParamsJson = paramsJson, Enabled = enabled ? 1 : 0, SortOrder = sortOrder,
                      CreatedAt = now, UpdatedAt = now });
        });
    }

    public bool Update(long id, string name, string description, ExceptionRuleKind kind, string paramsJson, bool enabled)
    {
        name = (name ?? "").Trim();
        if (string.IsNullOrEmpty(name)) throw new ArgumentException("Rule name is required", nameof(name));
        if (name.Length > MaxNameLength) throw new ArgumentException($"Rule name max {MaxNameLength} chars", nameof(name));
        paramsJson ??= "{}";
        if (paramsJson.Length > MaxParamsLength)
            throw new ArgumentException($"Params JSON max {MaxParamsLength} chars", nameof(paramsJson));
        var now = DateTime.UtcNow.ToString("o");
        // SortOrder and CreatedAt are left as they are; only UpdatedAt moves.
        var rows = _db.ExecuteWrite(conn => conn.Execute(@"
            UPDATE ExceptionRules
               SET Name=@Name, Description=@Description, Kind=@Kind, ParamsJson=@ParamsJson,
                   Enabled=@Enabled, UpdatedAt=@UpdatedAt
             WHERE Id=@Id",
            new { Id = id, Name = name, Description = description ?? "", Kind = kind.ToString(),
                  ParamsJson = paramsJson, Enabled = enabled ? 1 : 0, UpdatedAt = now }));
        // False when no row has this id.
        return rows > 0;
    }

    public bool Delete(long id)
    {
        var rows = _db.ExecuteWrite(conn => conn.Execute(
            "DELETE FROM ExceptionRules WHERE Id=@Id", new { Id = id }));
        return rows > 0;
    }
}
