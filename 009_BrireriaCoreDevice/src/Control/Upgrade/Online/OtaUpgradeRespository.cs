/*
 * Implements the OTA state query as a read of one fixed gateway path, with sending and reply
 * handling left to the base repository built for the given device.
 */
using brireria.Core.Device.Control;
using brireria.Core.Device.Model.Device;
using brireria.Core.Device.Model.Protocol;
using Brireria.Core.Device.Model.Upgrade;

namespace Brireria.Core.Device.Control.Upgrade.Online
{
	public class OtaUpgradeRespository : BaseRepository, IOtaUpgradeRespository
	{
		public OtaUpgradeRespository(DeviceModel deviceModel) : base(deviceModel)
		{
		}

		/// <summary>
		/// The path and callback go straight to SendGet, which reports the reply to onResult as
		/// OtaUpgradeState.
		/// </summary>
		public void GetUpgradeState(Action<ResultData<OtaUpgradeState>> onResult) => SendGet("/terminal/core/v1/upgrade/ota/state", onResult);
	}
}
