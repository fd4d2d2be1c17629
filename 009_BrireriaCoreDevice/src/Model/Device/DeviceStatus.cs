namespace brireria.Core.Device.Model.Device
{
	/// <summary>
	/// 设备状态。NotVisible 与 IPNotSet 之间为正常状态，IPNotSet 起为 IP 分配异常状态。
	/// Offline 取 0：设备树的离线过滤按整数与 DeviceFilterType.Offline（0）比较。
	/// 其余名称是同一状态在各处的别称，取相同的值。
	/// </summary>
	public enum DeviceStatus
	{
		/// <summary>未发现（不在设备列表中）</summary>
		NotVisible = -1,
		/// <summary>离线</summary>
		Offline = 0,
		/// <summary>在线未登录：被搜索到、退出登录、断线后重新上线</summary>
		OnlineNotLogged,
		/// <summary>在线已登录</summary>
		Online,
		/// <summary>拒绝登录</summary>
		RejectLogin,
		/// <summary>密码错误</summary>
		PasswordError,
		/// <summary>签名错误</summary>
		SignError,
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
		Discovered = OnlineNotLogged,
		UnLogin = OnlineNotLogged,
		UnLogined = OnlineNotLogged,
		NotLogin = OnlineNotLogged,
		LogOut = OnlineNotLogged,
		NOT_LOAD = OnlineNotLogged,
		ReConnect = OnlineNotLogged,
		OnlineLogged = Online,
		IN_THE_LINE = Online,
		Login = Online,
		LoginIn = Online,
		LoginOk = Online,
		Logged = Online,
		Connected = Online,
		CONNECTED = Online,
		AuthenticationSuccess = Online,
		DeActivate = NotActivated,
		IpConflict = IPConflict,
		IpEmpty = IPNotSet,
		IpError = SetIpFailed,
	}
}
