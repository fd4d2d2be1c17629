using brireria.Core.Device.Model.Device;

namespace brireria.Core.Device.Control
{
	/// <summary>
	/// 设备仓储基类：持有请求所发往的设备
	/// </summary>
	public abstract class BaseRepository
	{
		protected BaseRepository(DeviceModel deviceModel)
		{
			DeviceModel = deviceModel;
		}

		public DeviceModel DeviceModel { get; }
	}
}
