/*
 * Backs the property panel for a picture widget: it offers the entrance animation types as a flat
 * list and grouped by type, tracks the chosen animation, its display name and the timeline length,
 * and writes edits into the selected WidgetData and its live preview from PreviewManager.
 * OnSetWidgetData detaches the three PropertyChanged handlers, copies the animation selection and
 * duration from the widget, then reattaches them, so that copy raises no save. Widget changes,
 * aspect-ratio lock changes and this view model's own changes each end in a save. A command copies
 * the current picture's timing and entrance animation to the picture widgets of the same
 * container, and language changes refresh the animation names.
 */
using Config;
using Brireria.Core.Program.Model.Data;
using Brireria.Core.Program.Models.JsonModel;
using Microsoft.Practices.Composite.Presentation.Commands;
using Brireria.Base.Log;
using Brireria.Base.Utils.Helper;
using brireria.Core.Device.Model.Device;
using Brireria.Core.Program.Models.Enums;
using Brireria.UI.Common.View;
using Brireria.UI.Program.qt;
using Brireria.UI.Program.qt.widgets;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows.Input;

namespace Brireria.UI.Program.ViewModel.RightProperty.Image
{
    internal class CommonImagePropertyViewModel : ImagePropertyBaseViewModel
    {
        /// <summary>
        /// Flat list of animation members; GroupAnimationType is built from it once in the
        /// constructor, so both hold the same MemberValue instances.
        /// </summary>
        public List<MemberValue> AnimationTypeList
        {
            get => _animationTypeList;
            set => SetProperty(ref _animationTypeList, value);
        }

        public ObservableCollection<GroupData> GroupAnimationType
        {
            get => _groupAnimationType;
            set => SetProperty(ref _groupAnimationType, value);
        }

        /// <summary>
        /// Raising PropertyChanged here makes ModelPropertyChanged write the member's Mvalue into
        /// the widget's InAnimation.Type and the preview.
        /// </summary>
        public MemberValue SelectedAnimationType
        {
            get => selectedAnimationType;
            set => SetProperty(ref selectedAnimationType, value);
        }

        // 动画时间轴长度
        public long MaxAnimation
        {
            get => _maxAnimation;
            set => SetProperty(ref _maxAnimation, value);
        }

        public string AnimationName
        {
            get => _AnimationName;
            // Besides storing the name, this decides whether the timeline length is editable: it
            // is disabled only when the name equals the localized "AnimationType1" resource, and
            // enabled for any other value, null included.
            set
            {
                SetProperty(ref _AnimationName, value);
                //不允许修改
                if (value == ResourceDictionaryManager.GetResource("AnimationType1"))
                {
                    IsMaxAnimationEnabled = false;
                }
                else
                {
                    IsMaxAnimationEnabled = true;
                }
            }
        }

        public bool IsMaxAnimationEnabled
        {
            get => _isMaxAnimationEnabled;
            set => SetProperty(ref _isMaxAnimationEnabled, value);
        }

        public string AnimationButtonImage
        {
            get => _animationButtonImage;
            set => SetProperty(ref _animationButtonImage, value);
        }

        public CommonImagePropertyViewModel()
        {
            CommonAppConfig.AppLanguageChanged += LangChanged;

            AnimationTypeList = new MemberValue().GetAnimationTypeList();
            // Groups members by their Type; for example, three members of one Type and two of
            // another give two GroupData entries, each with its own ObservableCollection of those
            // members.
            var groupedData = AnimationTypeList
               .GroupBy(p => p.Type)
               .Select(g => new GroupData
               {
                   Key = g.Key,
                   Items = new ObservableCollection<MemberValue>(g.ToList())
               });
            GroupAnimationType = new ObservableCollection<GroupData>(groupedData);
            // Every command's can-execute returns true, so the buttons are never disabled by this
            // class.
            InAnimationDurationChange = new DelegateCommand<object>(OnInAnimationDurationChange, (arg) => true);
            AnimationSearchCommand = new DelegateCommand<object>(OnAnimationSearchCommand, (arg) => true);
            ApplyAllPicture = new DelegateCommand<object>(OnApplyAllPicture, (arg) => true);

            // Attached here as well as in OnSetWidgetData, which removes it and adds it back
            // around its own updates.
            PropertyChanged += ModelPropertyChanged;
        }

        private void LangChanged(object sender, Config.LanguageType e)
        {
            try
            {
                NLogHelper.LogDebug($"InAnimationPicker LangChanged {e}", nameof(LangChanged));
                // The lists are copied and handed to the static updaters, which refresh the
                // members and group keys in place for the new language.
                var typel = AnimationTypeList.ToList();
                MemberValue.UpdateMember(typel);
                var k = GroupAnimationType.ToList();
                GroupData.UpdateKey(k);
                // Reassigning the localized member name keeps AnimationName in the new language
                // and recomputes IsMaxAnimationEnabled against the new "AnimationType1" text.
                if (selectedAnimationType?.Member is not null)
                {
                    AnimationName = selectedAnimationType.Member;
                }
            }
            catch (Exception e1)
            {
                // A failure while switching language is only logged; the panel keeps its old
                // texts.
                NLogHelper.LogError("多语言异常", e1);
            }
        }

