namespace Brireria.Core.Device.Model.JTTraffic
{
	/// <summary>
	/// JT 指令码（帧首字节）。设备回应的首字节为指令码加一。
	/// </summary>
	public enum InstructionCode : byte
	{
		/// <summary>选择节目文件，回应 0x12</summary>
		SetPlayProgramName = 0x11,
		/// <summary>节目单，回应 0x1C</summary>
		SetPlayListSend = 0x1B,
		/// <summary>全部播放内容，回应 0x3B</summary>
		AllPlayIngContent = 0x3A,
		/// <summary>局部（实时）更新，回应 0x89</summary>
		RealTimeUpdate = 0x88,
		/// <summary>删除节目单，回应 0xAE</summary>
		RemovePlaylist = 0xAD,
		/// <summary>文件名列表，回应 0xB9</summary>
		GetFileNameList = 0xB8,
		/// <summary>发送节目内容，回应 0xF9</summary>
		SetPlayProgramSend = 0xF8,
	}
}
