// Stands in for Prism (not available here): the event aggregator keeps one event object per event
// type and delivers each published payload to the subscribers whose token is not disposed.
namespace Prism.Events;

public abstract class EventBase;

public interface IEventAggregator
{
    TEventType GetEvent<TEventType>() where TEventType : EventBase, new();
}

public sealed class EventAggregator : IEventAggregator
{
    private readonly Dictionary<Type, EventBase> _events = new();

    public TEventType GetEvent<TEventType>() where TEventType : EventBase, new()
    {
        lock (_events)
        {
            if (!_events.TryGetValue(typeof(TEventType), out var existing))
            {
                existing = new TEventType();
                _events[typeof(TEventType)] = existing;
            }

            return (TEventType)existing;
        }
    }
}

public sealed class SubscriptionToken(Action unsubscribe) : IDisposable
{
    public void Dispose() => unsubscribe();
}

public class PubSubEvent<TPayload> : EventBase
{
    private readonly List<Action<TPayload>> _subscribers = new();

    public SubscriptionToken Subscribe(Action<TPayload> action)
    {
        lock (_subscribers)
        {
            // This stub keeps a strong reference to the action, unlike Prism, whose default
            // subscription holds it only weakly.
            _subscribers.Add(action);
        }

        return new SubscriptionToken(() =>
        {
            lock (_subscribers)
            {
                _subscribers.Remove(action);
            }
        });
    }

    public void Publish(TPayload payload)
    {
        Action<TPayload>[] subscribers;
        lock (_subscribers)
        {
            subscribers = _subscribers.ToArray();
        }

        foreach (var subscriber in subscribers)
        {
            subscriber(payload);
        }
    }
}
