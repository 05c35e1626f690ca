// Stand-in for the PubSub package's Hub: synchronous publish/subscribe by message type.
using System;
using System.Collections.Generic;

namespace PubSub
{
    public class Hub
    {
        private readonly List<KeyValuePair<Type, Action<object>>> handlers = new List<KeyValuePair<Type, Action<object>>>();

        public static Hub Default { get; } = new Hub();

        public void Subscribe<T>(Action<T> handler)
        {
            Subscribe(this, handler);
        }

        // The subscriber is not needed: nothing here unsubscribes.
        public void Subscribe<T>(object subscriber, Action<T> handler)
        {
            lock (handlers)
            {
                handlers.Add(new KeyValuePair<Type, Action<object>>(typeof(T), o => handler((T)o)));
            }
        }

        // A message goes to every handler whose type is assignable from its own; null goes to the
        // handlers of exactly T. Delivery is on the publishing thread.
        public void Publish<T>(T data = default)
        {
            KeyValuePair<Type, Action<object>>[] current;
            lock (handlers)
            {
                current = handlers.ToArray();
            }
            foreach (var handler in current)
            {
                if (data == null ? handler.Key == typeof(T) : handler.Key.IsInstanceOfType(data))
                {
                    handler.Value(data);
                }
            }
        }
    }
}
