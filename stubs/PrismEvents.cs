// Stand-in for Prism.Events (Prism's event aggregator), which no registry here serves:
// one event instance per type, synchronous publish, subscriptions ended by disposing their token.
namespace Prism.Events;

public interface IEventAggregator
{
    TEventType GetEvent<TEventType>() where TEventType : EventBase, new();
}

public abstract class EventBase
{
}

public sealed class SubscriptionToken : IDisposable
{
    private Action? _unsubscribe;

    internal SubscriptionToken(Action unsubscribe) => _unsubscribe = unsubscribe;

    public void Dispose() => Interlocked.Exchange(ref _unsubscribe, null)?.Invoke();
}

public class PubSubEvent<TPayload> : EventBase
{
    private readonly object _gate = new();
    private readonly List<Action<TPayload>> _subscribers = [];

    public SubscriptionToken Subscribe(Action<TPayload> action)
    {
        ArgumentNullException.ThrowIfNull(action);
        // Handlers stay strongly referenced here; Prism's Subscribe(Action) keeps only a weak
        // reference by default, so there an otherwise unreferenced handler can be collected.
        lock (_gate) { _subscribers.Add(action); }
        return new SubscriptionToken(() => { lock (_gate) { _subscribers.Remove(action); } });
    }

    public void Publish(TPayload payload)
    {
        Action<TPayload>[] subscribers;
        lock (_gate) { subscribers = [.. _subscribers]; }
        foreach (var subscriber in subscribers) subscriber(payload);
    }
}

public sealed class EventAggregator : IEventAggregator
{
    private readonly Dictionary<Type, EventBase> _events = [];

    public TEventType GetEvent<TEventType>() where TEventType : EventBase, new()
    {
        lock (_events)
        {
            if (!_events.TryGetValue(typeof(TEventType), out var instance))
                _events[typeof(TEventType)] = instance = new TEventType();
            return (TEventType)instance;
        }
    }
}
