/*
 * User-selectable result of closing the main window: exit or background.
 */
namespace FenneRia.Shell;

public enum WindowCloseBehavior
{
    Exit,
    Background
}
