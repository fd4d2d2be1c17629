namespace brireria.Core.Device.Model.Device
{
	/// <summary>
	/// 设备状态。NotVisible 与 IPNotSet 之间为正常状态，IPNotSet 起为 IP 分配异常状态。
	/// 其余名称是同一状态在各处的别称，取相同的值。
	/// </summary>
	public enum DeviceStatus
	{
		/// <summary>未发现</summary>
		NotVisible = 0,
		/// <summary>离线</summary>
		Offline,
		/// <summary>在线（已发现）</summary>
		Online,
		/// <summary>在线未登录</summary>
		OnlineNotLogged,
		/// <summary>登录中</summary>
		LoginIn,
		/// <summary>在线已登录</summary>
		OnlineLogged,
		/// <summary>拒绝登录</summary>
		RejectLogin,
		/// <summary>密码错误</summary>
		PasswordError,
		/// <summary>签名错误</summary>
		SignError,
		/// <summary>重新连接</summary>
		ReConnect,
		/// <summary>超时</summary>
		TimeOut,
		/// <summary>启动中</summary>
		Boot,
		/// <summary>升级中</summary>
		BeingUpgraded,
		/// <summary>升级失败</summary>
		UpgradeFailed,
		/// <summary>未激活</summary>
		NotActivated,
		/// <summary>已注册</summary>
		Registered,
		/// <summary>播放器未注册</summary>
		PlayerUnregistered,
		/// <summary>上位机未注册</summary>
		ViplexUnregistered,
		/// <summary>未加载</summary>
		NOT_LOAD,
		/// <summary>错误</summary>
		Error,
		/// <summary>IP 未设置</summary>
		IPNotSet,
		/// <summary>IP 冲突</summary>
		IPConflict,
		/// <summary>设置 IP 失败</summary>
		SetIpFailed,
		/// <summary>添加失败</summary>
		AddError,

		OFFLINE = Offline,
		LoginOut = Offline,
		Disconnect = Offline,
		NetDisConnect = Offline,
		Lost = Offline,
		IN_THE_LINE = Online,
		Discovered = Online,
		UnLogin = OnlineNotLogged,
		UnLogined = OnlineNotLogged,
		NotLogin = OnlineNotLogged,
		LogOut = OnlineNotLogged,
		Login = OnlineLogged,
		LoginOk = OnlineLogged,
		Logged = OnlineLogged,
		Connected = OnlineLogged,
		CONNECTED = OnlineLogged,
		AuthenticationSuccess = OnlineLogged,
		DeActivate = NotActivated,
		IpConflict = IPConflict,
	}
}
