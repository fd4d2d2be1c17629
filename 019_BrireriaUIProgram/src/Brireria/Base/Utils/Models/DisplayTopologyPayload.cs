/*
 * Carries the source and epoch of a display topology message. TryParse reads them back from
 * untyped message data: a null Source becomes an empty string, and null or any other object yields
 * an empty string and 0.
 */
namespace Brireria.Base.Utils.Models
{
    /// <summary>
    /// 显示拓扑变化（DisplayTopologyChanged / DisplayTopologyStable 消息）的负载：来源与轮次
    /// </summary>
    public class DisplayTopologyPayload
    {
        public DisplayTopologyPayload(string source, int epoch)
        {
            Source = source;
            Epoch = epoch;
        }

        public string Source { get; }

        public int Epoch { get; }

        /// <summary>
        /// 从消息数据取出来源与轮次；不是本负载时返回 (空串, 0)
        /// </summary>
        public static (string source, int epoch) TryParse(object data)
        {
            return data is DisplayTopologyPayload payload
                ? (payload.Source ?? string.Empty, payload.Epoch)
                : (string.Empty, 0);
        }
    }
}
