// Stand-in for the PubSub package's Hub: synchronous publish/subscribe by message type.
using System;
using System.Collections.Generic;

namespace PubSub
{
    public class Hub
    {
        private class Handler
        {
            public Type Type;
            public object Subscriber;
            public Action<object> Action;
        }

        private readonly List<Handler> handlers = new List<Handler>();

        public static Hub Default { get; } = new Hub();

        public void Subscribe<T>(Action<T> handler)
        {
            Subscribe(handler.Target, handler);
        }

        // A subscriber that is gone (an engine object that has been destroyed reports itself equal
        // to null) gets no more messages.
        public void Subscribe<T>(object subscriber, Action<T> handler)
        {
            lock (handlers)
            {
                handlers.Add(new Handler { Type = typeof(T), Subscriber = subscriber, Action = o => handler((T)o) });
            }
        }

        // A message goes to every handler whose type is assignable from its own; null goes to the
        // handlers of exactly T. Delivery is on the publishing thread.
        public void Publish<T>(T data = default)
        {
            Handler[] current;
            lock (handlers)
            {
                handlers.RemoveAll(h => h.Subscriber != null && h.Subscriber.Equals(null));
                current = handlers.ToArray();
            }
            foreach (var handler in current)
            {
                if ((data == null ? handler.Type == typeof(T) : handler.Type.IsInstanceOfType(data))
                    && !(handler.Subscriber != null && handler.Subscriber.Equals(null)))
                {
                    handler.Action(data);
                }
            }
        }
    }
}
