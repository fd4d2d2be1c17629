/*
 * Forwards start, stop and get requests for a device straight to the injected
 * ITbPublicSdkRepository and returns the repository's task as is, without awaiting it. The
 * repository is the only state it holds. TbPublicSdkCoreFactory builds it with a gateway-backed
 * TbPublicSdkRepository.
 */
using brireria.Core.Device.Model.Device;
using brireria.Core.Device.Model.Protocol;
using Brireria.Core.Device.Model.TbPublicSdk;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Brireria.Core.Device.Control.TbPublicSdk
{
    public sealed class TbPublicSdkCore : ITbPublicSdkCore
    {
        private readonly ITbPublicSdkRepository _repository;

        /// <summary>
        /// The repository is stored without a null check, so a null argument only shows up when a
        /// method is called.
        /// </summary>
        public TbPublicSdkCore(ITbPublicSdkRepository repository)
        {
            _repository = repository;
        }

        /// <summary>
        /// The config, including its Timeout, is passed on untouched, and the repository turns it
        /// into the request timeout.
        /// </summary>
        public Task<ResultData<TbPublicSdkConfig>> StartAsync(DeviceModel device, TbPublicSdkConfig config, CancellationToken cancellationToken)
        {
            return _repository.SendStartAsync(device, config, cancellationToken);
        }

        public Task<ResultData<TbPublicSdkConfig>> StopAsync(DeviceModel device, CancellationToken cancellationToken)
        {
            return _repository.SendStopAsync(device, cancellationToken);
        }

        public Task<ResultData<TbPublicSdkConfig>> GetAsync(DeviceModel device, CancellationToken cancellationToken)
        {
            return _repository.SendGetAsync(device, cancellationToken);
        }
    }
}
