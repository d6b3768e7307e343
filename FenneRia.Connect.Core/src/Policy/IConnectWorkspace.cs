/*
 * Resolves client-relative paths to absolute paths under the workspace root.
 */
using FenneRia.Common;

namespace FenneRia.Connect.Core.Policy;

public interface IConnectWorkspace
{
    [UiSafe]
    string Root { get; }

    bool TryResolve(string relativePath, out string absolutePath, out string? problem);
}
