/*
 * Wraps program info for LAN publishing. ProgramInfo is fixed at construction, while SolutionType
 * stays settable and defaults to ROW_NUMBER.
 */
using brireria.Core.Device.Model.Publish.Enum;

namespace brireria.Core.Device.Model.Publish
{
	/// <summary>
	/// 局域网节目发布：节目信息与方案类型
	/// </summary>
	public class PublishRequest : BasePublishRequest
	{
		public PublishRequest(programInfoData programInfo)
		{
			ProgramInfo = programInfo;
		}

		public programInfoData ProgramInfo { get; }

		public SolutionType SolutionType { get; set; } = SolutionType.ROW_NUMBER;
	}
}
