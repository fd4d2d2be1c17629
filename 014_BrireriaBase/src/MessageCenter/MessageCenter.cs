/*
 * Routes string-keyed messages from publishers to handlers inside one process. Every Subscribe
 * overload funnels into Add, which stores the handler, its dispatch mode, its priority and, when
 * asked, the subscriber's SynchronizationContext as a MessageSubscription under the key. Disposing
 * that subscription, or calling Unsubscribe, takes it back out. Publish copies the key's list
 * under the lock, then calls Deliver for each entry outside the lock, in subscription order,
 * picking inline, posted, UI-dispatcher or thread-pool delivery per subscription.
 */
using System.Runtime.CompilerServices;
using System.Windows.Threading;
using Brireria.Base.Log;

namespace Base.MessageCenter
{
    /// <summary>
    /// 进程内消息中心：按消息键订阅、发布。
    /// Publish delivers to every subscription of e.Message, each on the thread its MessageDispatchMode
    /// names. Handlers run inline on the publisher's thread throw straight to the publisher.
    /// </summary>
    public sealed class MessageCenter
    {
        // DispatcherPriority.Normal (9), written as a number so that the two-argument Subscribe
        // does not load WindowsBase.
        private const int DispatcherPriorityNormal = 9;

        /// <summary>
        /// Lazy's default mode is thread-safe, so concurrent first calls to Instance still build a
        /// single center.
        /// </summary>
        private static readonly Lazy<MessageCenter> LazyInstance = new(() => new MessageCenter());

        private readonly object _lock = new();
        /// <summary>
        /// Each key maps to its subscriptions in the order they were added, which is also the
        /// delivery order. A key is dropped when its last subscription goes.
        /// </summary>
        private readonly Dictionary<string, List<MessageSubscription>> _subscriptions = new();

        public static MessageCenter Instance => LazyInstance.Value;

        private MessageCenter()
        {
        }

        /// <summary>
        /// 订阅消息（在发布方线程上收到）
        /// </summary>
        public IMessageSubscription Subscribe(string message, EventHandler<MessageEventArgs> handler)
        {
            // No context is captured and Default mode ignores the priority, so the handler runs on
            // whichever thread publishes.
            return Add(message, handler, false, DispatcherPriorityNormal, MessageDispatchMode.Default);
        }

        /// <summary>
        /// 订阅消息，经 UI 调度器按 priority 送达（Dispatcher 模式）
        /// </summary>
        public IMessageSubscription Subscribe(string message, EventHandler<MessageEventArgs> handler, DispatcherPriority priority)
        {
            return Add(message, handler, false, (int)priority, MessageDispatchMode.Dispatcher);
        }

        /// <summary>
        /// 订阅消息。deliverOnSubscriberThread 只对 Default 模式有效；priority 用于 Dispatcher 模式
        /// （发布方给了优先级时以发布方为准）。
        /// None of the overloads taking a DispatcherPriority has optional parameters before it, so a
        /// two-argument call never has to resolve WPF types.
        /// </summary>
        public IMessageSubscription Subscribe(string message, EventHandler<MessageEventArgs> handler,
            bool deliverOnSubscriberThread, DispatcherPriority priority,
            MessageDispatchMode dispatchMode = MessageDispatchMode.Default)
        {
            return Add(message, handler, deliverOnSubscriberThread, (int)priority, dispatchMode);
        }

        /// <summary>
        /// 另一种写法的订阅：sync 即 deliverOnSubscriberThread，dispatcherPriority 即 priority（为空时 Normal）。
        /// Both are required, so a two-argument call never has to resolve WPF types.
        /// </summary>
        public IMessageSubscription Subscribe(string message, EventHandler<MessageEventArgs> handler,
            bool? sync, DispatcherPriority? dispatcherPriority, MessageDispatchMode dispatchMode = MessageDispatchMode.Default)
        {
            // A null sync and a false sync both mean no subscriber-thread delivery. A null
            // priority falls back to 9.
            return Add(message, handler, sync == true,
                dispatcherPriority.HasValue ? (int)dispatcherPriority.Value : DispatcherPriorityNormal, dispatchMode);
        }

