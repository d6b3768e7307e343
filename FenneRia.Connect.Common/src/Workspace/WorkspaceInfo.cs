/*
 * Pairs a workspace Root string with a read-only list of files.
 */
using System.Collections.Generic;

namespace FenneRia.Connect.Common.Workspace;

public sealed record WorkspaceInfo(string Root, IReadOnlyList<WorkspaceFile> Files);
