namespace Base.MessageCenter
{
    /// <summary>
    /// 订阅者在哪个线程上收到消息
    /// </summary>
    public enum MessageDispatchMode
    {
        /// <summary>
        /// With deliverOnSubscriberThread, posted to the thread that subscribed (its
        /// SynchronizationContext, e.g. the WPF UI thread); otherwise run on the publisher's thread.
        /// </summary>
        Default = 0,

        /// <summary>
        /// Queued on the WPF UI dispatcher at the message priority (the publisher's if it gave one,
        /// else the subscription's). Without a WPF application, run on the publisher's thread.
        /// </summary>
        Dispatcher = 1,

        /// <summary>
        /// Always run at once on the publisher's thread; thread and priority settings are ignored.
        /// </summary>
        Immediate = 2,

        /// <summary>
        /// Routed to a thread-pool thread, so the publisher never waits for the handler.
        /// </summary>
        Route = 3
    }
}
