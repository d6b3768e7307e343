/*
 * Runs the stdio bridge with no launch callback, so a failed connect exits with code 3 instead of
 * starting the host.
 */
using System.Threading.Tasks;

namespace FenneRia.Connect.Mcp.Bridge;

internal static class Program
{
    private static Task<int> Main(string[] args) => StdioBridge.RunAsync(args);
}
