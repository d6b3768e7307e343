/*
 * Persists permission grants per drive in SQLite with Dapper and reads them back as
 * PermissionGrant objects. ReplaceForDrive deletes a drive's existing rows and inserts the new set
 * in one transaction, stamping each row with the scan job id and scan time. QueryByDrive selects
 * one drive's rows ordered by ItemId and converts each through Row.ToGrant. Values that SQLite
 * cannot hold directly are flattened on write and restored on read: Roles as a JSON array,
 * IsSharingLink as 1 or 0, GranteeType as its integer code and the link expiry as round-trip "o"
 * text.
 */
using System.Text.Json;
using Dapper;
using FenneRia.Common.Models.Accessibility;
using Microsoft.Extensions.Logging;

namespace FenneRia.Persistence.Data;

/// <summary>
/// Dapper + SQLite による PermissionGrant 永続化実装。
/// Delta スキャンではドライブ単位で Delete→Insert（全置換）を使用する。
/// </summary>
public sealed class PermissionGrantRepository : IPermissionGrantRepository
{
    private readonly DbConnectionFactory _db;
    private readonly ILogger<PermissionGrantRepository>? _logger;

    public PermissionGrantRepository(DbConnectionFactory db, ILogger<PermissionGrantRepository>? logger = null)
    {
        _db     = db;
        _logger = logger;
    }

    /// <inheritdoc/>
    public void ReplaceForDrive(string driveId, string scanJobId, DateTimeOffset scannedAt,
        IReadOnlyList<PermissionGrant> grants)
    {
        _db.ExecuteWrite(conn =>
        {
            // The delete and all inserts share this transaction, so if any insert throws the
            // commit is never reached and the drive keeps its previous rows; an empty grants list
            // simply clears the drive.
            using var tx = conn.BeginTransaction();

            // 対象ドライブ分を削除
            conn.Execute(
                "DELETE FROM PermissionGrants WHERE DriveId = @DriveId;",
                new { DriveId = driveId },
                tx);

            // 新データを insert
            var scannedStr = scannedAt.ToString("o");
            // Each grant is a separate Execute on the same connection and transaction; driveId,
            // scanJobId and the formatted scan time are identical for every row of the call.
            foreach (var g in grants)
            {
                conn.Execute("""
                    INSERT INTO PermissionGrants
                        (DriveId, ItemId, PermissionId, Roles, GrantedTo, GrantedToEmail, InheritedFrom,
                         IsSharingLink, LinkType, LinkScope, LinkExpirationDateTime, GranteeType, ScanJobId, ScannedAtUtc)
                    VALUES
                        (@DriveId, @ItemId, @PermissionId, @Roles, @GrantedTo, @GrantedToEmail, @InheritedFrom,
                         @IsSharingLink, @LinkType, @LinkScope, @LinkExpirationDateTime, @GranteeType, @ScanJobId, @ScannedAtUtc);
                    """,
                    new
                    {
                        DriveId               = driveId,
                        ItemId                = g.ItemId,
                        PermissionId          = g.PermissionId,
                        Roles                 = JsonSerializer.Serialize(g.Roles),
                        GrantedTo             = g.GrantedTo,
                        GrantedToEmail        = g.GrantedToEmail,
                        InheritedFrom         = g.InheritedFrom,
                        IsSharingLink         = g.IsSharingLink ? 1 : 0,
                        LinkType              = g.LinkType,
                        LinkScope             = g.LinkScope,
                        LinkExpirationDateTime = g.LinkExpirationDateTime?.ToString("o"),
                        GranteeType           = (int)g.GranteeType,
                        ScanJobId             = scanJobId,
                        ScannedAtUtc          = scannedStr,
                    },
                    tx);
            }

            tx.Commit();
        });
    }

    /// <inheritdoc/>
    public IReadOnlyList<PermissionGrant> QueryByDrive(string driveId)
    {
        using var conn = _db.Open();
        // GranteeType is aliased to GranteeTypeCode so the integer column lands on the long
        // property that ToGrant casts to the enum; ScanJobId and ScannedAtUtc are not read back.
        return conn.Query<Row>("""
            SELECT DriveId, ItemId, PermissionId, Roles, GrantedTo, GrantedToEmail, InheritedFrom,
                   IsSharingLink, LinkType, LinkScope, LinkExpirationDateTime, GranteeType AS GranteeTypeCode
              FROM PermissionGrants WHERE DriveId = @DriveId
             ORDER BY ItemId;
            """, new { DriveId = driveId })
            .Select(r => r.ToGrant())
            .ToList();
    }

    // ── Dapper 用 DTO（select 用） ────────────────────────────

    private sealed class Row
    {
        public string DriveId                 { get; set; } = "";
        public string ItemId                  { get; set; } = "";
        public string PermissionId            { get; set; } = "";
        public string Roles                   { get; set; } = "";  // JSON array
        public string? GrantedTo              { get; set; }
        public string? GrantedToEmail         { get; set; }
        public string? InheritedFrom          { get; set; }
        /// <summary>
        /// Holds the stored 1 or 0, returned by SQLite as a 64-bit integer.
        /// </summary>
        public long IsSharingLink             { get; set; }
        public string? LinkType               { get; set; }
        public string? LinkScope              { get; set; }
        public string? LinkExpirationDateTime { get; set; }        // ISO 8601
        /// <summary>
        /// Holds the integer written from (int)g.GranteeType; ToGrant casts it back, so a stored 2
        /// becomes (GranteeType)2.
        /// </summary>
        public long GranteeTypeCode           { get; set; }

        /// <summary>
        /// Roles text that is null, empty or JSON null becomes an empty array; any non-zero
        /// IsSharingLink is true; a non-null expiry is parsed with the invariant culture and
        /// RoundtripKind so the offset written by the "o" format is kept.
        /// </summary>
        public PermissionGrant ToGrant() => new()
        {
            DriveId               = DriveId,
            ItemId                = ItemId,
            PermissionId          = PermissionId,
            Roles                 = string.IsNullOrEmpty(Roles)
                                        ? Array.Empty<string>()
                                        : JsonSerializer.Deserialize<string[]>(Roles) ?? Array.Empty<string>(),
            GrantedTo             = GrantedTo,
            GrantedToEmail        = GrantedToEmail,
            InheritedFrom         = InheritedFrom,
            IsSharingLink         = IsSharingLink != 0,
            LinkType              = LinkType,
            LinkScope             = LinkScope,
            LinkExpirationDateTime = LinkExpirationDateTime is null
                                        ? null
                                        : DateTimeOffset.Parse(
                                            LinkExpirationDateTime,
                                            System.Globalization.CultureInfo.InvariantCulture,
                                            System.Globalization.DateTimeStyles.RoundtripKind),
            GranteeType           = (GranteeType)GranteeTypeCode,
        };
    }
}
