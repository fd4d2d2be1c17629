/*
 * Sends one PUT with no body to the device's test-screen close path via BaseRepository; a null
 * onResult means no callback is passed.
 */
using brireria.Core.Device.Model.Device;
using brireria.Core.Device.Model.Protocol;

namespace brireria.Core.Device.Control.DisplayControl
{
	/// <summary>
	/// 画面控制（自测画面）
	/// </summary>
	public class DisplayControlRepository : BaseRepository
	{
		public DisplayControlRepository(DeviceModel deviceModel) : base(deviceModel)
		{
		}

		/// <summary>
		/// 关闭自测画面，恢复正常显示
		/// </summary>
		public void CloseTest(Action<ResultData<object>> onResult)
		{
			SendPut("/terminal/core/v1/screen/test/close", null, onResult);
		}
	}
}
