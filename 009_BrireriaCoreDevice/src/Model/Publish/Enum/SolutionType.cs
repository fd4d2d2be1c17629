namespace brireria.Core.Device.Model.Publish.Enum
{
	/// <summary>
	/// 发布到设备的方案类型
	/// </summary>
	public enum SolutionType
	{
		ROW_NUMBER,
		DISCOVER,
	}
}
