/*
 * Publish contract: uploads the given files for a publish request, with progress and final result
 * on separate callbacks and optional cancellation.
 */
using brireria.Core.Device.Control.Publish;
using brireria.Core.Device.Model.Publish;

namespace Brireria.Core.Device.Control.Publish
{
	/// <summary>
	/// 节目发布
	/// </summary>
	public interface IPublishRepository
	{
		void Publish(ProgressCallback progressCallback, RequestCallback requestCallback,
			List<FileDetailInfo> fileDetailInfos, BasePublishRequest basePublishRequest, CancellationTokenSource cancellationTokenSource = null);
	}
}
