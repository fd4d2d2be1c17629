/*
 * Builds a cloud API request for a server node from its PlatformHost and Node; a null node throws
 * ArgumentNullException.
 */
using Brireria.BLL.Cloud.Login.Models;
using Brireria.Base.CloudPlatform;

namespace Brireria.BLL.Cloud.Request
{
    internal static class CloudPlatformClient
    {
        public static ICloudApisRequest ForNode(ServerNode serverNode)
        {
            ArgumentNullException.ThrowIfNull(serverNode);

            return Brireria.Base.CloudPlatform.CloudApisRequest.ForPlatformNode(
                serverNode.PlatformHost,
                serverNode.Node);
        }
    }
}
