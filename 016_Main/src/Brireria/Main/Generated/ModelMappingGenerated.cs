using Brireria.UI.ModelMapping.Mapping;

namespace Brireria.Main.Generated
{
    /// <summary>
    /// 启动时向映射注册表登记各部件中标有 [ModelAdapter] 的适配器（每个适配器一行）
    /// </summary>
    public static class ModelMappingGenerated
    {
        public static void Register(ModelAdapterRegistry registry)
        {
        }
    }
}
