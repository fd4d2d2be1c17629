/*
 * Decides whether an SSH session can start and, for devices that need it, switches SSH on first.
 * PrepareAsync checks in a fixed order: demo mode or virtual device, then SSH support, then online
 * status. Only a 迅屏 device that passes all three is asked to turn on SSH through LogService, and
 * the answer is awaited for at most timeoutMs.
 */
using Brireria.Bll.Device.Log;
using Brireria.Bll.Device.Log.Model;
using brireria.Core.Device.Model.Device;
using brireria.Core.Device.Model.Protocol;
using Config;
using Config.Models;

namespace Brireria.UI.Toolsmenu.SshShell.Services
{
    /// <summary>
    /// 连接前让设备开启 SSH 服务（迅屏；鸿蒙前屏的 SSH 由能力集给出，无需开启）
    /// </summary>
    public class SshShellDevicePreparer
    {
        public enum PrepareResult
        {
            Ready,
            NeedLogin,
            NotSupported,
            PrepareFailed,
            DemoMode
        }

        /// <summary>
        /// 迅屏都支持 SSH；鸿蒙前屏在能力集报 IsSSH 或 IsSSH_SYS 时支持
        /// </summary>
        public static bool IsDeviceSshSupported(DeviceModel device)
        {
            if (device == null)
            {
                return false;
            }

            if (device.DeviceType == DeviceType.迅屏)
            {
                return true;
            }

            // A missing SFConfig, ConfigInfo or DevService reads as unsupported.
            var devService = device.SFConfig?.ConfigInfo?.DevService;
            return device.DeviceType == DeviceType.鸿蒙前屏 && devService != null && (devService.IsSSH || devService.IsSSH_SYS);
        }

        public async Task<PrepareResult> PrepareAsync(DeviceModel device, int timeoutMs, CancellationToken cancellationToken)
        {
            // Demo mode or a virtual device wins over every later check, so such a device never
            // reaches the network step.
            if (CommonAppConfig.AppCurrentWorkModel == AppWorkModel.Demo || device.DeviceType == DeviceType.VirtualDevice)
            {
                return PrepareResult.DemoMode;
            }

            if (!IsDeviceSshSupported(device))
            {
                return PrepareResult.NotSupported;
            }

            // The order matters: an offline device that lacks SSH support reports NotSupported,
            // not NeedLogin.
            if (device.Status != DeviceStatus.Online)
            {
                return PrepareResult.NeedLogin;
            }

            // 鸿蒙前屏 needs no enabling step, so it is Ready once online.
            if (device.DeviceType == DeviceType.鸿蒙前屏)
            {
                return PrepareResult.Ready;
            }

            // RunContinuationsAsynchronously keeps the code after the await from running inside
            // the thread that calls TrySetResult.
            var completion = new TaskCompletionSource<ResultData<object>>(TaskCreationOptions.RunContinuationsAsynchronously);
            // One SSH entry with State 1 and Persisted false is sent, and no other service is
            // included.
            var serviceStatus = new ServiceStatusObj
            {
                ServiceStatuss = new List<ServiceStatusObj.ServiceStatus>
                {
                    new ServiceStatusObj.ServiceStatus { Persisted = false, Type = "SSH", State = 1 }
                }
            };
            LogService.Instance.SetDeviceModel(device);
            LogService.Instance.SetSshAndMonitorWeb(serviceStatus, result => completion.TrySetResult(result));

            // Whichever finishes first wins; an answer that comes after the timeout is ignored,
            // and a cancel ends the delay early.
            var finished = await Task.WhenAny(completion.Task, Task.Delay(timeoutMs, cancellationToken)).ConfigureAwait(false);
            // A cancel is raised as OperationCanceledException instead of being reported as
            // PrepareFailed.
            cancellationToken.ThrowIfCancellationRequested();
            // Ready needs both an in-time answer and a successful result; a timeout or a failed
            // answer gives PrepareFailed.
            return finished == completion.Task && completion.Task.Result.IsSuccess ? PrepareResult.Ready : PrepareResult.PrepareFailed;
        }
    }
}
