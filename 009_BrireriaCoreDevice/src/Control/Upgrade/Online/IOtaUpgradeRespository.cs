/*
 * Declares one query for the device's OTA upgrade state; the result comes through a callback, not
 * a return value.
 */
using brireria.Core.Device.Model.Protocol;
using Brireria.Core.Device.Model.Upgrade;

namespace Brireria.Core.Device.Control.Upgrade.Online
{
	/// <summary>
	/// OTA 升级进度查询
	/// </summary>
	public interface IOtaUpgradeRespository
	{
		void GetUpgradeState(Action<ResultData<OtaUpgradeState>> onResult);
	}
}
