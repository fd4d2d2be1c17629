using Brireria.Base.Log;
using brireria.Core.Device;
using brireria.Core.Device.Control.CommonModel.CommonEnum;
using brireria.Core.Device.Control.ScreenStatus.Model;
using brireria.Core.Device.Model.Device;
using brireria.Core.Device.Model.Protocol;
using brireria.Core.Device.Protocol;

namespace Brireria.Bll.Device.Control
{
	/// <summary>
	/// 画面控制：自测画面（纯色、渐变、网格）、关闭自测、黑屏与正常显示。
	/// 请求发往最近一次 SetDeviceModel 给定的设备；未设置设备时请求不发出，回调也不会被调用。
	/// </summary>
	public class DisplayControlService
	{
		private const string TestPath = "/terminal/core/v1/screen/test";

		public static DisplayControlService Instance { get; } = new DisplayControlService();

		private DeviceModel _deviceModel;

		private DisplayControlService()
		{
		}

		public void SetDeviceModel(DeviceModel deviceModel)
		{
			if (deviceModel == null)
			{
				return;
			}

			NLogHelper.LogInfo("设置画面控制服务的设备：" + deviceModel.Sn, "SetDeviceModel");
			_deviceModel = deviceModel;
		}

		/// <summary>
		/// 纯色自测，color 为 0xRRGGBB
		/// </summary>
		public void SetSolidColorTest(int color, Action<ResultData<object>> onResult) => SendTest("/solidcolor", new { color }, onResult);

		/// <summary>
		/// 渐变自测，orientation 0 横向、1 纵向
		/// </summary>
		public void SetGradientTest(int color, int orientation, Action<ResultData<object>> onResult) => SendTest("/gradient", new { color, orientation }, onResult);

		/// <summary>
		/// 网格自测，gridMode 1 垂直、2 水平、4 左上到右下、8 左下到右上
		/// </summary>
		public void SetGridTest(int gridMode, Action<ResultData<object>> onResult) => SendTest("/grid", new { gridMode }, onResult);

		/// <summary>
		/// 关闭自测画面，恢复正常显示
		/// </summary>
		public void CloseTest(Action<ResultData<object>> onResult)
		{
			if (_deviceModel == null)
			{
				return;
			}

			new DeviceControlRepositories(_deviceModel).DisplayControlRepository.CloseTest(onResult);
		}

		/// <summary>
		/// isOpen 为 true 时亮屏（正常显示，屏幕状态 OPEN），false 时黑屏（CLOSE）
		/// </summary>
		public void SetBlackScreenValue(bool isOpen, Action<ResultData<ScreenStatusData>> onResult)
		{
			if (_deviceModel == null)
			{
				return;
			}

			var state = new ScreenStatusData { Status = (isOpen ? StatusModel.OPEN : StatusModel.CLOSE).ToString().ToUpper() };
			new DeviceControlRepositories(_deviceModel).ScreenStatusRepository.SetScreenState(state, onResult);
		}

		private void SendTest<T>(string path, object content, Action<ResultData<T>> onResult)
		{
			if (_deviceModel == null)
			{
				return;
			}

			GatewayProtocol.Instance.PutAsync(onResult == null ? null : new GatewayProtocolCallBack<T>(onResult), _deviceModel, TestPath + path, content: content);
		}
	}
}
