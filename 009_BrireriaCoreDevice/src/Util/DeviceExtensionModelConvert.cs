/*
 * Converts a device's stream-protocol encryption settings to and from a generic extension record
 * keyed by serial number. The settings pass through a private DTO that is serialized as indented
 * JSON. Reading back falls back to JtProtocolEncryptionConfig.None whenever there is no usable
 * data.
 */
using Newtonsoft.Json;
using Brireria.Base.Utils.Helper;
using Brireria.Core.Device.Control.JTTraffic.Crypto;
using brireria.Core.Device.DAL.DBModel;
using brireria.Core.Device.Model.Device;

namespace brireria.Core.Device.Util;

/// <summary>
/// 设备扩展缓存对象映射。
/// </summary>
internal static class DeviceExtensionModelConvert
{
    /// <summary>
    /// 将流媒体协议加密配置映射为通用扩展实体。
    /// </summary>
    internal static DeviceExtensionEntity ToProtocolEncryptionEntity(string sn, JtProtocolEncryptionConfig config)
    {
        var entity = new DeviceExtensionEntity
        {
            Sn = sn,
            ExtensionKey = 0,
        };
        entity.ExtensionJson = iJsonConvert.SerializeObject(new JtProtocolEncryptionExtensionDto
        {
            EncryptionType = config.EncryptionType,
            SecretKey = config.SecretKey
        }, Formatting.Indented);
        // Called only after ExtensionJson is set, so the entity is prepared with its final
        // content.
        entity.PrepareForPersist();
        return entity;
    }


    /// <summary>
    /// 将通用扩展实体映射为流媒体协议加密配置。
    /// </summary>
    internal static JtProtocolEncryptionConfig FromProtocolEncryptionEntity(DeviceExtensionEntity? entity)
    {
        // A missing record or blank JSON is treated as no encryption rather than as an error.
        if (entity == null || string.IsNullOrWhiteSpace(entity.ExtensionJson))
        {
            return JtProtocolEncryptionConfig.None;
        }

        var data = iJsonConvert.DeserializeObject<JtProtocolEncryptionExtensionDto>(entity.ExtensionJson);
        if (data == null)
        {
            return JtProtocolEncryptionConfig.None;
        }

        return new JtProtocolEncryptionConfig(data.EncryptionType, data.SecretKey);
    }

    /// <summary>
    /// Carries exactly the two fields that are written to and read from ExtensionJson.
    /// </summary>
    private sealed class JtProtocolEncryptionExtensionDto
    {
        public JtTrafficCipherType EncryptionType { get; set; }
        public string SecretKey { get; set; } = string.Empty;
    }
}
