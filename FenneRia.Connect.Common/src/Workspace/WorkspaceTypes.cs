using System;

namespace FenneRia.Connect.Common.Workspace
{
    // ---------------------------------------------------------------------
    // WorkspaceFile — one entry in the workspace listing.
    public sealed record WorkspaceFile(
        string Path,
        long SizeBytes,
        DateTimeOffset ModifiedAt,
        string Origin);

    // ---------------------------------------------------------------------
    // Requests + responses for the workspace tools.
    public sealed record PushRequest
    {
        /// <summary>
        /// DriveId and Path are required members, so an object initializer that omits either fails
        /// to compile.
        /// </summary>
        public required string DriveId { get; init; }

        // Path of the workspace file to push.
        public required string Path { get; init; }

        // Optional target (folder_id, path) inside the drive.
        public string? TargetFolderId { get; init; }
        /// <summary>
        /// TargetFolderId and TargetPath are both optional, and nothing here stops a caller from
        /// setting both or neither.
        /// </summary>
        public string? TargetPath { get; init; }

        // Preview-only mode.
        public bool DryRun { get; init; } = false;
    }

    /// <summary>
    /// Replaces defaults to null, so a response built without it reports no replaced item.
    /// </summary>
    public sealed record PushResponse(
        string JobId,
        bool Applied,
        string Summary,
        string FileName,
        long SizeBytes,
        ItemRef? Replaces = null);

    // ---------------------------------------------------------------------
    // MaterializeRequest / Response — brings a drive item into the
    // workspace folder.
    public sealed record MaterializeRequest
    {
        /// <summary>
        /// None of these members is required, so a caller can leave any of them unset and it stays
        /// null.
        /// </summary>
        public string Id { get; init; }

        public string DriveId { get; init; }

        public string ItemId { get; init; }

        public string Path { get; init; }
    }

    public sealed record MaterializeResponse(
        string JobId,
        string LocalPath,
        string WorkspacePath,
        long ExpectedSizeBytes);
}
