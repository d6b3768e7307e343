/*
 * Holds an authentication outcome: a success flag, the mode, and optional name, email and message.
 */
namespace FenneRia.Services.Services.Auth;

/// <summary>
/// Message defaults to null when callers omit it.
/// </summary>
public record SilentAuthResult(
    bool Authenticated,
    AuthMode Mode,
    string? DisplayName,
    string? Email,
    string? Message = null);
