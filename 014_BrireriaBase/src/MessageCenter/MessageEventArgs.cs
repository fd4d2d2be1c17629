/*
 * Carries one message's key and up to four values. Publish looks up the key, and the other values
 * pass to handlers unchanged.
 */
namespace Base.MessageCenter
{
    /// <summary>
    /// 消息参数：Message 是订阅的键，Data 是本次的值，OldData 是变化前的值（或发布方附带的第二个值）
    /// </summary>
    public class MessageEventArgs : EventArgs
    {
        /// <param name="arg">另一种写法的 data（两者都给出时取 data）</param>
        public MessageEventArgs(string message, object data = null, object oldData = null, object tag = null, object extra = null, object arg = null)
        {
            Message = message;
            // arg only fills in when data is null: data null with arg 5 gives Data 5, while data 3
            // with arg 5 gives 3.
            Data = data ?? arg;
            OldData = oldData;
            Tag = tag;
            Extra = extra;
        }

        /// <summary>
        /// 消息键，发布时按它找到订阅者
        /// </summary>
        public string Message { get; }

        public object Data { get; }

        public object OldData { get; }

        public object Tag { get; }

        public object Extra { get; }
    }
}
