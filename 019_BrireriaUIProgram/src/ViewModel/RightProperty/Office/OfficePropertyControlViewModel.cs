/*
 * Base for Office property panels. It holds the selected widget's OfficeData, copies the chosen
 * entry animation into it, and forwards change events to overridable handlers. When a widget is
 * set, it unsubscribes from the previous OfficeData. It takes the metadata either as an OfficeData
 * object or by deserializing its string form. It then writes that object back into the widget and
 * subscribes to it, so later edits land on the widget's own metadata.
 */
using System.ComponentModel;
using Brireria.Base.Utils.Helper;
using Brireria.Core.Program.Model.Data;
using Brireria.Core.Program.Models.JsonModel;
using Brireria.Core.Program.Models.JsonModel.Office;

namespace Brireria.UI.Program.ViewModel.RightProperty.Office
{
    /// <summary>
    /// Office（Word/Excel/PPT/PDF）属性面板的基类：控件元数据 OfficeData、入场特效与其时长上限。
    /// 面板自身属性变化经 OnPropertyChanged(sender, e)、OfficeData 的变化经 OfficeDataOnPropertyChanged 交给子类。
    /// </summary>
    public abstract class OfficePropertyControlViewModel : WidgetPropertyBaseViewModel
    {
        private OfficeData _officeData;
        private MemberValue _selectedAnimationType;
        private long _maxAnimation;

        protected OfficePropertyControlViewModel()
        {
            // Listens to its own changes, so setting SelectedAnimationType reaches
            // OnPropertyChanged and is copied into OfficeData.
            PropertyChanged += OnPropertyChanged;
        }

        /// <summary>
        /// 当前控件的 Office 元数据（Metadata 为 OfficeData 或其 JSON）
        /// </summary>
        public OfficeData OfficeData
        {
            get => _officeData;
            set => SetProperty(ref _officeData, value);
        }

        /// <summary>
        /// 入场特效；选中后写入 OfficeData.InAnimationType
        /// </summary>
        public MemberValue SelectedAnimationType
        {
            get => _selectedAnimationType;
            set => SetProperty(ref _selectedAnimationType, value);
        }

        /// <summary>
        /// 入场特效时长上限（不超过每页时长）
        /// </summary>
        public long MaxAnimation
        {
            get => _maxAnimation;
            set => SetProperty(ref _maxAnimation, value);
        }

        protected override void OnSetWidgetData(WidgetData value)
        {
            // Unsubscribes before OfficeData is replaced, so the previous widget's data no longer
            // reaches the handler.
            if (OfficeData != null)
            {
                OfficeData.PropertyChanged -= OfficeDataOnPropertyChanged;
            }

            // With no metadata, OfficeData becomes null and nothing is subscribed.
            if (value?.Metadata == null)
            {
                OfficeData = null;
                return;
            }

            // Metadata that is not already an OfficeData is turned into a string and deserialized
            // as JSON.
            OfficeData = value.Metadata as OfficeData ?? iJsonConvert.DeserializeObject<OfficeData>(value.Metadata.ToString());
            // If deserialization yields null, the widget's metadata is left as it was and
            // OfficeData stays null.
            if (OfficeData == null)
            {
                return;
            }

            // Storing the object back means later reads of Metadata return this same instance, so
            // edits made here are what gets saved.
            value.Metadata = OfficeData;
            OfficeData.PropertyChanged += OfficeDataOnPropertyChanged;
        }

        /// <summary>
        /// 面板属性变化
        /// </summary>
        protected virtual void OnPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Ignored when there is no OfficeData or no selection; other property names, such as
            // OfficeData itself, pass through unchanged.
            if (e.PropertyName == nameof(SelectedAnimationType) && OfficeData != null && SelectedAnimationType != null)
            {
                OfficeData.InAnimationType = SelectedAnimationType.Mvalue;
            }
        }

        /// <summary>
        /// OfficeData 属性变化
        /// </summary>
        protected virtual void OfficeDataOnPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
        }
    }
}
