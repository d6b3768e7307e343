using FenneRia.Services.Services.Operations;
using FenneRia.Services.Services.Settings;

namespace FenneRia.Connect.Core.Policy
{
    /// <summary>The local agent workspace — a real folder the publish verb prepares and the batch workflows stage into.</summary>
    public sealed class ConnectWorkspace : IConnectWorkspace
    {
        /// <summary>The default folder name, used when no override is configured.</summary>
        public const string DefaultFolderName = "workspace";

        private readonly ISettingsService _settings;
        private readonly string _dataRoot;

        public ConnectWorkspace(ISettingsService settings, string dataRoot)
        {
            _settings = settings;
            _dataRoot = dataRoot;
        }

        /// <inheritdoc />
        public string Root
        {
            get
            {
                // An override is read on each access, so a settings change moves the workspace
                // without a restart; surrounding whitespace is trimmed.
                var configured = _settings.GetInstallation("connectWorkspaceRoot");
                return !string.IsNullOrWhiteSpace(configured) ? configured.Trim() : Path.Combine(_dataRoot, DefaultFolderName);
            }
        }

        /// <inheritdoc />
        public string EnsureRoot()
        {
            var root = Root;
            // CreateDirectory does nothing if the folder already exists, so this can run on every
            // resolve.
            Directory.CreateDirectory(root);
            return root;
        }

        /// <inheritdoc />
        public bool TryResolve(string relativePath, out string absolutePath, out string? problem)
        {
            absolutePath = string.Empty;
            problem = null;
            if (string.IsNullOrWhiteSpace(relativePath))
            {
                problem = "A workspace-relative path is required.";
                return false;
            }

            // Reject absolute input outright - the whole point is that callers pass workspace-relative paths.
            if (Path.IsPathRooted(relativePath))
            {
                problem = "Supply a path relative to the workspace, not an absolute one.";
                return false;
            }

            // The root is created before the check so RealPath can resolve it; without it a
            // missing root stays lexical and may not match the candidate's resolved form.
            var root = EnsureRoot();
            var candidate = Path.Combine(root, relativePath);
            if (!LocalPathSafety.IsPathSafeToWrite(candidate))
            {
                problem = "That path is not a safe local file path.";
                return false;
            }

            if (!IsInside(root, candidate))
            {
                problem = "That path resolves outside the FenneRia workspace.";
                return false;
            }

            // Returns the lexical full path, not the symlink-resolved one; containment was already
            // checked on the resolved form.
            absolutePath = Path.GetFullPath(candidate);
            return true;
        }

        /// <summary>
        /// <see langword="true"/> only when <paramref name="candidate"/> (or its nearest existing ancestor for a file
        /// that has not been written yet) lexically and symlink-resolved sits under <paramref name="root"/>. Resolves
        /// each component through symlinks — including intermediate directories — because GetFullPath alone is purely 
        /// lexical: a planted workspace/link -> / would otherwise let a write escape on disk.
        /// </summary>
        private static bool IsInside(string root, string candidate)
        {
            var realRoot = Normalize(RealPath(root));
            var realCandidate = Normalize(RealPath(candidate));
            // Linux paths compare case-sensitively, other platforms ignoring case.
            var comparison = OperatingSystem.IsLinux() ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
            // The trailing separator keeps a sibling such as "workspace2" from matching root
            // "workspace".
            return string.Equals(realRoot, realCandidate, comparison) || realCandidate.StartsWith(realRoot + Path.DirectorySeparatorChar, comparison);
        }

        /// <summary>
        /// Trailing separators are dropped so "root/" and "root" compare equal.
        /// </summary>
        private static string Normalize(string path) => path.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);

        /// <summary>
        /// The absolute path with every existing symlink resolved, from the outermost component inward. FileInfo /
        /// DirectoryInfo.ResolveLinkTarget resolves only the final path component, so each prefix must be resolved on 
        /// its own; a name that does not exist yet (a file we are about to create) is kept lexically. 
        /// ResolveLinkTarget surfaces an AccessDenied as an IOException, swallowed here for the same "keep it lexical" reason.
        /// </summary>
        private static string RealPath(string path)
        {
            var full = Path.GetFullPath(path);
            // The path root is kept whole, for example "C:\" or "/", and only the rest is split.
            var root = Path.GetPathRoot(full) ?? string.Empty;
            var components = full[root.Length..].Split([Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar], StringSplitOptions.RemoveEmptyEntries);
            var current = root;
            foreach (var component in components)
            {
                current = Path.Combine(current, component);
                try
                {
                    FileSystemInfo? info = Directory.Exists(current) ? new DirectoryInfo(current) : File.Exists(current) ? new FileInfo(current) : null;
                    var resolved = info?.ResolveLinkTarget(returnFinalTarget: true);
                    if (resolved is not null)
                    {
                        // A resolved link replaces the whole prefix built so far, and later
                        // components are appended under its target.
                        current = resolved.FullName;
                    }
                }
                catch (IOException)
                {
                    // Unresolvable from here - keep this prefix lexical.
                }
            }

            return current;
        }
    }
}
