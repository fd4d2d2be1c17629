namespace brireria.Core.Device.Model.Publish
{
	/// <summary>
	/// 发布请求基类，各发布方式各有子类
	/// </summary>
	public abstract class BasePublishRequest
	{
	}
}
