/*
 * One AP channel number, used as an entry of ApChannelList.Result.
 */
namespace brireria.Core.Device.Control.NetWork
{
	public class ApChannelInfo
	{
		public int ApChannel { get; set; }
	}
}
