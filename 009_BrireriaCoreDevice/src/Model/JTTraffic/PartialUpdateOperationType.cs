/*
 * Byte codes selecting whether a partial update is sent or removed.
 */
namespace Brireria.Core.Device.Model.JTTraffic
{
	/// <summary>
	/// 局部更新操作
	/// </summary>
	public enum PartialUpdateOperationType : byte
	{
		Send = 0x01,
		Remove = 0x02,
	}
}
