/*
 * An in-process publish/subscribe bus. Publishing only queues a message and its sender on an
 * unbounded channel, and a single background pump delivers them in order, awaiting each matching
 * handler in turn. Subscriptions live in a concurrent dictionary keyed by Id, so callers can add
 * or remove them while the pump is iterating. Initialize runs once: it builds and configures every
 * IMessageSubscriber found in the scanned assemblies, then starts the pump. StopAsync closes the
 * channel, and DrainAsync lets a caller wait until everything published before the call has been
 * handled.
 */
using System.Collections.Concurrent;
using System.Reflection;
using System.Threading.Channels;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using FenneRia.Messaging;
using FenneRia.Services.Services.Orchestration;

namespace FenneRia.Services.Services.Messaging;

[System.ComponentModel.Description("Component Messaging Service")]
public sealed class MessagingService : IMessagingService, IHostedService
{
    private readonly IServiceProvider _serviceProvider;
    private readonly ILogger<MessagingService> _logger;
    private readonly BackgroundTaskMonitor? _monitor;
    private readonly ConcurrentDictionary<Guid, Subscription> _subscriptions = new();
    private readonly List<IMessageSubscriber> _autoSubscribers = new();
    /// <summary>
    /// Only the pump reads, so a single reader is declared; any thread may publish. Because the
    /// channel is unbounded, writes succeed until the writer is completed.
    /// </summary>
    private readonly Channel<(IMessage Message, object? Sender)> _channel = Channel.CreateUnbounded<(IMessage, object?)>(
        new UnboundedChannelOptions { SingleReader = true, SingleWriter = false });
    /// <summary>
    /// This token reaches the pump only through the monitor; the read loop itself ends when
    /// StopAsync completes the channel.
    /// </summary>
    private readonly CancellationTokenSource _pumpCts = new();
    private Task? _pump;
    private int _initialized;

    public MessagingService(
        IServiceProvider serviceProvider,
        ILogger<MessagingService> logger,
        BackgroundTaskMonitor? monitor = null)
    {
        _serviceProvider = serviceProvider;
        _logger = logger;
        _monitor = monitor;
    }

    // Hosted-service lifecycle: host boot starts the pump + auto-subscribes,
    // host shutdown cancels the pump and completes the channel.
    public Task StartAsync(CancellationToken cancellationToken)
    {
        Initialize();
        return Task.CompletedTask;
    }

    public async Task StopAsync(CancellationToken cancellationToken)
    {
        // Completing first lets the pump finish the messages already queued and then leave its
        // loop; after this, PublishAsync drops messages without an error.
        _channel.Writer.TryComplete();
        _pumpCts.Cancel();
        if (_pump is not null)
        {
            // The host token bounds only this wait; if it fires, the cancellation is swallowed and
            // the pump may still be running.
            try { await _pump.WaitAsync(cancellationToken); }
            catch (OperationCanceledException) { }
        }
    }

    // The hosted-service (StartAsync) initializes the pump + auto-subscription
    // before anything else can publish. Initialize is also public for tests /
    // callers that construct the service without the host running it. Guarded
    // by an Interlocked exchange so it only ever runs once.
    public void Initialize() => Initialize(DefaultScanAssemblies());

    public void Initialize(params Assembly[] assemblies)
    {
        // Exchange returns the previous value, so any call after the first sees 1 and returns; the
        // assemblies passed to that later call are never scanned.
        if (Interlocked.Exchange(ref _initialized, 1) == 1)
            return;

        // Subscribers register before the pump starts, and anything published earlier waits in the
        // channel until the pump reads it.
        AutoSubscribe(assemblies);
        _pump = _monitor is not null
            ? _monitor.RunMonitoredAsync("messaging-pump", _ => PumpAsync(), _pumpCts.Token)
            : Task.Run(PumpAsync);
    }

    public Task PublishAsync<T>(T message, object? sender = null) where T : IMessage
    {
        if (message is null) throw new ArgumentNullException(nameof(message));
        // Returns without waiting for delivery. A failed write, which can happen only after the
        // channel is closed, drops the message.
        _channel.Writer.TryWrite((message, sender));
        return Task.CompletedTask;
    }

    /// <summary>
    /// Queues a marker behind everything published so far and completes when the pump reaches
    /// it. Before the pump starts, or after the channel is closed, nothing is delivered and the
    /// call completes at once.
    /// </summary>
    public Task DrainAsync(CancellationToken ct = default)
    {
        var marker = new DrainMarker();
        // A null pump means Initialize has not run, so the marker is never queued and nothing
        // would complete it.
        if (_pump is null || !_channel.Writer.TryWrite((marker, null)))
            return Task.CompletedTask;
        // The marker is reached only after every earlier message's handlers have been awaited; ct
        // cancels this wait but leaves the marker queued.
        return marker.Reached.Task.WaitAsync(ct);
    }

