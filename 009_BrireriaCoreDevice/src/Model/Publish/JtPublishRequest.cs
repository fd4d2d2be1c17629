/*
 * Immutable JT publish input. The constructor fixes all three values, and isPartiallyPublish keeps
 * its lower-case name as a get-only property.
 */
namespace brireria.Core.Device.Model.Publish
{
	/// <summary>
	/// JT 节目发布：节目号、节目内容（交通协议文本）、是否为局部更新
	/// </summary>
	public class JtPublishRequest : BasePublishRequest
	{
		public JtPublishRequest(int jtProgramId, string context, bool isPartiallyPublish)
		{
			JtProgramId = jtProgramId;
			Context = context;
			this.isPartiallyPublish = isPartiallyPublish;
		}

		public int JtProgramId { get; }

		public string Context { get; }

		public bool isPartiallyPublish { get; }
	}
}