        /// <summary>
        /// 同上，subscriberRequiresSTA 为真时在订阅方线程上收到。
        /// </summary>
        public IMessageSubscription Subscribe(string message, EventHandler<MessageEventArgs> handler,
            bool? subscriberRequiresSTA, DispatcherPriority dispatcherPriority)
        {
            // Forwards in Default mode, where the stored priority plays no part in delivery. A
            // true flag captures the current thread's context.
            return Subscribe(message, handler, sync: subscriberRequiresSTA, dispatcherPriority: dispatcherPriority);
        }

        /// <summary>
        /// 订阅消息，处理方法只取消息参数（在发布方线程上收到）
        /// </summary>
        public IMessageSubscription Subscribe(string message, Action<MessageEventArgs> handler)
        {
            // Checked here because Add only sees the wrapper's delegate, which is never null.
            ArgumentNullException.ThrowIfNull(handler);
            // The wrapper becomes the delegate's Target, which is how the Action overload of
            // Unsubscribe finds it again.
            return Add(message, new ArgsOnlyHandler(handler).Invoke, false, DispatcherPriorityNormal, MessageDispatchMode.Default);
        }

        /// <summary>
        /// 取消该键下这个只取消息参数的处理方法的全部订阅
        /// </summary>
        public void Unsubscribe(string message, Action<MessageEventArgs> handler)
        {
            if (message == null || handler == null)
            {
                return;
            }

            lock (_lock)
            {
                if (_subscriptions.TryGetValue(message, out var list))
                {
                    // Matches by the wrapped Action, so every subscription made with an equal
                    // Action under this key is removed, even one subscribed more than once.
                    list.RemoveAll(s => s.Handler.Target is ArgsOnlyHandler wrapped && wrapped.Handler == handler);
                    if (list.Count == 0)
                    {
                        _subscriptions.Remove(message);
                    }
                }
            }
        }

        /// <summary>Delivers to a handler that takes only the message arguments.</summary>
        private sealed class ArgsOnlyHandler
        {
            public ArgsOnlyHandler(Action<MessageEventArgs> handler) => Handler = handler;

            public Action<MessageEventArgs> Handler { get; }

            public void Invoke(object sender, MessageEventArgs e) => Handler(e);
        }

        /// <summary>
        /// 取消该键下这个处理方法的全部订阅
        /// </summary>
        public void Unsubscribe(string message, EventHandler<MessageEventArgs> handler)
        {
            if (message == null || handler == null)
            {
                return;
            }

            lock (_lock)
            {
                if (_subscriptions.TryGetValue(message, out var list))
                {
                    // Subscriptions made with an Action never match here, because their delegate
                    // points at an ArgsOnlyHandler and not at the caller's method.
                    list.RemoveAll(s => s.Handler == handler);
                    if (list.Count == 0)
                    {
                        _subscriptions.Remove(message);
                    }
                }
            }
        }

        /// <summary>
        /// 发布消息，键为 e.Message
        /// </summary>
        public void Publish(object sender, MessageEventArgs e)
        {
            // A null priority lets each Dispatcher-mode subscription use its own stored priority.
            PublishCore(sender, e, null);
        }

        /// <summary>
        /// 发布消息；经 UI 调度器送达的订阅者按 dispatcherPriority 排队
        /// </summary>
        public void Publish(object sender, MessageEventArgs e, DispatcherPriority dispatcherPriority)
        {
            PublishCore(sender, e, (int)dispatcherPriority);
        }

        internal void Remove(MessageSubscription subscription)
        {
            lock (_lock)
            {
                // A second Dispose finds nothing to remove and does nothing.
                if (_subscriptions.TryGetValue(subscription.Message, out var list))
                {
                    list.Remove(subscription);
                    if (list.Count == 0)
                    {
                        _subscriptions.Remove(subscription.Message);
                    }
                }
            }
        }

