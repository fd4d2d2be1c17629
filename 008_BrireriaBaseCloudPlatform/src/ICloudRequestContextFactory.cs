/*
 * Supplies the CloudRequestContext that CloudApisRequest reads once per request.
 */
using Brireria.Base.Network.Http.Interface;

namespace Brireria.Base.CloudPlatform;

public interface ICloudRequestContextFactory
{
    CloudRequestContext Create();
}
