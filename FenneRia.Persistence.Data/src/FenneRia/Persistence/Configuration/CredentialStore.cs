/*
 * Stores one service-account credential record in a per-user OS store, and reads or removes it
 * again. Each public method turns the record into JSON or parses it back, then picks a backend by
 * OS. macOS uses the Keychain through the security command-line tool. Windows uses a
 * DPAPI-protected file under the app's data root. Every other OS uses an AES-GCM encrypted file in
 * a hidden folder in the user's home. All three public methods catch every exception and only log
 * it, so a failed save or clear is invisible to the caller, and a failed load looks the same as no
 * stored credentials.
 */
using System.Text;
using System.Text.Json;
using FenneRia.Common;
using Microsoft.Extensions.Logging;
using FenneRia.Persistence.Configuration;

namespace FenneRia.Persistence.Configuration
{
    public class CredentialStore : ICredentialStore
    {
        /// <summary>
        /// Used as the Keychain service name on macOS; the file backends build their paths without
        /// it.
        /// </summary>
        private static string ServiceName => FenneRia.Common.AppIdentity.AppName;
        private readonly ILogger<CredentialStore> _logger;

        public CredentialStore(ILogger<CredentialStore> logger)
        {
            _logger = logger;
        }

        /// <summary>
        /// Replaces whatever was stored before: the Keychain entry is deleted and added again, and
        /// the files are rewritten whole. Exceptions from serialization or the backend are logged
        /// as warnings and not rethrown.
        /// </summary>
        public void SaveServiceAccountCredentials(ServiceAccountCredentials creds)
        {
            try
            {
                // All five strings, secrets included, go into one JSON document, so each backend
                // holds a single item rather than one per field.
                string json = JsonSerializer.Serialize(creds);

                if (OperatingSystem.IsMacOS())
                {
                    MacKeychain.Save(ServiceName, "ServiceAccount", json);
                }
                else if (OperatingSystem.IsWindows())
                {
                    DpapiFile.Save(GetWindowsCredPath(), json);
                }
                else
                {
                    DpapiFile.Save(GetLinuxCredPath(), json);
                }

                _logger.LogInformation("Service account credentials saved to OS credential store");
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to save service account credentials to OS credential store");
            }
        }

        /// <summary>
        /// Returns null when nothing is stored or the stored value is empty, and also when any
        /// exception occurs while reading, decrypting or parsing. A stored JSON literal null also
        /// comes back as null.
        /// </summary>
        public ServiceAccountCredentials? TryGetServiceAccountCredentials()
        {
            try
            {
                string? json = null;

                if (OperatingSystem.IsMacOS())
                {
                    json = MacKeychain.Load(ServiceName, "ServiceAccount");
                }
                else if (OperatingSystem.IsWindows())
                {
                    json = DpapiFile.Load(GetWindowsCredPath());
                }
                else
                {
                    json = DpapiFile.Load(GetLinuxCredPath());
                }

                if (string.IsNullOrEmpty(json))
                {
                    return null;
                }

                return JsonSerializer.Deserialize<ServiceAccountCredentials>(json);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to load service account credentials from OS credential store");
                return null;
            }
        }

        /// <summary>
        /// Clearing credentials that were never saved is not an error. The file branches check for
        /// the file first, and the Keychain delete ignores its own failures, so the success message
        /// is logged either way.
        /// </summary>
        public void ClearServiceAccountCredentials()
        {
            try
            {
                if (OperatingSystem.IsMacOS())
                {
                    MacKeychain.Delete(ServiceName, "ServiceAccount");
                }
                else if (OperatingSystem.IsWindows())
                {
                    string path = GetWindowsCredPath();
                    if (File.Exists(path))
                    {
                        File.Delete(path);
                    }
                }
                else
                {
                    string path = GetLinuxCredPath();
                    if (File.Exists(path))
                    {
                        File.Delete(path);
                    }
                }

                _logger.LogInformation("Service account credentials cleared from OS credential store");
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to clear service account credentials from OS credential store");
            }
        }

        // ── Platform-specific storage ─────────────────────────────

        private static string GetWindowsCredPath()
        {
            // Creates the data root on every call, loads and clears included, so the later file
            // write cannot fail because the folder is missing.
            string dir = AppIdentity.DataRoot;
            Directory.CreateDirectory(dir);
            return Path.Combine(dir, "service_account.dat");
        }

        private static string GetLinuxCredPath()
        {
            // Builds a hidden folder in the user's home from the lower-cased app name, so an app
            // name of Foo would give ~/.foo/service_account.dat.
            string base_ = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                "." + AppIdentity.AppName.ToLowerInvariant());
            Directory.CreateDirectory(base_);
            return Path.Combine(base_, "service_account.dat");
        }

        /// <summary>
        /// Serialized with System.Text.Json default settings, so the JSON keys are exactly these
        /// property names. Renaming a property would make that field come back null when an older
        /// stored record is read.
        /// </summary>
        public record ServiceAccountCredentials(
            string TenantId,
            string ClientId,
            string ClientSecret,
            string ServiceAccountUsername,
            string ServiceAccountPassword);

        // ══════════════════════════════════════════════════════════
        //  macOS — Keychain via `security` CLI
        // ══════════════════════════════════════════════════════════

        private static class MacKeychain
        {
            public static void Save(string service, string account, string password)
            {
                // Delete existing entry first
                Delete(service, account);

                // The command, secret included, is written to the security tool's standard input
                // in interactive mode, so it never appears in process arguments.
                string[] command = ["add-generic-password", "-s", service, "-a", account, "-w", password, "-U"];
                // Each argument is wrapped in double quotes, with backslashes and quotes escaped,
                // so the tool reads it as one argument: a value a"b is written as "a\"b". The -U
                // flag lets the add update an item that still exists.
                RunSecurity(["-i"], string.Join(' ', command.Select(arg => "\"" + arg.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"")));
            }

