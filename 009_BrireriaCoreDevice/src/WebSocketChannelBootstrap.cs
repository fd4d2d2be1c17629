/*
 * Subscribes to device status change messages and forwards each one that carries a DeviceModel to
 * WebSocketManager; later Initialize calls return early, so no duplicate subscription is added.
 */
using Base.MessageCenter;
using brireria.Core.Device.Model.Device;
using Brireria.Core.Device.WebSocketChannel;

namespace brireria.Core.Device
{
	/// <summary>
	/// 启动时把设备 WebSocket 通道接到设备状态变化上：设备登录后连接，离线或退出登录后断开
	/// </summary>
	public static class WebSocketChannelBootstrap
	{
		private static bool _initialized;

		public static void Initialize()
		{
			if (_initialized)
			{
				return;
			}
			_initialized = true;
			MessageCenter.Instance.Subscribe("DeviceStatusChanged", (_, e) =>
			{
				if (e.Data is DeviceModel device)
				{
					WebSocketManager.Instance.OnDeviceStatusChanged(device);
				}
			});
		}
	}
}
