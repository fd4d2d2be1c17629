/*
 * Holds one text style for editing and passes every property-change notification this object
 * raises on to PropertyChangedAction. The owning panel sets that action, so any change here
 * reaches it.
 */
using Brireria.Base.Uitls.Models;
using Brireria.Core.Program.Models.JsonModel.RichText;

namespace Brireria.UI.Program.ViewModel.RightProperty
{
    /// <summary>
    /// 一段文字（如 RSS 的标题、发布时间、正文）的字体属性；任一属性变化都通知 PropertyChangedAction
    /// </summary>
    public class TextAttributesBaseViewModel : ViewModelBase
    {
        private TextInfo _textPropertyInfo;

        /// <summary>
        /// 属性变化回调（由所属面板保存组件数据）
        /// </summary>
        public Action PropertyChangedAction { get; set; }

        /// <summary>
        /// 编辑的文字样式
        /// </summary>
        public TextInfo TextPropertyInfo
        {
            get => _textPropertyInfo;
            set => SetProperty(ref _textPropertyInfo, value);
        }

        public TextAttributesBaseViewModel()
        {
            // Subscribed once in the constructor, so every notification from this object,
            // including a new TextPropertyInfo, reaches the action; while the action is unset, the
            // null-conditional call does nothing.
            PropertyChanged += (_, _) => PropertyChangedAction?.Invoke();
        }
    }
}