            /// <summary>
            /// The -w option makes the tool print only the stored secret plus a trailing newline,
            /// which Trim removes. A failed lookup exits non-zero, RunSecurity turns that into an
            /// exception, and this method catches it and returns null.
            /// </summary>
            public static string? Load(string service, string account)
            {
                try
                {
                    string result = RunSecurity(new[]
                    {
                        "find-generic-password",
                        "-s", service,
                        "-a", account,
                        "-w"
                    });

                    return string.IsNullOrWhiteSpace(result) ? null : result.Trim();
                }
                catch
                {
                    return null;
                }
            }

            public static void Delete(string service, string account)
            {
                try
                {
                    RunSecurity(new[]
                    {
                        "delete-generic-password",
                        "-s", service,
                        "-a", account
                    });
                }
                catch
                {
                    // Entry may not exist — ignore
                }
            }

            /// <summary>
            /// Passes the arguments one by one through ArgumentList, so no shell quoting is
            /// involved, and returns the tool's standard output. A non-zero exit code becomes an
            /// InvalidOperationException that carries the standard error text.
            /// </summary>
            private static string RunSecurity(string[] args, string? input = null)
            {
                var psi = new System.Diagnostics.ProcessStartInfo("security")
                {
                    RedirectStandardInput = input is not null,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    UseShellExecute = false,
                    CreateNoWindow = true,
                };

                foreach (string arg in args)
                {
                    psi.ArgumentList.Add(arg);
                }

                using var process = System.Diagnostics.Process.Start(psi)!;
                if (input is not null)
                {
                    process.StandardInput.WriteLine(input);
                    // Closing standard input marks the end of the interactive commands, so the
                    // tool can finish.
                    process.StandardInput.Close();
                }
                // Standard error is drained in the background while standard output is read to the
                // end, so neither pipe can fill up and block the child process.
                var stderrTask = process.StandardError.ReadToEndAsync();
                string stdout = process.StandardOutput.ReadToEnd();
                // Waits at most five seconds for the process to exit once its output has been
                // read.
                process.WaitForExit(5000);

                if (process.ExitCode != 0)
                {
                    string stderr = stderrTask.GetAwaiter().GetResult();
                    throw new InvalidOperationException($"security command failed (exit {process.ExitCode}): {stderr}");
                }

                return stdout;
            }
        }

        // ══════════════════════════════════════════════════════════
        //  Windows — DPAPI protected file
        // ══════════════════════════════════════════════════════════

        private static class DpapiFile
        {
            /// <summary>
            /// Serves both Windows and the fallback path. On Windows, DPAPI with CurrentUser scope
            /// means only the same Windows user can decrypt the file. On other systems,
            /// LinuxEncryption derives its key from the machine ID and user name.
            /// </summary>
            public static void Save(string path, string data)
            {
                byte[] bytes = Encoding.UTF8.GetBytes(data);
                byte[] protected_;

                if (OperatingSystem.IsWindows())
                {
                    protected_ = System.Security.Cryptography.ProtectedData.Protect(
                        bytes,
                        optionalEntropy: null,
                        scope: System.Security.Cryptography.DataProtectionScope.CurrentUser);
                    File.WriteAllBytes(path, protected_);
                }
                else // Linux fallback — encrypt with AES-256-GCM, owner-only file.
                {
                    byte[] encrypted = LinuxEncryption.Encrypt(bytes);
                    File.WriteAllBytes(path, encrypted);
                    // Restricts the file to owner read and write only, mode 0600.
                    File.SetUnixFileMode(path,
                        UnixFileMode.UserRead | UnixFileMode.UserWrite);
                }
            }

            /// <summary>
            /// A missing file returns null rather than throwing, and
            /// TryGetServiceAccountCredentials treats that as nothing stored.
            /// </summary>
            public static string? Load(string path)
            {
                if (!File.Exists(path))
                {
                    return null;
                }

                // Windows: DPAPI decrypt
                if (OperatingSystem.IsWindows())
                {
                    byte[] protected_ = File.ReadAllBytes(path);
                    byte[] bytes = System.Security.Cryptography.ProtectedData.Unprotect(
                        protected_,
                        optionalEntropy: null,
                        scope: System.Security.Cryptography.DataProtectionScope.CurrentUser);
                    return Encoding.UTF8.GetString(bytes);
                }

                // Linux: try the new AES-256-GCM format first; fall back to the
                // legacy base64 plaintext-envelope for files written before the
                // encryption change so existing credentials still load.
                byte[] fileBytes = File.ReadAllBytes(path);
                try
                {
                    // Throws CryptographicException when the data is shorter than the 44-byte
                    // header or the GCM tag check fails, for example under another user's or
                    // machine's key. Either failure sends the read into the legacy branch.
                    byte[] decrypted = LinuxEncryption.Decrypt(fileBytes);
                    return Encoding.UTF8.GetString(decrypted);
                }
                catch (System.Security.Cryptography.CryptographicException)
                {
                    // The file might be in the legacy base64 format.
                    string text = Encoding.UTF8.GetString(fileBytes);
                    // Content that is neither valid AES-GCM nor base64 throws FormatException
                    // here, and TryGetServiceAccountCredentials catches it and returns null.
                    byte[] bytes = Convert.FromBase64String(text);
                    return Encoding.UTF8.GetString(bytes);
                }
            }
        }
    }
}
