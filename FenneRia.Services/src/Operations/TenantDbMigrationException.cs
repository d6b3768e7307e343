/*
 * Exception that carries a failed tenant's id alongside its message, and can wrap the underlying
 * exception as its inner cause.
 */
using System;

namespace FenneRia.Services.Services.Operations;

public sealed class TenantDbMigrationException : Exception
{
    /// <summary>
    /// Both constructors store this exactly as passed, with no check for null or empty.
    /// </summary>
    public string FailedTenantId { get; }
    public TenantDbMigrationException(string message, string failedTenantId) : base(message)
    {
        FailedTenantId = failedTenantId;
    }

    public TenantDbMigrationException(string message, string failedTenantId, Exception inner) : base(message, inner)
    {
        FailedTenantId = failedTenantId;
    }
}
