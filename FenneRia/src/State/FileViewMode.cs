namespace FenneRia.State;

/// <summary>
/// How a folder's contents are laid out.
/// </summary>
public enum FileViewMode
{
    /// <summary>
    /// Details is the first member and therefore the default value.
    /// </summary>
    Details,
    Tree,
    List,
    Icons
}
