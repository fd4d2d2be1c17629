/*
 * Backs the page-navigation part of a document property panel. It tracks a one-based current page,
 * a "current/total" label, and whether the previous and next buttons are enabled. It also feeds
 * the preview a page list rotated so it starts at the current page. Setting widget data copies the
 * per-page duration and resets to page 1. Changes to the page index, animation type and per-page
 * duration are written into the office data, forwarded to the preview looked up by widget UUID,
 * and saved. Changes raised by the office data itself, such as a new image list or new animation
 * settings, reach the preview through OfficeDataOnPropertyChanged.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows.Input;
using Microsoft.Practices.Composite.Presentation.Commands;
using Brireria.Base.Log;
using brireria.Core.Device.Model.Device;
using Brireria.Core.Program.Model.Data;
using Brireria.Core.Program.Models.JsonModel.Office;
using Brireria.UI.Program.qt;

namespace Brireria.UI.Program.ViewModel.RightProperty.Office
{
    public class PptPropertyControlViewModel : OfficePropertyControlViewModel
    {

        public PptPropertyControlViewModel() : base()
        {
            
        }

        /// <summary>
        /// 更新当前页index数
        /// </summary>
        private void UpdateCurrentPageIndex(int index)
        {
            CurrentPageIndex = index;
            var pageCount = OfficeData?.ImagePaths.Count ?? 0;
            // With no pages the label is "---". Otherwise it shows index and count, for example
            // "2/5" for page 2 of 5.
            CurrentPageStr = (pageCount == 0) ? "---" : $"{CurrentPageIndex}/{pageCount}";

            // A single page disables both buttons. At page 1 of 5 only next is enabled, and at
            // page 5 of 5 only previous is enabled.
            NextPageEnable = pageCount > 1 && CurrentPageIndex < pageCount;
            PrePageEnable = pageCount > 1 && CurrentPageIndex > 1;
            var previewDocument = PreviewManager.Instance.GetWidgetPreview(SelectWidget?.Uuid.ToString()) as Brireria.UI.Program.qt.widgets.DocumentWidgetPreview;
            if (previewDocument != null)
            {
                // The preview receives the list starting at the current page, then the widget's
                // current total duration.
                var list = GetImagePaths();
                previewDocument.SetPictureList(list);
                if (SelectWidget != null)
                {
                    previewDocument.SetWidgetDuration(SelectWidget.Duration);
                }
            }
        }

        /// <summary>
        /// 获取当前页到末尾存储图片的路径
        /// </summary>
        /// <returns></returns>
        private List<string> GetImagePaths()
        {
            var pageCount = OfficeData?.ImagePaths.Count ?? 0;
            if (OfficeData == null || pageCount == 0)
            {
                return new List<string>(); 
            }
            // For page 3 of [p1,p2,p3,p4,p5] this returns [p3,p4,p5,p1,p2] as a new list. For page
            // 1, or an index outside 1..count, it returns the data's own ImagePaths list rather
            // than a copy.
            if (CurrentPageIndex > 1 && CurrentPageIndex <=pageCount)
            {
                var leadingPages = OfficeData.ImagePaths.GetRange(0, CurrentPageIndex - 1).ToList();
                var rotatedPages = OfficeData.ImagePaths.GetRange(CurrentPageIndex - 1, pageCount - CurrentPageIndex + 1).ToList();
                rotatedPages.AddRange(leadingPages);
                return rotatedPages;
            }
            else
            {
                return OfficeData.ImagePaths;
            }
        }

        /// <summary>
        /// One-based: 1 is the first page. It is reset to 1 whenever non-null widget data is set.
        /// </summary>
        private int _currentPageIndex = 1;

        public int CurrentPageIndex
        {
            get => _currentPageIndex;
            set => SetProperty(ref _currentPageIndex, value);
        }
        
        /// <summary>
        /// This initial text is replaced as soon as UpdateCurrentPageIndex runs for a widget.
        /// </summary>
        private string _currentPageStr = "1/1";

        public string CurrentPageStr
        {
            get => _currentPageStr;
            set => SetProperty(ref _currentPageStr, value);
        }
        
        private bool _prePageEnable = false;

        public bool PrePageEnable
        {
            get => _prePageEnable;
            set => SetProperty(ref _prePageEnable, value);
        }

        private bool _nextPageEnable = false;

        public bool NextPageEnable
        {
            get => _nextPageEnable;
            set => SetProperty(ref _nextPageEnable, value);
        }

        private long _onePageDuration = 1000;


        public long OnePageDuration
        {
            get => _onePageDuration;
            set => SetProperty(ref _onePageDuration, value);
        }

        private brireria.Core.Device.Model.Device.DeviceModel? _deviceModel;
        /// <summary>
        /// Keeps the device model for IsDurationEnabled, then raises that property so bindings
        /// re-read it against the new device.
        /// </summary>
        public override void OnSetDeviceModel(DeviceModel deviceModel)
        {
            base.OnSetDeviceModel(deviceModel);
            _deviceModel = deviceModel;
            RaisePropertyChanged(nameof(IsDurationEnabled));
        }

        public bool IsDurationEnabled
        {
            get
            {
                // 全国监装模式下 IsDurationEnabled 恒为 false
                if (IsJt)
                    return false;
                // Returns the inverse of the device's IsSupportPageDuration, so a device that
                // reports support yields false. Every read writes a debug log line.
                var inCapbilityUpdateEnabled = _deviceModel.IsSupportPageDuration();
                NLogHelper.LogDebug($"PPT媒体播放时长控制：IsDurationEnabled = {!inCapbilityUpdateEnabled} (能力集IsSupportPageDuration: {inCapbilityUpdateEnabled})");
                return !inCapbilityUpdateEnabled;
            }
        }

        private ICommand? _prePageCommand;

        public ICommand PrePageCommand 
        {
            get
            {
                // The command is created once, on first read. Its can-execute predicate always
                // returns true, so the handler itself checks the page bounds.
                return _prePageCommand ?? (_prePageCommand = new DelegateCommand<object>(OnPrePageCommand!, (arg) =>
                {
                    return true;
                }));
            }
        }
        
        private void OnPrePageCommand(object obj)
        {
            // Stops at page 1. The resulting CurrentPageIndex change refreshes the label, the
            // buttons and the preview through OnPropertyChanged.
            if (CurrentPageIndex > 1)
            {
                CurrentPageIndex--;
            }
        }
        
        private ICommand? _nextPageCommand;

        public ICommand NextPageCommand 
        {
            get
            {
                return _nextPageCommand ?? (_nextPageCommand = new DelegateCommand<object>(OnNextPageCommand!, (arg) =>
                {
                    return true;
                }));
            }
        }

        private void OnNextPageCommand(object obj)
        {
            var pageCount = OfficeData?.ImagePaths.Count ?? 0;
            // Stops at the last page. With no office data pageCount is 0, so the index never
            // moves.
            if (CurrentPageIndex < pageCount)
            {
                CurrentPageIndex++;
            }
        }

        protected override void OnSetWidgetData(WidgetData? value)
        {
            base.OnSetWidgetData(value);
            if (value == null)
            {
                return;
            }

            if (OfficeData != null)
            {
                // If this changes OnePageDuration, it raises a notification that writes the value
                // back into the data and recomputes the widget duration in OnPropertyChanged.
                OnePageDuration = OfficeData.OnePageDuration;
            }

            // Runs on every non-null widget data, so each newly selected widget starts on its
            // first page.
            UpdateCurrentPageIndex(1);
        }


        /// <summary>
        /// 数据属性变化
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        protected override void OfficeDataOnPropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            base.OfficeDataOnPropertyChanged(sender, e);
            var preview = PreviewManager.Instance.GetWidgetPreview(SelectWidget?.Uuid.ToString()) as Brireria.UI.Program.qt.widgets.DocumentWidgetPreview;
            if (preview != null)
            {
                switch (e.PropertyName)
                {
                    case nameof(OfficeData.ImagePaths):
                        // Re-applies the current index so the label, button states and rotated
                        // list match the new image count. If the index now exceeds the count,
                        // GetImagePaths falls back to the unrotated list.
                        UpdateCurrentPageIndex(CurrentPageIndex);
                        break;
                    case nameof(OfficeData.InAnimationDuration):
                        preview.SetEffectDuration((int)(OfficeData?.InAnimationDuration ?? 1000));
                        break;
                    case nameof(OfficeData.InAnimationType):
                        preview.SetEffectType(OfficeData?.InAnimationType ?? 0);
                        break;
                }
                // The effect duration is re-sent after every data change while a preview exists,
                // whichever property changed. A missing duration sends 1000.
                preview.SetEffectDuration((int)(OfficeData?.InAnimationDuration ?? 1000));
            }

            // Saves after every data change, even when no preview was found.
            SaveWidgetData();
        }

        protected override void OnPropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            base.OnPropertyChanged(sender, e);
            
            Brireria.UI.Program.qt.widgets.DocumentWidgetPreview? preview = null;
            var theObj = PreviewManager.Instance.GetWidgetPreview(SelectWidget?.Uuid.ToString()) as Brireria.UI.Program.qt.widgets.DocumentWidgetPreview;
            if (theObj != null)
            {
                preview = theObj;
            }
                
            switch (e.PropertyName)
            {
                case nameof(CurrentPageIndex):
                    UpdateCurrentPageIndex(CurrentPageIndex);
                    break;
                case nameof(SelectedAnimationType):
                    if (SelectedAnimationType != null && preview != null)
                    {
                        // Sends effect type 0 instead of Mvalue when no widget is selected.
                        preview.SetEffectType(SelectWidget != null ? SelectedAnimationType!.Mvalue : 0);
                    }
                    break;
                case nameof(OnePageDuration):
                    if (SelectWidget != null && OfficeData != null)
                    {
                        OfficeData.OnePageDuration = OnePageDuration;
                        MaxAnimation = OnePageDuration;
                        // Page mode only: the duration becomes per-page time times page count, for
                        // example 2000 × 3 = 6000. Scroll mode leaves the widget duration
                        // unchanged.
                        if (OfficeData.Type != Brireria.Core.Program.Models.Enums.SwitchingType.Scroll)
                        {
                            SelectWidget.Duration = OfficeData.OnePageDuration * OfficeData.ImagePaths.Count;
                        }
                        
                        preview?.SetWidgetPageDuration((int)OfficeData.OnePageDuration);
                    }
                    break;
            }

            // Every property change reaching this handler ends in a save, including label and
            // button-state updates.
            SaveWidgetData();
        }
    }
}
