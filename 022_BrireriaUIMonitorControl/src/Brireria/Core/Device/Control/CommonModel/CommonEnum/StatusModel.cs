namespace brireria.Core.Device.Control.CommonModel.CommonEnum
{
	/// <summary>
	/// 屏幕状态取值，下发时取名称的大写：电源 OPEN / CLOSE，显示 NORMAL（正常显示）/ BLACK（黑屏）
	/// </summary>
	public enum StatusModel
	{
		OPEN,
		CLOSE,
		Normal,
		NORMAL = Normal,
		Black,
	}
}
