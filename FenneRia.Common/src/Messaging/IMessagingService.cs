using System;
using System.Threading.Tasks;

namespace FenneRia.Messaging;

/// <summary>
/// Global messaging bus for cross-component communication.
/// Exposed at the Host level so any component can use it without module dependencies.
/// </summary>
public interface IMessagingService
{
    /// <summary>
    /// Perform initialization after all services are registered
    /// </summary>
    void Initialize();
    
    /// <summary>
    /// Publish a message to all subscribers
    /// </summary>
    /// <typeparam name="T">Message type</typeparam>
    /// <param name="message">Message to publish</param>
    /// <param name="sender">Optional sender for context (e.g., ViewModel reference)</param>
    Task PublishAsync<T>(T message, object? sender = null) where T : IMessage;
    
    /// <summary>
    /// Subscribe to messages of a specific type
    /// </summary>
    /// <typeparam name="T">Message type to subscribe to</typeparam>
    /// <param name="handler">Handler function receiving message and sender</param>
    /// <returns>Subscription that can be disposed to unsubscribe</returns>
    ISubscription Subscribe<T>(Func<T, object?, Task> handler) where T : IMessage;
    
    /// <summary>
    /// Subscribe to messages with synchronous handler
    /// </summary>
    ISubscription Subscribe<T>(Action<T, object?> handler) where T : IMessage;
    
    /// <summary>
    /// Unsubscribe using subscription handle
    /// </summary>
    void Unsubscribe(ISubscription subscription);

    /// <summary>
    /// Completes once every message published before the call has been handed to its subscribers.
    /// </summary>
    Task DrainAsync(CancellationToken ct = default);
}
