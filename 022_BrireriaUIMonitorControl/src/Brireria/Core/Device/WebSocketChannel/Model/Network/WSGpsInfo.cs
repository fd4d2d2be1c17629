/*
 * Declares a GPS push model that has no properties.
 */
namespace Brireria.Core.Device.WebSocketChannel.Model.Network
{
	public class WSGpsInfo
	{
	}
}