        private void SelectWidgetPropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            var priview = PreviewManager.Instance.GetWidgetPreview(SelectWidget?.Uuid.ToString());


            // Refreshed on every widget property change, not only Duration; 0 when no widget is
            // selected.
            MaxAnimation = SelectWidget == null ? 0 : SelectWidget.Duration;
            switch (e.PropertyName)
            {
                // A Duration change goes to the preview first and is saved with the recalculation
                // flag set; RepeatCount changes are not saved from here, and any other property is
                // saved plainly.
                case nameof(SelectWidget.Duration):
                    priview?.SetWidgetDuration(SelectWidget == null ? 0 : SelectWidget.Duration);
                    SaveWidgetDataWithDurationRecalculate(true);
                    break;
                case nameof(SelectWidget.RepeatCount):
                    break;
                default:
                    SaveWidgetData();
                    break;

            }

        }

        private void AspectRatioPropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            // Only the IsLocked property reacts; nameof yields just "IsLocked".
            if (e.PropertyName == nameof(SelectWidget.Border.AspectRatio.IsLocked) && SelectWidget != null)
            {
                if (PreviewManager.Instance.GetWidgetPreview(SelectWidget.Uuid.ToString()) is PictureWidgetPreview pictureWidget)
                {
                    pictureWidget.UpdateAspectRatioLock();
                }
                if (SelectWidget.Border?.AspectRatio is not null)
                {
                    // Locked maps to "ORIGINAL_SIZE", unlocked to "FULL".
                    SelectWidget.DisplayRatio = SelectWidget.Border.AspectRatio.IsLocked ? "ORIGINAL_SIZE" : "FULL";
                }
                SaveWidgetData();
            }
        }

        private void ModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            WidgetPreviewBase? priview = null;
            if (SelectWidget is not null)
            {
                priview = PreviewManager.Instance.GetWidgetPreview(SelectWidget.Uuid.ToString());
            }

            // An animation change writes Mvalue (0 when nothing is selected) to the widget and the
            // picture preview, then falls through to the save below; the four names listed next
            // return without saving, and any other property name of this view model is saved.
            switch (e.PropertyName)
            {
                case nameof(SelectedAnimationType):
                    if (SelectWidget is not null && SelectWidget.InAnimation is not null)
                    {
                        SelectWidget.InAnimation.Type = SelectedAnimationType?.Mvalue ?? 0;
                        if (priview is PictureWidgetPreview p)
                        {
                            p.SetWidgetEffectType(SelectWidget?.InAnimation?.Type ?? 0);
                        }
                        
                    }
                    break;
                case nameof(SelectWidget):
                case nameof(SelectWidgetContainer):
                case nameof(IsDurationVisible):
                case nameof(IsDurationEnabled):
                    return;
            }
            SaveWidgetData();
        }


        public ICommand InAnimationDurationChange { get; set; }
        public void OnInAnimationDurationChange(object obj)
        {
            WidgetPreviewBase? priview = null;
            if (SelectWidget is not null)
            {
                priview = PreviewManager.Instance.GetWidgetPreview(SelectWidget.Uuid.ToString());
            }
            if (priview is PictureWidgetPreview p)
            {
                // Passes the widget's InAnimation.Duration as is, or 0 when no widget is selected.
                p.SetWidgetEffectDuration(SelectWidget == null || SelectWidget.InAnimation.Duration == 0 ? 0 : SelectWidget.InAnimation.Duration);
            }
            SaveWidgetData();
        }

        public ICommand AnimationSearchCommand { get; set; }
        public void OnAnimationSearchCommand(object obj)
        {
            // Arguments other than a MemberValue are ignored; the name is set before the
            // selection.
            if (obj is MemberValue MemberItem)
            {
                AnimationName = MemberItem.Member;
                SelectedAnimationType = MemberItem;
            }
        }

        #region 装饰条 计时图片 应用到所有图片计时轮播

        // 视口图片应用到所有
        public ICommand ApplyAllPicture { get; set; }
        public void OnApplyAllPicture(object obj)
        {
            if (SelectWidgetContainer?.Contents?.Widgets == null || SelectWidget is null) return;

            // Each widget of the container is visited.
            var widgetListTmp = SelectWidgetContainer.Contents.Widgets;
            if (widgetListTmp is not null)
            {
                foreach (var items in widgetListTmp)
                {
                    if (items is null) continue;

                    // Enum.Parse is case-sensitive and throws for a Type string that is not a
                    // MediaTypeEnum name, which ends the loop before the save and the success tip.
                    MediaTypeEnum a = (MediaTypeEnum)Enum.Parse(typeof(MediaTypeEnum), items.Type);
                    if (IsPictureLikeMedia(a))
                    {
                        OnApplyPic(items, a);
                    }
                }
            }
            // A single save with recalculation covers all the widgets changed above, then a
            // success tip is shown.
            SaveWidgetDataWithDurationRecalculate(true);
            ResultBox.Instance.ShowResult(ResourceDictionaryManager.GetResource("Control_ModeSuccessTip"), Common.Enum.ResultType.Success, 3);
        }

        private static bool IsPictureLikeMedia(MediaTypeEnum mediaTypeEnum)
        {
            return mediaTypeEnum == MediaTypeEnum.PICTURE
                || mediaTypeEnum == MediaTypeEnum.SPLIT_SYNC_PICTURE;
        }

        // 图片数据
        private void OnApplyPic(WidgetData item, MediaTypeEnum mediaTypeEnum)
        {
            // Duration and repeat count are copied for both picture types; the entrance animation
            // is copied only for PICTURE.
            if (SelectWidget is null || item is null) return;

            var widgetPreview = PreviewManager.Instance.GetWidgetPreview(item.Uuid.ToString());
            widgetPreview?.SetWidgetDuration(SelectWidget.Duration);
            item.RepeatCount = SelectWidget.RepeatCount;
            item.Duration = SelectWidget.Duration;
            if (mediaTypeEnum is MediaTypeEnum.PICTURE)
            {
                // With no picture preview for the target, the method returns before the animation
                // is copied to the data as well as to the preview.
                if (widgetPreview is not PictureWidgetPreview pictureWidgetPreview) return;
                var sourceInAnimation = SelectWidget.InAnimation;
                var targetInAnimation = item.InAnimation;
                if (sourceInAnimation is null || targetInAnimation is null) return;
                targetInAnimation.Type = sourceInAnimation.Type;
                targetInAnimation.Duration = sourceInAnimation.Duration;

                pictureWidgetPreview.SetWidgetEffectType(sourceInAnimation.Type);
                pictureWidgetPreview.SetWidgetEffectDuration(sourceInAnimation.Duration);
            }
        }


        #endregion

        /// <summary>
        /// Handlers are removed first so the selection and duration updates below cause no saves,
        /// and are added back at the end.
        /// </summary>
        protected override void OnSetWidgetData(WidgetData? value)
        {
            if (value is not null)
            {
                value.PropertyChanged -= SelectWidgetPropertyChanged;
                PropertyChanged -= ModelPropertyChanged;
                if (value.Border?.AspectRatio is not null)
                {
                    value.Border.AspectRatio.PropertyChanged -= AspectRatioPropertyChanged;
                }
                
                // The loop has no break, so the last member whose Mvalue matches the widget's
                // InAnimation.Type wins.
                if (AnimationTypeList is not null && AnimationTypeList.Count > 0)
                {
                    foreach (var item in AnimationTypeList)
                    {
                        if (item.Mvalue == Convert.ToInt32(value.InAnimation.Type))
                        {
                            SelectedAnimationType = item;
                            AnimationName = item.Member;
                        }
                    }
                    // When nothing is selected, the member with Mvalue 0 is selected;
                    // AnimationName is not set in this case.
                    if (SelectedAnimationType is null)
                    {
                        SelectedAnimationType = AnimationTypeList.FirstOrDefault(x => x.Mvalue == 0);
                    }
                }

                MaxAnimation = value.Duration;
                string resourceName = ResourceDictionaryManager.GetResource("Program_Picture");
                // The localized resource is used as the format pattern with ZOrder as its only
                // argument.
                WidgetOrderName = string.Format(resourceName, value.ZOrder);

                value.PropertyChanged += SelectWidgetPropertyChanged;
                PropertyChanged += ModelPropertyChanged;
                if (value.Border?.AspectRatio is not null)
                {
                    value.Border.AspectRatio.PropertyChanged += AspectRatioPropertyChanged;
                }
                
            }
        }
        public override void OnSetDeviceModel(DeviceModel deviceModel)
        {
            base.OnSetDeviceModel(deviceModel);
            // False when the device model or any link of its config chain is null.
            IsSupportAspectRatioLock = deviceModel?.SFConfig?.ConfigInfo?.IsSupportAspectRatioLockCapability ?? false;
        }

        #region Reference

        private List<MemberValue> _animationTypeList;
        private ObservableCollection<GroupData> _groupAnimationType;
        /// <summary>
        /// Read directly by LangChanged, bypassing the property.
        /// </summary>
        private MemberValue selectedAnimationType;
        private long _maxAnimation;
        private string _AnimationName;
        private bool _isMaxAnimationEnabled;
        private string _animationButtonImage;

        #endregion
    }
}
