using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using FenneRia.Services.Services.Licensing;

namespace FenneRia.Services.Services;

/// <summary>
/// Runs once at startup to migrate an existing plaintext
/// Graph:ServiceAccountPassword value in appsettings.json to the dpapi:-encrypted
/// format. Only writes to disk if the value is plaintext — already-encrypted
/// values and empty values are left untouched.
///
/// Comments in appsettings.json are tolerated when reading
/// (uses System.Text.Json.Nodes DOM with a tolerant reader).
/// </summary>
internal sealed class ServiceAccountPasswordMigration : IHostedService
{
    private readonly ILogger<ServiceAccountPasswordMigration> _logger;

    public ServiceAccountPasswordMigration(ILogger<ServiceAccountPasswordMigration> logger)
    {
        _logger = logger;
    }

    public Task StartAsync(CancellationToken cancellationToken)
    {
        try
        {
            var configPath = Path.Combine(AppContext.BaseDirectory, "appsettings.json");
            MigrateConfigFile(configPath);
        }
        catch (Exception ex)
        {
            // A failed migration is logged and startup continues; the password stays in whatever
            // form it had.
            _logger.LogWarning(ex, "Failed to migrate ServiceAccountPassword encryption in appsettings.json");
        }
        return Task.CompletedTask;
    }

    public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;

    /// <summary>
    /// Walks appsettings.json looking for a Graph:ServiceAccountPassword
    /// value. If that value is plaintext (doesn't start with "dpapi:"), the
    /// method encrypts it and rewrites the file in place, indented.
    /// </summary>
    internal void MigrateConfigFile(string configPath)
    {
        if (!File.Exists(configPath)) return;

        var json = File.ReadAllText(configPath);

        // Tolerant reader: System.Text.Json is strict about comments by default.
        var docOptions = new JsonDocumentOptions
        {
            CommentHandling = JsonCommentHandling.Skip,
        };

        // A root that is not an object, such as an array, makes the cast produce null, and the
        // method exits without writing.
        var root = JsonNode.Parse(json, documentOptions: docOptions) as JsonObject;
        if (root is null) return;

        var graphSection = root["Graph"] as JsonObject;
        if (graphSection is null) return;

        var passwordNode = graphSection["ServiceAccountPassword"];
        if (passwordNode is null) return;

        // GetValue throws when the node is not a string, for example a number; StartAsync catches
        // that as a failed migration.
        var currentValue = passwordNode.GetValue<string?>();
        if (string.IsNullOrEmpty(currentValue)) return;

        // Already encrypted — nothing to migrate.
        if (currentValue.StartsWith("dpapi:", StringComparison.Ordinal))
            return;

        // Encrypt the plaintext value
        var encrypted = SecretProtection.Protect(currentValue);
        // Protect can return the plaintext unchanged; writing that back would only reformat the
        // file, so the method returns instead.
        if (encrypted is null || encrypted == currentValue)
        {
            // Encryption failed or returned the plaintext (non-Windows) — leave as-is
            return;
        }

        // Replace the value in the DOM
        graphSection["ServiceAccountPassword"] = encrypted;

        // Write back indented.
        var writeOptions = new JsonSerializerOptions { WriteIndented = true };
        // Re-serialising drops any comments the tolerant reader skipped, and the file is
        // overwritten in place.
        File.WriteAllText(configPath, root.ToJsonString(writeOptions));

        _logger.LogInformation(
            "Migrated ServiceAccountPassword in appsettings.json from plaintext to encrypted storage");
    }
}
