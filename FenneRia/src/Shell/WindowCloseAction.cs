/*
 * Internal set of three close actions: Close, Background and Shutdown.
 */
namespace FenneRia.Shell;

internal enum WindowCloseAction
{
    Close,
    Background,
    Shutdown
}
