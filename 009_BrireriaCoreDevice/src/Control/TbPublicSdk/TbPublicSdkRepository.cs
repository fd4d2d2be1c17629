/*
 * Sends the start, stop and query requests for a device through the shared GatewayProtocol
 * instance, each to a fixed terminal endpoint, and reads every reply as TbPublicSdkConfig. Start
 * sends the config as the PUT body and uses its Timeout in milliseconds. Stop and get always use
 * the ten-second default.
 */
using brireria.Core.Device.Model.Device;
using brireria.Core.Device.Model.Protocol;
using Brireria.Core.Device.Model.TbPublicSdk;
using brireria.Core.Device.Protocol;
using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace Brireria.Core.Device.Control.TbPublicSdk
{
    public sealed class TbPublicSdkRepository : ITbPublicSdkRepository
    {
        private static readonly TimeSpan DefaultTimeout = TimeSpan.FromSeconds(10);

        public Task<ResultData<TbPublicSdkConfig>> SendStartAsync(DeviceModel device, TbPublicSdkConfig config, CancellationToken cancellationToken)
        {
            return GatewayProtocol.Instance.PutTask<TbPublicSdkConfig>(device, "/terminal/core/v1/server/start/reverse", timeout: ToTimeout(config.Timeout), content: config, cancellationToken: cancellationToken);
        }

        public Task<ResultData<TbPublicSdkConfig>> SendStopAsync(DeviceModel device, CancellationToken cancellationToken)
        {
            return GatewayProtocol.Instance.PutTask<TbPublicSdkConfig>(device, "/terminal/core/v1/server/stop/reverse", timeout: DefaultTimeout, cancellationToken: cancellationToken);
        }

        public async Task<ResultData<TbPublicSdkConfig>> SendGetAsync(DeviceModel device, CancellationToken cancellationToken)
        {
            // The token is not passed to GetTask. WaitAsync only lets the caller stop waiting
            // early, while the request itself keeps running until its own ten-second timeout.
            return await GatewayProtocol.Instance.GetTask<TbPublicSdkConfig>(device, "/terminal/core/v1/server/reverse", timeout: DefaultTimeout)
                .WaitAsync(cancellationToken)
                .ConfigureAwait(false);
        }

        /// <summary>
        /// Non-positive values mean no timeout was given. For example, 2500 gives 2.5 seconds,
        /// while 0 or -1 gives DefaultTimeout, 10 seconds.
        /// </summary>
        private static TimeSpan ToTimeout(long milliseconds)
        {
            if (milliseconds <= 0)
            {
                return DefaultTimeout;
            }

            return TimeSpan.FromMilliseconds(milliseconds);
        }
    }
}
