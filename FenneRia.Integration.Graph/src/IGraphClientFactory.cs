using Microsoft.Graph;

namespace FenneRia.Integration.Graph;

/// <summary>
/// Builds a Graph client for the current sign-in; callers ask for one per operation.
/// </summary>
public interface IGraphClientFactory
{
    GraphServiceClient Create();
}
