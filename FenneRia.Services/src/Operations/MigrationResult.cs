namespace FenneRia.Services.Services.Operations;

/// <summary>A finished move of the tenant database folder: where from, where to, how much.</summary>
public sealed record MigrationResult(string SourcePath, string DestinationPath, int TenantsMoved, long BytesMoved);
