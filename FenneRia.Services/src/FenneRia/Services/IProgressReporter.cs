using System.Threading;
using System.Threading.Tasks;

namespace FenneRia.Services;

/// <summary>
/// Abstraction over progress reporting: pushes updates to clients by method name, either to all
/// listeners or to a single connection.
/// </summary>
public interface IProgressReporter
{
    /// <summary>
    /// With no connection id, these overloads broadcast to every listener.
    /// </summary>
    Task SendAsync(string method, object? arg1, CancellationToken ct = default);
    Task SendAsync(string method, object? arg1, object? arg2, CancellationToken ct = default);
    /// <summary>
    /// Only this overload targets one connection, by its id.
    /// </summary>
    Task SendToClientAsync(string connectionId, string method, object? arg1, CancellationToken ct = default);
}
