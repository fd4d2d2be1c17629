/*
 * Singleton that sends screen power, mode and timed power requests to a screen-status repository,
 * either for the device set through SetDeviceModel or for a device passed in. Power-state reads
 * are checked to be "OPEN" or "CLOSE" and numbered by a shared counter in the order they start.
 * Each accepted read is kept per serial number and published on MessageCenter under
 * SCREEN_STATE_READBACK. When an older read finishes after a newer one, it reports the stored
 * newer state and publishes nothing.
 */
using Brireria.Base.Log;
using Base.MessageCenter;
using Brireria.Base.Threading;
using Brireria.Bll.Model.Device;
using brireria.Core.Device;
using brireria.Core.Device.Control.ScreenStatus;
using brireria.Core.Device.Control.ScreenStatus.Model;
using brireria.Core.Device.Model.Device;
using brireria.Core.Device.Model.Protocol;
using System.Windows.Threading;

namespace Brireria.Bll.Device.Control
{
    /// <summary>
    /// Payload sent with each readback message: the device serial, the state string and the read's
    /// sequence number.
    /// </summary>
    public sealed record ScreenStateReadback(string Sn, string State, long Sequence);

    public class ScreenStatusService
    {
        public const string ScreenStateReadbackMessage = "SCREEN_STATE_READBACK";

        /// <summary>本地错误码（与 Model.Constant.ErrorCode 的 -1001/-1002 不重叠）</summary>
        private enum ErrorCode { CODE_POINTER_NULL = -1003, CODE_RESPONSE_FORMAT_ERROR = -1004 }

        private static readonly ScreenStatusService _instance = new ScreenStatusService();
        public static ScreenStatusService Instance => _instance;
        /// <summary>
        /// One counter for all devices, raised with Interlocked.Increment so reads started at the
        /// same time get different numbers.
        /// </summary>
        private long _screenStateReadSequence;

        /// <summary>
        /// Latest published readback for each serial. Ordinal keys mean serials differing only in
        /// case are separate entries. It is read and written only inside the
        /// UiDispatcherProvider.Invoke callback.
        /// </summary>
        private readonly Dictionary<string, ScreenStateReadback> _publishedScreenStates = new(StringComparer.Ordinal);

        private IScreenStatusRepository? _screenStatusRepository;
        private DeviceModel _deviceModel;
        
        private ScreenStatusService()
        {
            
        }
        
        /// <summary>
        /// Only a TreeDeviceItemModel changes the state; any other tree item is ignored, and the
        /// earlier device and repository stay in place.
        /// </summary>
        public void SetDeviceModel(TreeItemModel treeItemModel)
        {
            if(treeItemModel is TreeDeviceItemModel treeDeviceItemModel)
            {
                NLogHelper.LogInfo("设置设备的屏幕状态参数："+treeDeviceItemModel.Name, "SetDeviceModel");
                _deviceModel = treeDeviceItemModel.DeviceModel;
                DeviceControlRepositories deviceControlRepositories = new DeviceControlRepositories(_deviceModel);
                _screenStatusRepository = deviceControlRepositories.ScreenStatusRepository;
            }
        }
        
        public void GetModel(Action<ResultData<ScreenStatusMode>> onResult)
        {
            _screenStatusRepository?.GetModel(onResult);
        }
        
        public void SetModel(ScreenStatusMode model, Action<ResultData<ScreenStatusMode>> onResult)
        {
            _screenStatusRepository?.SetModel(model, onResult);
        }
        
        /// <summary>
        /// With no device set, the callback gets -1003 at once rather than being skipped.
        /// </summary>
        public void GetScreenState(Action<ResultData<ScreenStatusData>> onResult)
        {
            if (_deviceModel is not null)
            {
                ReadScreenState(_deviceModel, _screenStatusRepository, onResult);
                return;
            }

            onResult.Invoke(ResultData<ScreenStatusData>.Error((int)ErrorCode.CODE_POINTER_NULL));
        }

        public void GetScreenState(DeviceModel device, Action<ResultData<ScreenStatusData>> onResult)
        {
            // A fresh repository is built for this device on each call, so the device stored by
            // SetDeviceModel is not touched.
            var repository = new DeviceControlRepositories(device).ScreenStatusRepository;
            ReadScreenState(device, repository, onResult);
        }

