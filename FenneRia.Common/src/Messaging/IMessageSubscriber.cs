using System;
using System.Threading.Tasks;

namespace FenneRia.Messaging;

/// <summary>
/// Marker for subscribers with DI-injected dependencies
/// Subscriber classes should implement this and inject IMessagingService + any other dependencies
/// </summary>
public interface IMessageSubscriber
{
    /// <summary>
    /// Register message handlers using provided registrar
    /// Called once after all dependencies are injected
    /// </summary>
    void Configure(IMessageRegistrar registrar);
}

/// <summary>
/// Handler registration interface
/// Allows subscribers to register typed handlers without referencing MessagingService directly
/// </summary>
public interface IMessageRegistrar
{
    /// <summary>
    /// Register async handler for message type
    /// </summary>
    IMessageRegistrar On<T>(Func<T, object?, Task> handler) where T : IMessage;
    
    /// <summary>
    /// Register synchronous handler for message type
    /// </summary>
    IMessageRegistrar On<T>(Action<T, object?> handler) where T : IMessage;
}
