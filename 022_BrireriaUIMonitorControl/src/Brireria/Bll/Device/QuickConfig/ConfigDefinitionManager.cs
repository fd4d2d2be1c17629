using Brireria.Bll.Device.QuickConfig.Models;

namespace Brireria.Bll.Device.QuickConfig
{
    /// <summary>
    /// 快速配置的配置项定义：文件中的 jsonKey、显示名称，以及各子项对应的设备网关设置
    /// （与设置页读写同一设置的路径相同，导入后设置页读到导入的值）
    /// </summary>
    public class ConfigDefinitionManager
    {
        private const string Core = "/terminal/core/v1";

        public static ConfigDefinitionManager Instance { get; } = new ConfigDefinitionManager();

        private readonly List<ConfigItemDefinition> _definitions = new List<ConfigItemDefinition>
        {
            new ConfigItemDefinition("videoSource", "QuickConfig_Item_VideoSource",
                new SubItemDefinition("mode", Core + "/video/mode"),
                new SubItemDefinition("policy", Core + "/video/policy"),
                new SubItemDefinition("zoom", Core + "/video/zoom"),
                new SubItemDefinition("hdmi", Core + "/video/hdmi"),
                new SubItemDefinition("edid", Core + "/video/edid")),
            new ConfigItemDefinition("screenState", "Control_ScreenState",
                new SubItemDefinition("mode", Core + "/screen/status/mode"),
                new SubItemDefinition("timing", Core + "/screen/status/timing")),
            new ConfigItemDefinition("timeSync", "Control_TimeSynchronization",
                new SubItemDefinition("correct", Core + "/time/correct", "Control_TimeSynchronization")),
            new ConfigItemDefinition("playConfig", "Control_PlayManagement",
                new SubItemDefinition("sync", Core + "/play/sync"),
                new SubItemDefinition("volume", Core + "/screen/volume", "PlayControl_BaseAudioValue")),
            new ConfigItemDefinition("network", "Control_Network",
                new SubItemDefinition("ethernet", Core + "/network/ethernet", "Control_NetWire"),
                new SubItemDefinition("detection", Core + "/network/detection", "ScreenCtl_Detection")),
            new ConfigItemDefinition("cloudServer", "CloudPlatform",
                new SubItemDefinition("calrano", Core + "/server/calrano"),
                new SubItemDefinition("care", Core + "/server/care")),
            new ConfigItemDefinition("peripheral", "Control_Peripherals",
                new SubItemDefinition("sensor", Core + "/external/sensor"),
                new SubItemDefinition("rf", Core + "/external/rf")),
            new ConfigItemDefinition("powerManagement", "QuickConfig_Item_PowerManagement",
                new SubItemDefinition("funPower", Core + "/power/function"),
                new SubItemDefinition("relay", Core + "/power/relay/label")),
            new ConfigItemDefinition("screenTopology", "QuickConfig_Item_ScreenTopology",
                new SubItemDefinition("screenConfig", Core + "/screen/config")),
        };

        private ConfigDefinitionManager()
        {
        }

        public ConfigItemDefinition GetDefinition(string jsonKey)
        {
            return _definitions.FirstOrDefault(x => x.JsonKey == jsonKey);
        }

        public SubItemDefinition GetSubItemDefinition(string jsonKey, string subKey)
        {
            return GetDefinition(jsonKey)?.SubItems.FirstOrDefault(x => x.SubKey == subKey);
        }
    }
}
