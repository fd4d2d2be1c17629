namespace Brireria.Core.Program.Model.Data
{
    /// <summary>
    /// 长屏折叠：节目画布（Fold*）按 Orientation 折入设备显示区域（Real*）
    /// </summary>
    public class FoldModel
    {
        /// <summary>
        /// 被拆分组件的 Uuid
        /// </summary>
        public string Uuid { get; set; }

        public bool Enable { get; set; }

        /// <summary>
        /// 折叠段数
        /// </summary>
        public int Count { get; set; }

        /// <summary>
        /// "HORIZONTAL" 或 "VERTICAL"
        /// </summary>
        public string Orientation { get; set; }

        /// <summary>
        /// 节目宽度
        /// </summary>
        public int FoldWidth { get; set; }

        /// <summary>
        /// 节目高度
        /// </summary>
        public int FoldHeight { get; set; }

        /// <summary>
        /// 设备显示宽度
        /// </summary>
        public int RealWidth { get; set; }

        /// <summary>
        /// 设备显示高度
        /// </summary>
        public int RealHeight { get; set; }

        public SourceRect SourceRect { get; set; }

        /// <summary>
        /// 跨折叠线组件拆出的各段区域
        /// </summary>
        public List<LayoutBase> LayoutItems { get; set; } = new List<LayoutBase>();
    }
}
