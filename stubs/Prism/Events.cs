// Stand-in for Prism.Events (Prism is not served here): an event aggregator with one event object
// per type, and events whose subscribers are called on Publish.
namespace Prism.Events;

public abstract class EventBase
{
}

public sealed class SubscriptionToken(Action unsubscribe) : IDisposable
{
    public void Dispose() => unsubscribe();
}

public class PubSubEvent<TPayload> : EventBase
{
    private readonly List<Action<TPayload>> _subscribers = new();

    /// <summary>
    /// This stub holds a strong reference to each action, unlike Prism, whose Subscribe without
    /// keepSubscriberReferenceAlive holds it weakly.
    /// </summary>
    public SubscriptionToken Subscribe(Action<TPayload> action)
    {
        lock (_subscribers) _subscribers.Add(action);
        return new SubscriptionToken(() => { lock (_subscribers) _subscribers.Remove(action); });
    }

    public void Publish(TPayload payload)
    {
        Action<TPayload>[] current;
        lock (_subscribers) current = _subscribers.ToArray();
        foreach (var subscriber in current) subscriber(payload);
    }
}

public interface IEventAggregator
{
    TEvent GetEvent<TEvent>() where TEvent : EventBase, new();
}

public sealed class EventAggregator : IEventAggregator
{
    private readonly Dictionary<Type, EventBase> _events = new();

    public TEvent GetEvent<TEvent>() where TEvent : EventBase, new()
    {
        lock (_events)
        {
            if (!_events.TryGetValue(typeof(TEvent), out var existing))
                _events[typeof(TEvent)] = existing = new TEvent();
            return (TEvent)existing;
        }
    }
}
