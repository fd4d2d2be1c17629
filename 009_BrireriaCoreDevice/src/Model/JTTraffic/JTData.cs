/*
 * Builds the raw JT frame sent through the gateway and serializes it under trafficData.
 */
using Newtonsoft.Json;

namespace Brireria.Core.Device.Model.JTTraffic
{
	/// <summary>
	/// 经网关透传的 JT 帧：指令码、参数字节，再接内容字节
	/// </summary>
	public class JTData
	{
		public JTData()
		{
		}

		public JTData(InstructionCode instructionCode, byte[] content, byte[] parameters)
		{
			var frame = new List<byte> { (byte)instructionCode };
			// Null parameters or content are skipped, so new JTData(code, null, null) yields a
			// one-byte frame. Parameters are placed before content even though content is passed
			// first.
			if (parameters != null)
			{
				frame.AddRange(parameters);
			}
			if (content != null)
			{
				frame.AddRange(content);
			}
			TrafficData = frame.ToArray();
		}

		/// <summary>
		/// 帧字节（JSON 中为 base64）
		/// </summary>
		[JsonProperty("trafficData")]
		public byte[] TrafficData { get; set; }
	}
}
