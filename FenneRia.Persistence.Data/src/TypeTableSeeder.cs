/*
 * Fills lookup tables that mirror enums with one row per enum member, keyed by the member's
 * integer value, so rows that store those values resolve. SeedTypeTables walks a fixed list of
 * enum and table pairs on the given connection, and SeedEnum writes each member of one enum.
 */
using Dapper;
using Microsoft.Data.Sqlite;
using FenneRia.Common.Models.Accessibility;
using FenneRia.Common.Models.Analytics;
using FenneRia.Common.Models.Protect;
using FenneRia.Models;

namespace FenneRia.Persistence.Data;

/// <summary>
/// Seeds type tables from C# enums so foreign keys resolve. Idempotent via INSERT OR IGNORE.
/// </summary>
public static class TypeTableSeeder
{
    /// <summary>
    /// Opens no transaction of its own, so each insert stands on its own.
    /// </summary>
    public static void SeedTypeTables(SqliteConnection conn)
    {
        SeedEnum<JobType>(conn, "JobTypeRef");
        SeedEnum<JobStatus>(conn, "JobStatusRef");
        SeedEnum<IndexState>(conn, "IndexStateRef");
        SeedEnum<IssueSeverity>(conn, "IssueSeverityRef");
        SeedEnum<ScoreDimension>(conn, "ScoreDimensionRef");
        SeedEnum<ScoreTier>(conn, "ScoreTierRef");
        SeedEnum<OperationType>(conn, "OperationTypeRef");
        SeedEnum<TermsEvent>(conn, "TermsEventRef");
        SeedEnum<ScanDepth>(conn, "ScanDepthRef");
        SeedEnum<SettingCategory>(conn, "SettingCategoryRef");
        SeedEnum<JobFailureReason>(conn, "JobFailureReasonRef");
        SeedEnum<JobDetailItemStatus>(conn, "JobDetailItemStatusRef");
        SeedEnum<AnalyticsGroupType>(conn, "AnalyticsGroupTypeRef");
        SeedEnum<AnalyticsMetric>(conn, "AnalyticsMetricRef");
        SeedEnum<AnalyticsAggregateType>(conn, "AnalyticsAggregateTypeRef");
        SeedEnum<LinkScope>(conn, "LinkScopeRef");
        SeedEnum<PermissionRole>(conn, "PermissionRoleRef");
        SeedEnum<GranteeType>(conn, "GranteeTypeRef");
        SeedEnum<EvidenceReliability>(conn, "EvidenceReliabilityRef");
        SeedEnum<RemediationSupport>(conn, "RemediationSupportRef");
        SeedEnum<FindingSeverity>(conn, "FindingSeverityRef");
        SeedEnum<FindingStatus>(conn, "FindingStatusRef");
        SeedEnum<FindingAuditEventType>(conn, "FindingAuditEventTypeRef");
    }

    private static void SeedEnum<T>(SqliteConnection conn, string tableName) where T : struct, System.Enum
    {
        // Every row written for one enum shares this timestamp.
        var timestamp = DateTime.UtcNow.ToString("o");
        foreach (var value in System.Enum.GetValues<T>())
        {
            // Members that share a numeric value map to the same Id, so only the first one
            // inserted is kept.
            var id = Convert.ToInt32(value);
            var name = value.ToString();
            // The tag joins the upper-cased enum name and member name, so a member Done of
            // JobStatus would give JOBSTATUS.DONE.
            var tag = typeof(T).Name.ToUpperInvariant() + "." + name.ToUpperInvariant();

            // The table name is interpolated, not parameterized, so it must be one of the names
            // passed above. A row whose Id already exists is left unchanged, so a renamed member
            // keeps its old Name and Tag.
            conn.Execute($"""
                INSERT OR IGNORE INTO {tableName} (Id, Name, Tag, CreatedAt, ModifiedAt)
                VALUES (@Id, @Name, @Tag, @CreatedAt, @ModifiedAt)
                """, new { Id = id, Name = name, Tag = tag, CreatedAt = timestamp, ModifiedAt = timestamp });
        }
    }
}
