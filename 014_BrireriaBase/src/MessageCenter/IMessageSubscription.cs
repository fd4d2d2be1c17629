namespace Base.MessageCenter
{
    /// <summary>
    /// 一次订阅；Dispose 即取消这次订阅
    /// </summary>
    public interface IMessageSubscription : IDisposable
    {
    }
}
