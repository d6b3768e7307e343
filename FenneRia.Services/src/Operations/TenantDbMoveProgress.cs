/*
 * Declares an immutable progress snapshot with tenants and bytes done against their totals, plus a
 * phase string.
 */
namespace FenneRia.Services.Services.Operations;

public record TenantDbMoveProgress(
    int TenantsDone,
    int TenantsTotal,
    long BytesDone,
    long BytesTotal,
    string Phase);
