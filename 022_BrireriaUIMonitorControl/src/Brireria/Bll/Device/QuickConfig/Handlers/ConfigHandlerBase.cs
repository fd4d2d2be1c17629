using brireria.Core.Device.Model.Device;
using brireria.Core.Device.Protocol;
using Brireria.Base.Log;
using Brireria.Bll.Device.QuickConfig.Models;
using Newtonsoft.Json.Linq;

namespace Brireria.Bll.Device.QuickConfig.Handlers
{
    /// <summary>
    /// 一个配置项的导出与导入：导出时逐个子项从设备读出（读不到的子项不写入文件），
    /// 导入时把文件中有的子项逐个写回设备，每个子项给出结果；全部成功才算该项成功
    /// </summary>
    public abstract class ConfigHandlerBase
    {
        protected ConfigHandlerBase(DeviceModel device, string jsonKey)
        {
            Device = device;
            Definition = ConfigDefinitionManager.Instance.GetDefinition(jsonKey);
        }

        /// <summary>
        /// 注册时的设备
        /// </summary>
        public DeviceModel Device { get; }

        public ConfigItemDefinition Definition { get; }

        public string JsonKey => Definition.JsonKey;

        /// <summary>
        /// 读出各子项，键为 subKey；一项也读不到时返回 null
        /// </summary>
        public virtual async Task<JObject> ExportAsync(DeviceModel device, CancellationToken cancellationToken)
        {
            var data = new JObject();
            foreach (var subItem in Definition.SubItems)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var result = await GatewayProtocol.Instance.GetTask<JToken>(device, subItem.Path);
                if (result.IsSuccess && result.Data != null && result.Data.Type != JTokenType.Null)
                {
                    data[subItem.SubKey] = result.Data;
                }
                else
                {
                    NLogHelper.LogWarn($"QuickConfig export skip {JsonKey}.{subItem.SubKey} sn={device?.Sn} code={result.Code}");
                }
            }

            return data.Count > 0 ? data : null;
        }

        public virtual async Task<ImportResult> ImportAsync(DeviceModel device, JObject data, CancellationToken cancellationToken)
        {
            var result = new ImportResult { JsonKey = JsonKey };
            foreach (var subItem in Definition.SubItems)
            {
                if (data?[subItem.SubKey] is not { } value)
                {
                    continue;
                }

                cancellationToken.ThrowIfCancellationRequested();
                var answer = await GatewayProtocol.Instance.PutTask<JToken>(device, subItem.Path, content: value, cancellationToken: cancellationToken);
                result.SubItemResults.Add(new SubItemImportResult
                {
                    SubKey = subItem.SubKey,
                    DisplayName = subItem.SubKey,
                    IsSuccess = answer.IsSuccess,
                    ErrorMessage = answer.IsSuccess ? null : answer.Message ?? answer.Code.ToString(),
                });
            }

            result.IsSuccess = result.SubItemResults.Count > 0 && result.SubItemResults.All(x => x.IsSuccess);
            return result;
        }
    }
}
