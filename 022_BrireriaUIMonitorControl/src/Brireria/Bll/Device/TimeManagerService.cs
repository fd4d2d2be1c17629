/*
 * Wraps a TimeManagerRepository for one terminal and turns each repository result into a success
 * or failure callback. The SN constructor looks the device up in DeviceManager and passes null
 * when it is not found.
 */
using brireria.Core.Device;
using brireria.Core.Device.Model.Device;
using Brireria.Core.Device.Control.NetWork.model;
using Brireria.Core.Device.Control.TimeManager;
using Brireria.Core.Device.Control.TimeManager.Model;

namespace Brireria.Bll.Device
{
	/// <summary>
	/// 一台终端的对时查询；成功回调给出数据，失败回调给出错误码（无数据时为 -1）
	/// </summary>
	public class TimeManagerService
	{
		private readonly TimeManagerRepository _repository;

		public TimeManagerService(DeviceModel deviceModel)
		{
			_repository = new TimeManagerRepository(deviceModel);
		}

		/// <summary>
		/// 设备列表中该 SN 的终端
		/// </summary>
		public TimeManagerService(string sn) : this(DeviceManager.Instance.QueryDeviceModelsBySn(sn, out var deviceModel) ? deviceModel : null)
		{
		}

		public void GetCorrectTimeInfo(Action<CorrectTimeConfig> onSuccess, Action<int> onFailed)
		{
			_repository.GetCorrectTimeConfig(result => Dispatch(result, onSuccess, onFailed));
		}

		public void GetNTPServiceInfo(Action<NTPServiceInfo> onSuccess, Action<int> onFailed)
		{
			_repository.GetNtpServiceInfo(result => Dispatch(result, onSuccess, onFailed));
		}

		public void GetZone(Action<TimeAndZone> onSuccess, Action<int> onFailed)
		{
			_repository.GetTimeAndZone(result => Dispatch(result, onSuccess, onFailed));
		}

		/// <summary>
		/// Success needs IsSuccess and non-null Data. Otherwise the code is -1 when result is null
		/// or claims success without data, and result.Code in every other case; a failure with Code
		/// 500 reports 500.
		/// </summary>
		private static void Dispatch<T>(brireria.Core.Device.Model.Protocol.ResultData<T> result, Action<T> onSuccess, Action<int> onFailed) where T : class
		{
			if (result != null && result.IsSuccess && result.Data != null)
			{
				onSuccess?.Invoke(result.Data);
			}
			else
			{
				onFailed?.Invoke(result == null || result.IsSuccess ? -1 : result.Code);
			}
		}
	}
}
