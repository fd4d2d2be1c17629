/*
 * Declares the JT traffic commands issued to one device. Each command reports asynchronously
 * through a callback rather than a return value. Getters and setters come in pairs over the same
 * model types, and a setter's callback receives that same type. Partial updates are addressed by
 * an integer index. GetPartialUpdateContent alone hands back raw bytes without a ResultData
 * wrapper, so it carries no error code.
 */
using brireria.Core.Device.Model.Protocol;

namespace Brireria.Core.Device.Model.JTTraffic
{
	/// <summary>
	/// JT 交通协议指令
	/// </summary>
	public interface IJTRepository
	{
		void GetFileNameList(JtFileType jtFileNameType, Action<ResultData<JtFileInfo>> onResult);

		void GetPartialUpdateContent(int index, Action<byte[]> action);

		void RemovePartialUpdate(int index, Action<ResultData<bool>> onResult);

		void SendPartialUpdate(int index, byte[] palyData, Action<ResultData<bool>> onResult);

		void GetTextBoxInfo(Action<ResultData<TextBoxInfo>> onResult);

		void SetTextBoxInfo(TextBoxInfo textBoxInfo, Action<ResultData<TextBoxInfo>> onResult);

		void GetVirtualConnection(Action<ResultData<VirtualConnection>> onResult);

		void SetVirtualConnection(VirtualConnection virtualConnection, Action<ResultData<VirtualConnection>> onResult);

		void GetSwitchingProtocol(Action<ResultData<SwitchingProtocol>> onResult);

		void SetSwitchingProtocol(SwitchingProtocol switchingProtocol, Action<ResultData<SwitchingProtocol>> onResult);

		void GetEncryption(Action<ResultData<Encryption>> onResult);

		void SetEncryption(Encryption encryption, Action<ResultData<Encryption>> onResult);

		void GetPublicSDK(Action<ResultData<PublicSdk>> onResult);

		void SetPublicSDK(PublicSdk encryption, Action<ResultData<PublicSdk>> onResult);

		void GetAllProgramContent(Action<ResultData<DeviceNowPlayItem>> onResult);

		void GetCurProgramContent(Action<ResultData<DeviceNowPlayItem>> onResult);

		void SetProgramContent(int id, string content, Action<ResultData<bool>> onResult);

		void RemovePlaylist(int id, Action<ResultData<bool>> onResult);

		/// <summary>
		/// The callback defaults to null, so callers may omit it for both log-socket commands.
		/// </summary>
		void SendStartLogSocketCommand(string serverIp, int serverPort, Action<ResultData<bool>> onResult = null);

		void SendStopLogSocketCommand(Action<ResultData<bool>> onResult = null);
	}
}
