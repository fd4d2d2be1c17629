/*
 * Describes one layout window on the program canvas: its identity, stacking order, play policy,
 * background, audio group, and nested layout, border, fold and contents objects. Each serialized
 * property is set through SetProperty of ViewModelBase. Layout, Border and Contents start as fresh
 * instances, but Fold starts null, so code that reads Fold must handle it being absent.
 */
using Brireria.Base.Uitls.Models;
using Brireria.Core.Program.Models.JsonModel;
using Newtonsoft.Json;

namespace Brireria.Core.Program.Model.Data
{
    /// <summary>
    /// 窗口：一块布局区域，按 PickPolicy 播放其中的组件
    /// </summary>
    public class WidgetContainerData : ViewModelBase
    {
        public int Id { get => _id; set => SetProperty(ref _id, value); }
        private int _id;

        public Guid Uuid { get => _uuid; set => SetProperty(ref _uuid, value); }
        /// <summary>
        /// Each new instance gets a fresh random Guid; when JSON is deserialized into the object, a
        /// Uuid present in that JSON replaces it.
        /// </summary>
        private Guid _uuid = Guid.NewGuid();

        public string Name { get => _name; set => SetProperty(ref _name, value); }
        private string _name;

        public bool Enable { get => _enable; set => SetProperty(ref _enable, value); }
        private bool _enable;

        /// <summary>
        /// Stacking order among windows; nothing here checks it, so duplicate or negative values
        /// are kept as given.
        /// </summary>
        public int ZOrder { get => _zOrder; set => SetProperty(ref _zOrder, value); }
        private int _zOrder;

        /// <summary>
        /// 窗口类型（添加时的 MediaTypeEnum 名称）
        /// </summary>
        public string WCtype { get => _wcType; set => SetProperty(ref _wcType, value); }
        private string _wcType;

        /// <summary>
        /// 布局模式：0 由组件生成，1 自定义布局
        /// </summary>
        public int PCType { get => _pcType; set => SetProperty(ref _pcType, value); }
        private int _pcType;

        /// <summary>
        /// 组件播放策略，如 "ORDER"
        /// </summary>
        public string PickPolicy { get => _pickPolicy; set => SetProperty(ref _pickPolicy, value); }
        private string _pickPolicy;

        public string BackgroundColor { get => _backgroundColor; set => SetProperty(ref _backgroundColor, value); }
        private string _backgroundColor;

        public int DuritionType { get => _duritionType; set => SetProperty(ref _duritionType, value); }
        private int _duritionType;

        /// <summary>
        /// 音频编排文件名
        /// </summary>
        public string AudioGroup { get => _audioGroup; set => SetProperty(ref _audioGroup, value); }
        private string _audioGroup;

        public Layout Layout { get => _layout; set => SetProperty(ref _layout, value); }
        /// <summary>
        /// Defaults to an empty Layout, so a window read before any layout is assigned still has
        /// one, though its position and size strings stay null until set.
        /// </summary>
        private Layout _layout = new Layout();

        public Border Border { get => _border; set => SetProperty(ref _border, value); }
        private Border _border = new Border();

        public FoldModel Fold { get => _fold; set => SetProperty(ref _fold, value); }
        private FoldModel _fold;

        public Contents Contents { get => _contents; set => SetProperty(ref _contents, value); }
        private Contents _contents = new Contents();

        /// <summary>
        /// 预览窗口句柄，仅编辑时使用
        /// </summary>
        [JsonIgnore]
        public nint WinId { get; set; }
    }
}
