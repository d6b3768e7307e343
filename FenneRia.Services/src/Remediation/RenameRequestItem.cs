namespace FenneRia.Services.Services.Remediation;

/// <summary>
/// One approved rename as the recommendations page hands it to
/// <see cref="IRenameExecutionService"/>.
/// </summary>
/// <param name="ItemId">The Microsoft Graph item id of the approved file.</param>
/// <param name="CurrentName">The file's name when the proposal was computed — the undo case.</param>
/// <param name="NewName">The name to apply. Blank means the approval carried none; that item is skipped, not sent.</param>
/// <param name="ParentPath">The folder the file is in, carried on to its outcome.</param>
public sealed record RenameRequestItem(
    string ItemId,
    string CurrentName,
    string NewName,
    string ParentPath);
