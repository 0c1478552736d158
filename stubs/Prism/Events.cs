// Stand-in for Prism's event aggregator (Prism.Events): one shared event object per event type,
// with parameterless publish/subscribe.
using System;
using System.Collections.Generic;

namespace Prism.Events
{
	public interface IEventAggregator
	{
		TEvent GetEvent<TEvent>() where TEvent : new();
	}

	public class EventAggregator : IEventAggregator
	{
		private readonly Dictionary<Type, object> _events = new Dictionary<Type, object>();

		public TEvent GetEvent<TEvent>() where TEvent : new()
		{
			lock (_events)
			{
				if (!_events.TryGetValue(typeof(TEvent), out var ev))
					_events[typeof(TEvent)] = ev = new TEvent();
				return (TEvent)ev;
			}
		}
	}

	public class PubSubEvent
	{
		private readonly List<Action> _subscribers = new List<Action>();

		public void Subscribe(Action action)
		{
			lock (_subscribers)
				_subscribers.Add(action);
		}

		/// <summary>
		/// Calls the subscribers in the order they subscribed, on the publishing thread.
		/// </summary>
		public void Publish()
		{
			Action[] actions;
			lock (_subscribers)
				actions = _subscribers.ToArray();
			foreach (var action in actions)
				action();
		}
	}
}
