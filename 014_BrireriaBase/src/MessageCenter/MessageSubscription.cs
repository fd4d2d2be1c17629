namespace Base.MessageCenter
{
    /// <summary>
    /// One handler registered under one key. The dispatcher priority is kept as its int value so
    /// that nothing on the default path loads WPF types.
    /// </summary>
    internal sealed class MessageSubscription : IMessageSubscription
    {
        private readonly MessageCenter _owner;

        public MessageSubscription(MessageCenter owner, string message, EventHandler<MessageEventArgs> handler,
            SynchronizationContext subscriberContext, int priority, MessageDispatchMode dispatchMode)
        {
            _owner = owner;
            Message = message;
            Handler = handler;
            SubscriberContext = subscriberContext;
            Priority = priority;
            DispatchMode = dispatchMode;
        }

        public string Message { get; }

        public EventHandler<MessageEventArgs> Handler { get; }

        /// <summary>
        /// The subscribing thread's context, captured only when delivery on that thread was asked for.
        /// </summary>
        public SynchronizationContext SubscriberContext { get; }

        public int Priority { get; }

        public MessageDispatchMode DispatchMode { get; }

        public void Dispose()
        {
            _owner.Remove(this);
        }
    }
}
