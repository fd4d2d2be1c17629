/*
 * Builds the persisted capabilities record for a device serial number, storing the
 * supported-function config and the firmware version info as JSON text.
 */
using brireria.Core.Device.DAL.DBModel;
using brireria.Core.Device.Model.Auth;
using brireria.Core.Device.Model.Device;
using Brireria.Base.Utils.Helper;

namespace brireria.Core.Device.Util;

/// <summary>
/// 设备能力缓存对象映射。
/// </summary>
internal static class DeviceCapabilitiesModelConvert
{
    /// <summary>
    /// 将运行时版本信息和能力对象映射为持久化实体。
    /// </summary>
    internal static DeviceCapabilitiesEntity ToDbEntity(string sn, FirmwareVersionInfo? firmwareVersion, SupportedFunctionConfig? supportedFunctionConfig)
    {
        // A null input is stored as an empty string rather than as the JSON text for null, so an
        // absent value is saved as empty.
        return new DeviceCapabilitiesEntity
        {
            Sn = sn,
            CapabilitiesJson = supportedFunctionConfig == null ? string.Empty : iJsonConvert.SerializeObject(supportedFunctionConfig),
            VersionJson = firmwareVersion == null ? string.Empty : iJsonConvert.SerializeObject(firmwareVersion),
        };
    }
}