        private IMessageSubscription Add(string message, EventHandler<MessageEventArgs> handler,
            bool deliverOnSubscriberThread, int priority, MessageDispatchMode dispatchMode)
        {
            ArgumentNullException.ThrowIfNull(message);
            ArgumentNullException.ThrowIfNull(handler);

            // The context is taken on the subscribing thread. On a thread without one, such as a
            // thread-pool thread, it is null and delivery falls back to inline.
            var subscription = new MessageSubscription(this, message, handler,
                deliverOnSubscriberThread ? SynchronizationContext.Current : null, priority, dispatchMode);
            lock (_lock)
            {
                if (!_subscriptions.TryGetValue(message, out var list))
                {
                    list = new List<MessageSubscription>();
                    _subscriptions[message] = list;
                }

                list.Add(subscription);
            }

            return subscription;
        }

        private void PublishCore(object sender, MessageEventArgs e, int? priority)
        {
            ArgumentNullException.ThrowIfNull(e);
            ArgumentNullException.ThrowIfNull(e.Message, nameof(e.Message));

            // A snapshot, so handlers may subscribe or unsubscribe while the message is delivered.
            MessageSubscription[] targets;
            lock (_lock)
            {
                // A key with no subscribers returns before any delivery.
                if (!_subscriptions.TryGetValue(e.Message, out var list))
                {
                    return;
                }

                targets = list.ToArray();
            }

            foreach (var subscription in targets)
            {
                // A priority given by the publisher overrides each subscription's own. For
                // example, Publish with Background queues every Dispatcher subscriber at
                // Background, even one that subscribed at Normal.
                Deliver(subscription, sender, e, priority ?? subscription.Priority);
            }
        }

        private static void Deliver(MessageSubscription subscription, object sender, MessageEventArgs e, int priority)
        {
            switch (subscription.DispatchMode)
            {
                case MessageDispatchMode.Dispatcher:
                    DeliverOnUiDispatcher(subscription, sender, e, priority);
                    break;
                case MessageDispatchMode.Route:
                    // The publisher returns before the handler runs. A handler that throws is
                    // logged through the faulted continuation instead of reaching the publisher.
                    Task.Run(() => subscription.Handler(sender, e)).ContinueWith(
                        t => NLogHelper.LogError(LogModuleType.MessageCenter, $"MessageCenter handler failed: {e.Message}", t.Exception.GetBaseException()),
                        TaskContinuationOptions.OnlyOnFaulted);
                    break;
                case MessageDispatchMode.Default:
                    var context = subscription.SubscriberContext;
                    // Comparing with the current context avoids a post when the publisher already
                    // runs on the subscriber's thread, so the handler then runs inline and
                    // synchronously.
                    if (context != null && context != SynchronizationContext.Current)
                    {
                        // Post returns at once, so the publisher neither waits for the handler nor
                        // sees its exceptions.
                        context.Post(_ => subscription.Handler(sender, e), null);
                    }
                    else
                    {
                        subscription.Handler(sender, e);
                    }
                    break;
                // Immediate, and any other value, lands here and runs inline.
                default:
                    subscription.Handler(sender, e);
                    break;
            }
        }

        /// <summary>
        /// Kept apart so that WPF types load only when a Dispatcher-mode subscription gets a message.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void DeliverOnUiDispatcher(MessageSubscription subscription, object sender, MessageEventArgs e, int priority)
        {
            var dispatcher = System.Windows.Application.Current?.Dispatcher;
            if (dispatcher == null)
            {
                // Without a WPF Application, such as in a console or test host, the handler runs
                // synchronously on the publishing thread.
                subscription.Handler(sender, e);
                return;
            }

            // BeginInvoke queues the call and returns. The int priority is cast back to
            // DispatcherPriority only here.
            dispatcher.BeginInvoke((DispatcherPriority)priority, new Action(() => subscription.Handler(sender, e)));
        }
    }
}