        private void ReadScreenState(
            DeviceModel device,
            IScreenStatusRepository? repository,
            Action<ResultData<ScreenStatusData>> onResult)
        {
            if (repository is null)
            {
                onResult.Invoke(ResultData<ScreenStatusData>.Error((int)ErrorCode.CODE_POINTER_NULL));
                return;
            }

            // The number is taken before the request is sent, so it follows start order, not
            // finish order.
            var sequence = Interlocked.Increment(ref _screenStateReadSequence);
            repository.GetScreenState(result =>
            {
                // A failed result, a null result or a result with no data goes straight to the
                // caller below, unchanged and not published.
                if (result is not null && result.IsSuccess && result.Data is not null)
                {
                    var screenState = result.Data.Status;
                    // Any other value, including null or "open" in lower case, is reported as
                    // -1004 without being stored.
                    if (screenState is not ("OPEN" or "CLOSE"))
                    {
                        onResult.Invoke(ResultData<ScreenStatusData>.Error(
                            (int)ErrorCode.CODE_RESPONSE_FORMAT_ERROR,
                            "Unknown screen power state"));
                        return;
                    }

                    UiDispatcherProvider.Invoke(() =>
                    {
                        if (string.IsNullOrWhiteSpace(device.Sn))
                        {
                            onResult.Invoke(ResultData<ScreenStatusData>.Error(
                                (int)ErrorCode.CODE_RESPONSE_FORMAT_ERROR,
                                "Missing device SN for screen state readback"));
                            return;
                        }

                        // Example: read A gets sequence 5 and read B gets 6. B finishes first and
                        // stores "OPEN". When A later returns "CLOSE", 5 <= 6, so A's caller gets
                        // "OPEN" and no message is sent.
                        if (_publishedScreenStates.TryGetValue(device.Sn, out var currentState) &&
                            sequence <= currentState.Sequence)
                        {
                            onResult.Invoke(ResultData<ScreenStatusData>.Success(
                                new ScreenStatusData { Status = currentState.State },
                                sn: device.Sn));
                            return;
                        }

                        var readback = new ScreenStateReadback(
                            device.Sn,
                            result.Data.Status,
                            sequence);
                        // The entry is stored before publishing, so a read finishing afterwards is
                        // compared against this sequence.
                        _publishedScreenStates[device.Sn] = readback;

                        // The message is sent at DataBind priority, after the entry has been
                        // stored.
                        MessageCenter.Instance.Publish(
                            this,
                            new MessageEventArgs(ScreenStateReadbackMessage, readback),
                            DispatcherPriority.DataBind);

                        onResult.Invoke(result);
                    }, UiDispatchPriority.High);
                    return;
                }

                onResult.Invoke(result);
            });
        }
        
        /// <summary>
        /// Without a current repository this does nothing and the callback never fires, unlike the
        /// overload that takes a device, which reports -1003.
        /// </summary>
        public void SetScreenState(ScreenStatusData state, Action<ResultData<ScreenStatusData>> onResult)
        {
            _screenStatusRepository?.SetScreenState(state, onResult);
        }

        public void SetScreenState(
            DeviceModel device,
            ScreenStatusData state,
            Action<ResultData<ScreenStatusData>> onResult)
        {
            // A new repository is built for the given device on each call, separate from the
            // current device.
            var repository = new DeviceControlRepositories(device).ScreenStatusRepository;
            if (repository is null)
            {
                onResult.Invoke(ResultData<ScreenStatusData>.Error((int)ErrorCode.CODE_POINTER_NULL));
                return;
            }

            repository.SetScreenState(state, onResult);
        }
        
        public void GetTimingScreenState(Action<ResultData<ScreenStatusSolution>> onResult)
        {
            _screenStatusRepository?.GetTimingScreenState(onResult);
        }
        
        public void SetTimingScreenState(ScreenStatusSolution solution, Action<ResultData<object>> onResult)
        {
            _screenStatusRepository?.SetTimingScreenState(solution, onResult);
        }
    }
} 
