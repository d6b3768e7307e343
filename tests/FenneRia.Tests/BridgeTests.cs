using FenneRia.Connect.Mcp.Bridge;
using Xunit;

namespace FenneRia.Tests;

public class BridgeTests
{
    [Fact]
    public async Task Bridge_WithNoEndpoint_ReportsNotRunningAndExits3()
    {
        var dataRoot = Directory.CreateTempSubdirectory("fenneria-bridge-").FullName;
        var stderr = new StringWriter();
        var previous = Console.Error;
        // Console.Error is process-wide, so it is restored in finally. Otherwise later tests would
        // keep writing into this writer.
        Console.SetError(stderr);
        try
        {
            // The one-second timeout keeps the failed connect short.
            var exit = await StdioBridge.RunAsync(["--mcp-stdio", "--timeout", "1", "--data-root", dataRoot]);

            Assert.Equal(3, exit);
        }
        finally
        {
            Console.SetError(previous);
        }

        // The message must name the socket path under the given data root.
        Assert.Contains("Could not reach FenneRia", stderr.ToString());
        Assert.Contains(Path.Combine(dataRoot, "ipc", "mcp.sock"), stderr.ToString());
    }
}
