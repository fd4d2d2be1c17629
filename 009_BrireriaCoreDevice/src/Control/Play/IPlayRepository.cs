/*
 * Play contract: one callback read of sync-play state and two blocking reads, sync play and player
 * version.
 */
using brireria.Core.Device.Model.Protocol;

namespace brireria.Core.Device.Control.Play
{
	/// <summary>
	/// 播放：同步播放、播放器版本
	/// </summary>
	public interface IPlayRepository
	{
		void GetSyncPlay(Action<ResultData<SyncPlay>> onResult);

		ResultData<SyncPlay> GetSyncPlay();

		ResultData<PlayVersion> GetPlayVersion();
	}
}
