using System;

namespace FenneRia.Models;

/// <summary>
/// Audit stamp written when a user acknowledges the tenant-switch guardrail modal
/// and chooses to proceed with the unload.
/// </summary>
public sealed record TenantDataGuardrailAcknowledgement(
    string UserId,
    string? UserEmail,
    string? UserDisplayName,
    string ActiveTenantId,
    string? AppVersion,
    DateTimeOffset AcknowledgedAtUtc,
    int AcknowledgementVersion = 1);
