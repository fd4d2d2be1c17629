/*
 * Registers model adapters with the registry at startup; at present this is only the one that maps
 * TbPublicSdkAboutModel to TbPublicSdkConfig.
 */
using Brireria.Core.Device.Model.TbPublicSdk;
using Brireria.UI.ModelMapping.Mapping;
using Brireria.UI.MonitorControl.ViewModel.UserControlViewMode;

namespace Brireria.Main.Generated
{
    /// <summary>
    /// 启动时向映射注册表登记各部件中标有 [ModelAdapter] 的适配器（每个适配器一行）
    /// </summary>
    public static class ModelMappingGenerated
    {
        public static void Register(ModelAdapterRegistry registry)
        {
            // Each call pairs a source type and a target type with a new adapter instance.
            registry.Register(typeof(TbPublicSdkAboutModel), typeof(TbPublicSdkConfig), new TbPublicSdkAboutAdapter());
        }
    }
}
