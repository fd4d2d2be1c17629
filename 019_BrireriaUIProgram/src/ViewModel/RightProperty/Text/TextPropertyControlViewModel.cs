/*
 * Fills the two option lists the text property panel offers when it is constructed: entrance
 * animation types, wrapped in a new observable collection, and the scroll types exactly as
 * MemberValue returns them.
 */
using System.Collections.ObjectModel;
using Brireria.Core.Program.Models.JsonModel;

namespace Brireria.UI.Program.ViewModel.RightProperty.Text
{
    /// <summary>
    /// 文字组件属性面板（单行与多行文字）；JT 节目（IsJt）另有语音播报设置
    /// </summary>
    public class TextPropertyControlViewModel : TextPropertyBaseViewModel
    {
        public TextPropertyControlViewModel()
        {
            InAnimationTypeList = new ObservableCollection<MemberValue>(new MemberValue().GetAnimationTypeList());
            ScrollTypeList = MemberValue.GetRSSScrollType();
        }
    }
}
