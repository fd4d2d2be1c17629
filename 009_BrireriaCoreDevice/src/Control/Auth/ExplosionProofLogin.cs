namespace brireria.Core.Device.Control.Auth
{
	/// <summary>
	/// 防爆登录：失败次数过多，需等待 WaitingTime 秒后再试
	/// </summary>
	public class ExplosionProofLogin : ConnectResult
	{
		public int WaitingTime { get; set; }
	}
}
