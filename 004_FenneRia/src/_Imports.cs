namespace FenneRia;

public class _Imports
{
    /// <summary>
    /// Empty body, so calling it renders and changes nothing.
    /// </summary>
    protected void Execute()
    {
    }
}
