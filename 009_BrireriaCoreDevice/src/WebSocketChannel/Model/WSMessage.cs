namespace Brireria.Core.Device.WebSocketChannel.Model
{
	/// <summary>
	/// 设备 WebSocket 推送消息：{ "topic": "...", "data": {...} }
	/// </summary>
	public class WSMessage<T>
	{
		public string topic { get; set; }

		public T data { get; set; }

		public T GetData()
		{
			return data;
		}
	}
}