    public ISubscription Subscribe<T>(Func<T, object?, Task> handler) where T : IMessage
    {
        if (handler is null) throw new ArgumentNullException(nameof(handler));
        // The cast to T holds because the pump calls this handler only when MessageType is
        // assignable from the message's runtime type.
        var subscription = new Subscription(this, typeof(T), (m, s) => handler((T)m, s));
        _subscriptions[subscription.Id] = subscription;
        return subscription;
    }

    public ISubscription Subscribe<T>(Action<T, object?> handler) where T : IMessage
    {
        if (handler is null) throw new ArgumentNullException(nameof(handler));
        return Subscribe<T>((m, s) => { handler(m, s); return Task.CompletedTask; });
    }

    public void Unsubscribe(ISubscription subscription)
    {
        // Other ISubscription implementations are ignored, and removing an Id that is already gone
        // does nothing, so disposing twice is harmless.
        if (subscription is Subscription sub)
            _subscriptions.TryRemove(sub.Id, out _);
    }

    // This assembly plus the entry assembly (the host); type scanning is
    // bounded to these known assemblies.
    private static Assembly[] DefaultScanAssemblies()
    {
        var current = typeof(MessagingService).Assembly;
        var entry = Assembly.GetEntryAssembly();
        // With no entry assembly, or when the entry assembly is this one, only one assembly is
        // scanned.
        return entry is null || entry == current ? [current] : [current, entry];
    }

    private void AutoSubscribe(IEnumerable<Assembly> assemblies)
    {
        // Distinct keeps an assembly passed twice from creating duplicate subscribers.
        foreach (var assembly in assemblies.Distinct())
        {
            Type[] types;
            try { types = assembly.GetTypes(); }
            catch (ReflectionTypeLoadException ex) { types = ex.Types.Where(t => t is not null).ToArray()!; }

            foreach (var type in types)
            {
                if (type is null || type.IsAbstract || type.IsInterface) continue;
                if (typeof(IMessageSubscriber).IsAssignableFrom(type))
                {
                    try
                    {
                        // ActivatorUtilities resolves constructor arguments from the provider. A
                        // failure is logged and that type is skipped, but handlers that Configure
                        // registered before throwing stay registered.
                        var subscriber = (IMessageSubscriber)ActivatorUtilities.CreateInstance(_serviceProvider, type);
                        _autoSubscribers.Add(subscriber);
                        subscriber.Configure(new Registrar(this));
                        _logger.LogDebug("Messaging: auto-subscribed {Subscriber}", type.Name);
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError(ex, "Messaging: failed to instantiate subscriber {Subscriber}", type.FullName);
                    }
                }
            }
        }
    }

    private async Task PumpAsync()
    {
        await foreach (var (message, sender) in _channel.Reader.ReadAllAsync())
        {
            if (message is DrainMarker drain) { drain.Reached.TrySetResult(); continue; }
            var messageType = message.GetType();
            // Values is a snapshot, so a subscription added during delivery does not receive the
            // current message. The order among subscribers is not defined.
            foreach (var sub in _subscriptions.Values)
            {
                // A subscription to a base type or interface also receives derived messages. Drain
                // markers are handled above, so even IMessage subscribers never see them.
                if (sub.MessageType.IsAssignableFrom(messageType))
                {
                    // Handlers are awaited one at a time, so a slow handler delays every later
                    // message. A throwing handler is logged and delivery continues.
                    try { await sub.Handler(message, sender); }
                    catch (Exception ex)
                    {
                        _logger.LogError(ex, "Messaging: handler for {MessageType} threw", messageType.Name);
                    }
                }
            }
        }
    }

    /// <summary>Queued by <see cref="DrainAsync"/>; never handed to a subscriber.</summary>
    private sealed class DrainMarker : IMessage
    {
        /// <summary>
        /// Asynchronous continuations keep the DrainAsync caller's code from running on the pump
        /// and holding up delivery.
        /// </summary>
        public TaskCompletionSource Reached { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);
    }

    private sealed class Subscription : ISubscription
    {
        private readonly MessagingService _owner;
        public Guid Id { get; } = Guid.NewGuid();
        public Type MessageType { get; }
        public Func<IMessage, object?, Task> Handler { get; }
        public Subscription(MessagingService owner, Type messageType, Func<IMessage, object?, Task> handler)
        {
            _owner = owner;
            MessageType = messageType;
            Handler = handler;
        }
        /// <summary>
        /// Disposing a subscription removes it from its owner, so later messages skip its handler.
        /// </summary>
        public void Dispose() => _owner.Unsubscribe(this);
    }

    private sealed class Registrar : IMessageRegistrar
    {
        private readonly MessagingService _owner;
        public Registrar(MessagingService owner) => _owner = owner;
        /// <summary>
        /// The returned subscription is discarded, so a handler registered here stays until the
        /// service itself goes away; returning this allows chained On calls.
        /// </summary>
        public IMessageRegistrar On<T>(Func<T, object?, Task> handler) where T : IMessage { _owner.Subscribe(handler); return this; }
        public IMessageRegistrar On<T>(Action<T, object?> handler) where T : IMessage { _owner.Subscribe(handler); return this; }
    }
}
