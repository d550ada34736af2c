// Replaces WeakEventManagerHelper of the outside library FTM.Shared: a small working
// replacement with only the members Back end calls.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace FTM.Shared
{
    /// <summary>
    /// Subscribes to an event by name without keeping the listener alive: the source holds a
    /// forwarding delegate with a weak reference to the handler's target, and the forwarder
    /// unsubscribes itself once the target is collected.
    /// </summary>
    public static class WeakEventManagerHelper
    {
        private static readonly ConditionalWeakTable<object, List<WeakHandler>> Handlers =
            new ConditionalWeakTable<object, List<WeakHandler>>();

        public static void AddHandler<TSource, TEventArgs>(TSource source, string eventName, EventHandler<TEventArgs> handler)
        {
            var eventInfo = typeof(TSource).GetEvent(eventName)
                ?? typeof(TSource).GetInterfaces().Select(i => i.GetEvent(eventName)).FirstOrDefault(e => e != null)
                ?? source.GetType().GetEvent(eventName)
                ?? throw new ArgumentException($"Event {eventName} not found on {typeof(TSource)}", nameof(eventName));

            var weakHandler = new WeakHandler(source, eventInfo, handler, typeof(TEventArgs));
            lock (Handlers)
                Handlers.GetOrCreateValue(source).Add(weakHandler);
            eventInfo.AddEventHandler(source, weakHandler.Forwarder);
        }

        public static void RemoveHandler<TSource, TEventArgs>(TSource source, string eventName, EventHandler<TEventArgs> handler)
        {
            WeakHandler found = null;
            lock (Handlers)
            {
                if (Handlers.TryGetValue(source, out var list))
                {
                    found = list.Find(h => h.Matches(eventName, handler));
                    if (found != null)
                        list.Remove(found);
                }
            }
            found?.Unsubscribe();
        }

        private sealed class WeakHandler
        {
            private readonly object _source;
            private readonly EventInfo _event;
            private readonly WeakReference _target;
            private readonly MethodInfo _method;

            public WeakHandler(object source, EventInfo eventInfo, Delegate handler, Type argsType)
            {
                _source = source;
                _event = eventInfo;
                _target = handler.Target == null ? null : new WeakReference(handler.Target);
                _method = handler.Method;
                var invoke = typeof(WeakHandler).GetMethod(nameof(Invoke), BindingFlags.NonPublic | BindingFlags.Instance)
                    .MakeGenericMethod(argsType);
                Forwarder = Delegate.CreateDelegate(eventInfo.EventHandlerType, this, invoke);
            }

            public Delegate Forwarder { get; }

            public bool Matches(string eventName, Delegate handler)
            {
                return _event.Name == eventName && _method == handler.Method
                    && ReferenceEquals(_target?.Target, handler.Target);
            }

            public void Unsubscribe() => _event.RemoveEventHandler(_source, Forwarder);

            private void Invoke<TArgs>(object sender, TArgs e)
            {
                object target = _target?.Target;
                if (_target != null && target == null)
                {
                    lock (Handlers)
                        if (Handlers.TryGetValue(_source, out var list))
                            list.Remove(this);
                    Unsubscribe();
                    return;
                }
                _method.Invoke(target, BindingFlags.DoNotWrapExceptions, null, new object[] { sender, e }, null);
            }
        }
    }
}
