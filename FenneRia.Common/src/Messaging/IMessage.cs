namespace FenneRia.Messaging;

/// <summary>Marker for anything published on <see cref="IMessagingService"/>.</summary>
public interface IMessage
{
}

/// <summary>Marker for the messages a job publishes about its progress and end.</summary>
public interface IJobMessage : IMessage
{
}

/// <summary>
/// A handler registration returned by <see cref="IMessagingService.Subscribe{T}(Func{T, object?, Task})"/>.
/// Disposing it unsubscribes.
/// </summary>
public interface ISubscription : IDisposable
{
    Guid Id { get; }

    Type MessageType { get; }
}
