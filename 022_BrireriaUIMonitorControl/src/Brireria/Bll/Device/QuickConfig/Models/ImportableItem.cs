/*
 * Bindable preview row wrapping a ConfigItemDefinition. Its description joins subitem names with
 * "、", using SubKey for any subitem without a display-name resource.
 */
using Brireria.Base.Uitls.Models;

namespace Brireria.Bll.Device.QuickConfig.Models
{
    /// <summary>
    /// 导入预览中的一项：配置文件里有、且已注册处理器的配置项
    /// </summary>
    public class ImportableItem : ViewModelBase
    {
        private bool _isSelected;

        public ImportableItem(ConfigItemDefinition definition)
        {
            Definition = definition;
        }

        public ConfigItemDefinition Definition { get; }

        public string JsonKey => Definition.JsonKey;

        public string DisplayName => Definition.DisplayName;

        /// <summary>
        /// 包含的子项
        /// </summary>
        public string Description => string.Join("、", Definition.SubItems.Select(x => x.DisplayName ?? x.SubKey));

        /// <summary>
        /// Starts false; SetProperty raises change notification so a bound checkbox stays in sync.
        /// </summary>
        public bool IsSelected
        {
            get => _isSelected;
            set => SetProperty(ref _isSelected, value);
        }
    }
}
