// Stand-in for Prism's event aggregator (Prism.Events): one shared event object per event type,
// with parameterless publish/subscribe.
using System;
using System.Collections.Generic;

namespace Prism.Events
{
	public interface IEventAggregator
	{
		TEvent GetEvent<TEvent>() where TEvent : EventBase, new();
	}

	public class EventAggregator : IEventAggregator
	{
		private readonly Dictionary<Type, EventBase> _events = new Dictionary<Type, EventBase>();

		public TEvent GetEvent<TEvent>() where TEvent : EventBase, new()
		{
			lock (_events)
			{
				if (!_events.TryGetValue(typeof(TEvent), out var ev))
					_events[typeof(TEvent)] = ev = new TEvent();
				return (TEvent)ev;
			}
		}
	}

	public abstract class EventBase
	{
		protected readonly List<KeyValuePair<SubscriptionToken, Action>> Subscriptions = new List<KeyValuePair<SubscriptionToken, Action>>();

		public void Unsubscribe(SubscriptionToken token)
		{
			lock (Subscriptions)
				Subscriptions.RemoveAll(s => s.Key == token);
		}
	}

	public sealed class SubscriptionToken { }

	public class PubSubEvent : EventBase
	{
		public SubscriptionToken Subscribe(Action action)
		{
			var token = new SubscriptionToken();
			lock (Subscriptions)
				Subscriptions.Add(new KeyValuePair<SubscriptionToken, Action>(token, action));
			return token;
		}

		/// <summary>
		/// Calls the subscribers in the order they subscribed, on the publishing thread.
		/// </summary>
		public void Publish()
		{
			Action[] actions;
			lock (Subscriptions)
				actions = Subscriptions.ConvertAll(s => s.Value).ToArray();
			foreach (var action in actions)
				action();
		}
	}
}
