/*
 * Stores cleanup rules as rows of a SQLite table using Dapper. Reads open their own connection
 * from the factory, and every write goes through ExecuteWrite. Create and Update share the same
 * validation. Enum values are stored as their member names, flags as 1 or 0, and timestamps as
 * round-trip UTC strings. SortOrder sets list order: Create appends, ReorderRules renumbers, and
 * GetAll sorts by it.
 */
using System;
using System.Collections.Generic;
using Dapper;
using FenneRia.Models;

namespace FenneRia.Persistence.Data
{
    public class CleanupRulesRepository : ICleanupRulesRepository
    {
        /// <summary>
        /// Checked against the trimmed name.
        /// </summary>
        public const int MaxNameLength = 200;
        /// <summary>
        /// Counts characters only; the text is never parsed as JSON.
        /// </summary>
        public const int MaxParamsLength = 8192;

        private readonly DbConnectionFactory _db;

        public CleanupRulesRepository(DbConnectionFactory db)
        {
            _db = db;
        }

        public List<CleanupRule> GetAll()
        {
            using var conn = _db.Open();
            // Id breaks ties when several rows share a SortOrder.
            return conn.Query<CleanupRule>(
              @"SELECT Id, Name, Kind, ParamsJson, Action, Enabled, SortOrder, CreatedAt, UpdatedAt
              FROM CleanupRules
              ORDER BY SortOrder, Id").AsList();
        }

        public CleanupRule? GetById(long id)
        {
            using var conn = _db.Open();
            // Returns null when no row has the id.
            return conn.QuerySingleOrDefault<CleanupRule>(
              @"SELECT Id, Name, Kind, ParamsJson, Action, Enabled, SortOrder, CreatedAt, UpdatedAt
              FROM CleanupRules WHERE Id = @Id",
              new { Id = id });
        }

        public long Create(string name, CleanupRuleKind kind, string paramsJson,
          CleanupRuleAction action = CleanupRuleAction.RenameFile, bool enabled = true)
        {
            // A null or whitespace-only name becomes empty and is rejected, so "  Temp  " is
            // stored as "Temp".
            name = (name ?? "").Trim();
            if (string.IsNullOrEmpty(name)) throw new ArgumentException("Rule name is required", nameof(name));
            if (name.Length > MaxNameLength) throw new ArgumentException($"Rule name max {MaxNameLength} chars", nameof(name));
            paramsJson = paramsJson ?? "{}";
            if (paramsJson.Length > MaxParamsLength) throw new ArgumentException($"Params JSON max {MaxParamsLength} chars", nameof(paramsJson));

            // CreatedAt and UpdatedAt get the same value.
            var now = DateTime.UtcNow.ToString("o");
            return _db.ExecuteWrite(conn =>
            {
                // On an empty table this gives -1 + 1 = 0; with a maximum of 4 it gives 5, so new
                // rules go last.
                int nextSort = conn.ExecuteScalar<int>(
                  "SELECT COALESCE(MAX(SortOrder), -1) + 1 FROM CleanupRules");
                // last_insert_rowid reads the id from this connection, so the insert and the
                // select must share conn.
                return conn.ExecuteScalar<long>(@"
                INSERT INTO CleanupRules (Name, Kind, ParamsJson, Action, Enabled, SortOrder, CreatedAt, UpdatedAt)
                VALUES (@Name, @Kind, @ParamsJson, @Action, @Enabled, @SortOrder, @CreatedAt, @UpdatedAt);
                SELECT last_insert_rowid();",
                  new
                  {
                      Name = name,
                      Kind = kind.ToString(),
                      ParamsJson = paramsJson,
                      Action = action.ToString(),
                      Enabled = enabled ? 1 : 0,
                      SortOrder = nextSort,
                      CreatedAt = now,
                      UpdatedAt = now
                  });
            });
        }

        /// <summary>
        /// Leaves SortOrder and CreatedAt alone, and returns false when no row has the id.
        /// </summary>
        public bool Update(long id, string name, CleanupRuleKind kind, string paramsJson,
          CleanupRuleAction action, bool enabled)
        {
            name = (name ?? "").Trim();
            if (string.IsNullOrEmpty(name)) throw new ArgumentException("Rule name is required", nameof(name));
            if (name.Length > MaxNameLength) throw new ArgumentException($"Rule name max {MaxNameLength} chars", nameof(name));
            paramsJson = paramsJson ?? "{}";
            if (paramsJson.Length > MaxParamsLength) throw new ArgumentException($"Params JSON max {MaxParamsLength} chars", nameof(paramsJson));

            var now = DateTime.UtcNow.ToString("o");
            return _db.ExecuteWrite(conn => conn.Execute(@"
            UPDATE CleanupRules
            SET Name = @Name, Kind = @Kind, ParamsJson = @ParamsJson,
                Action = @Action, Enabled = @Enabled, UpdatedAt = @UpdatedAt
            WHERE Id = @Id",
              new
              {
                  Id = id,
                  Name = name,
                  Kind = kind.ToString(),
                  ParamsJson = paramsJson,
                  Action = action.ToString(),
                  Enabled = enabled ? 1 : 0,
                  UpdatedAt = now
              })) > 0;
        }

        /// <summary>
        /// Other rows keep their SortOrder, so gaps can appear. GetAll still orders correctly.
        /// </summary>
        public bool Delete(long id)
        {
            return _db.ExecuteWrite(conn => conn.Execute(
              "DELETE FROM CleanupRules WHERE Id = @Id", new { Id = id })) > 0;
        }

        /// <summary>
        /// Each id's SortOrder becomes its index in the list, for example [7, 3] gives 7→0 and 3→1.
        /// Ids left out keep their old values and may tie with the new ones. Unknown ids change
        /// nothing.
        /// </summary>
        public void ReorderRules(IReadOnlyList<long> orderedIds)
        {
            if (orderedIds == null || orderedIds.Count == 0) return;
            var now = DateTime.UtcNow.ToString("o");
            _db.ExecuteWrite(conn =>
            {
                // Every update passes tx so all of them commit together. If one throws before
                // Commit, the transaction is disposed uncommitted.
                using var tx = conn.BeginTransaction();
                for (int i = 0; i < orderedIds.Count; i++)
                {
                    conn.Execute(
                      "UPDATE CleanupRules SET SortOrder = @SortOrder, UpdatedAt = @UpdatedAt WHERE Id = @Id",
                      new { Id = orderedIds[i], SortOrder = i, UpdatedAt = now }, tx);
                }
                tx.Commit();
            });
        }

        /// <summary>
        /// Changes only Enabled and UpdatedAt, and returns false for an unknown id.
        /// </summary>
        public bool SetEnabled(long id, bool enabled)
        {
            var now = DateTime.UtcNow.ToString("o");
            return _db.ExecuteWrite(conn => conn.Execute(
              "UPDATE CleanupRules SET Enabled = @Enabled, UpdatedAt = @UpdatedAt WHERE Id = @Id",
              new { Id = id, Enabled = enabled ? 1 : 0, UpdatedAt = now })) > 0;
        }
    }
}
