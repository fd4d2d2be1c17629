/*
 * Imports the screen topology item through the base handler. Only when that import succeeds, it
 * flags the result for a completion step that carries the file's screenConfig token. When the user
 * finishes, CompleteTopologyImportAsync sends a PUT to the finished path. If the gateway reports
 * success, it calls the reboot warning and returns true; otherwise it returns false.
 */
using brireria.Core.Device.Model.Device;
using brireria.Core.Device.Protocol;
using Brireria.Base.Log;
using Brireria.Bll.Device.QuickConfig.Models;
using Newtonsoft.Json.Linq;

namespace Brireria.Bll.Device.QuickConfig.Handlers
{
    /// <summary>
    /// 快速配置：屏幕拓扑（箱体连线）。写入后设备仍停在配屏显示，需在用户点“完成”时
    /// 通知设备结束配屏（CompleteTopologyImportAsync），设备随后重启生效
    /// </summary>
    public class ScreenTopologyHandler : ConfigHandlerBase
    {
        private const string FinishedPath = "/terminal/core/v1/screen/config/finished";

        public ScreenTopologyHandler(DeviceModel device) : base(device, "screenTopology")
        {
        }

        /// <summary>
        /// 完成导入所需的数据：已写入的屏幕配置
        /// </summary>
        public class CompleteTopologyData
        {
            public JToken ScreenConfig { get; set; }
        }

        public override async Task<ImportResult> ImportAsync(DeviceModel device, JObject data, CancellationToken cancellationToken)
        {
            // The base import does the writing. A failed result is returned untouched, so the
            // caller is never asked to finish a topology that was not written.
            var result = await base.ImportAsync(device, data, cancellationToken);
            if (result.IsSuccess)
            {
                result.RequiresCompleteAction = true;
                // This is null when data is null or lacks screenConfig.
                // CompleteTopologyImportAsync only checks that this object exists, not its
                // ScreenConfig.
                result.CompleteActionData = new CompleteTopologyData { ScreenConfig = data?["screenConfig"] };
            }

            return result;
        }

        /// <summary>
        /// 通知设备结束配屏；设备接受时先回调 onRebootWarning（设备将重启）
        /// </summary>
        public async Task<bool> CompleteTopologyImportAsync(DeviceModel device, CompleteTopologyData data, Action onRebootWarning)
        {
            if (device == null || data == null)
            {
                return false;
            }

            var answer = await GatewayProtocol.Instance.PutTask<JToken>(device, FinishedPath);
            if (!answer.IsSuccess)
            {
                NLogHelper.LogWarn($"QuickConfig screenTopology finished notice failed sn={device.Sn} code={answer.Code}");
                return false;
            }

            onRebootWarning?.Invoke();
            return true;
        }
    }
}
