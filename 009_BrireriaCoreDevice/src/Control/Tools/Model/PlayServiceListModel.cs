/*
 * Reply of GetPlayServiceListInfo; ServiceInfos starts empty, so an omitted key leaves an empty
 * list.
 */
using Newtonsoft.Json;

namespace Brireria.Core.Device.Control.Tools.Model
{
	/// <summary>
	/// 设备上的播控服务列表
	/// </summary>
	public class PlayServiceListModel
	{
		[JsonProperty("serviceInfos")]
		public List<ServiceModel> ServiceInfos { get; set; } = new List<ServiceModel>();
	}
}
