namespace Brireria.Base.Network.WebSocket
{
	/// <summary>
	/// 终端消息的上报通道（网络页只保存该值，未读取其成员）
	/// </summary>
	public enum PostChannel
	{
	}
}
