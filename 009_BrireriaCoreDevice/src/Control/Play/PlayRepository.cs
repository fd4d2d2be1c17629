/*
 * Reads sync-play and player-version data from one device; the callback overload uses SendGet,
 * while the others call GatewayProtocol.Get directly and return synchronously.
 */
using brireria.Core.Device.Model.Device;
using brireria.Core.Device.Model.Protocol;
using brireria.Core.Device.Protocol;

namespace brireria.Core.Device.Control.Play
{
	public class PlayRepository : BaseRepository, IPlayRepository
	{
		/// <summary>
		/// Shared by the callback and blocking GetSyncPlay overloads so both hit the same path.
		/// </summary>
		private const string SyncPlayPath = "/terminal/core/v1/play/sync";

		public PlayRepository(DeviceModel deviceModel) : base(deviceModel)
		{
		}

		public void GetSyncPlay(Action<ResultData<SyncPlay>> onResult) => SendGet(SyncPlayPath, onResult);

		public ResultData<SyncPlay> GetSyncPlay() => GatewayProtocol.Instance.Get<SyncPlay>(DeviceModel, SyncPlayPath);

		public ResultData<PlayVersion> GetPlayVersion() => GatewayProtocol.Instance.Get<PlayVersion>(DeviceModel, "/terminal/core/v1/play/version");
	}
}
