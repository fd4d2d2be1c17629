/*
 * Drives the Word document property panel, which covers several settings. These are page
 * navigation with a one-based current page and a preview list rotated to start there, auto-layout
 * and margin options, a page/scroll display switch, a clamped scroll speed, and a per-page
 * duration. Setting widget data subscribes to the office data's change events, copies its settings
 * into the bound properties, and resets to page 1. Property changes write back into the office
 * data and push the value to the preview looked up by the selected widget's UUID. Auto-layout and
 * margin changes trigger an asynchronous conversion of the document into page images. In page mode
 * UpdateWidgetDuration keeps the widget duration equal to per-page time times page count.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows.Input;
using Microsoft.Practices.Composite.Presentation.Commands;
using Brireria.Base.Log;
using Brireria.Base.Utils.Helper.Office;
using brireria.Core.Device.Model.Device;
using Brireria.Core.Program.Model.Data;
using Brireria.Core.Program.Models.JsonModel.Office;
using Brireria.UI.Common.Helper;
using Brireria.UI.Program.Helper;
using Brireria.UI.Program.qt;
using Brireria.UI.Program.qt.widgets;

namespace Brireria.UI.Program.ViewModel.RightProperty.Office
{
    public class WordPropertyControlViewModel : OfficePropertyControlViewModel
    {
        public WordPropertyControlViewModel()
            : base()
        {
        }

        /// <summary>
        /// Rebuilds the label and button states from CurrentPageIndex and the image count. It then
        /// sends the preview the rotated page list and the widget's duration, and skips the preview
        /// entirely when none is found.
        /// </summary>
        private void UpdateCurrentPageIndex()
        {
            var pageCount = OfficeData?.ImagePaths.Count ?? 0;
            // With no pages the label is "---". Otherwise it shows index and count, for example
            // "2/7" for page 2 of 7.
            CurrentPageStr = (pageCount == 0) ? "---" : $"{CurrentPageIndex}/{pageCount}";

            NextPageEnable = pageCount > 1 && CurrentPageIndex < pageCount;
            PrePageEnable = pageCount > 1 && CurrentPageIndex > 1;
            
            var previewDocument = PreviewManager.Instance.GetWidgetPreview(SelectWidget?.Uuid.ToString()) as Brireria.UI.Program.qt.widgets.DocumentWidgetPreview;
            if (previewDocument != null)
            {
                var list = GetImagePaths();
                previewDocument.SetPictureList(list);
                if (SelectWidget != null)
                {
                    previewDocument.SetWidgetDuration(SelectWidget.Duration);
                }
            }
        }

        private List<string> GetImagePaths()
        {
            var pageCount = OfficeData?.ImagePaths.Count ?? 0;
            if (OfficeData == null || pageCount == 0)
            {
                return new List<string>(); 
            }
            // For page 2 of [p1,p2,p3,p4] this returns the new list [p2,p3,p4,p1]. Page 1, or an
            // index beyond the count, returns the data's own ImagePaths list.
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
        /// One-based: 1 is the first page.
        /// </summary>
        private int _currentPageIndex = 1;

        public int CurrentPageIndex
        {
            get => _currentPageIndex;
            set => SetProperty(ref _currentPageIndex, value);
        }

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

        /// <summary>
        /// Mirrors OfficeData.IsAuto. A change writes IsAuto and starts a reconversion of the
        /// document.
        /// </summary>
        private bool _isCheckedWordAutoLayout = false;

        public bool IsCheckedWordAutoLayout
        {
            get => _isCheckedWordAutoLayout;
            set => SetProperty(ref _isCheckedWordAutoLayout, value);
        }

        private long _onePageDuration = 1000;
        private bool _isCheckedPlayTypeScroll;

        public long OnePageDuration
        {
            get => _onePageDuration;
            set => SetProperty(ref _onePageDuration, value);
        }

        public bool IsCheckedPlayTypeScroll
        {
            get => _isCheckedPlayTypeScroll;
            set => SetProperty(ref _isCheckedPlayTypeScroll, value);
        }

        private int _speedStep = 3;

        public int SpeedStep
        {
            get => _speedStep;
            // Values outside 1–10 are clamped before storing, for example 0 becomes 1. The stored
            // value is what the SpeedStep case writes into the scroll effect.
            set => SetProperty(ref _speedStep, Math.Clamp(value, 1, 10));
        }

        private brireria.Core.Device.Model.Device.DeviceModel? _deviceModel;
        /// <summary>
        /// Keeps the device model for IsDurationEnabled, then raises that property so bindings
        /// re-read it.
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
                NLogHelper.LogDebug($"Word媒体播放时长控制：IsDurationEnabled = {!inCapbilityUpdateEnabled} (能力集IsSupportPageDuration: {inCapbilityUpdateEnabled})");
                return !inCapbilityUpdateEnabled;
            }
        }

        private ICommand? _prePageCommand;

        public ICommand PrePageCommand 
        {
            get
            {
                // The command is created once, on first read. Its can-execute predicate always
                // returns true, so the handler checks the page bounds.
                return _prePageCommand ?? (_prePageCommand = new DelegateCommand<object>(OnPrePageCommand!, (arg) =>
                {
                    return true;
                }));
            }
        }
        
        private void OnPrePageCommand(object obj)
        {
            // Stops at page 1. The index change refreshes the label and preview through
            // OnPropertyChanged.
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

            // select widget uuid change
            if (OfficeData != null)
            {
                // remove event listener if exists
                OfficeData.PropertyChanged -= OfficeDataOnPropertyChanged;
                // add event listener
                OfficeData.PropertyChanged += OfficeDataOnPropertyChanged;

                // These assignments route through OnPropertyChanged whenever they change a value.
                // A different auto-layout value starts a reconversion, and a different per-page
                // duration is written back and recomputes the widget duration.
                IsCheckedWordAutoLayout = OfficeData.IsAuto;
                MaxAnimation = OfficeData.OnePageDuration;
                OnePageDuration = OfficeData.OnePageDuration;
                // Pixel-based speed is turned off on load, which matches the SpeedStep handler.
                OfficeData.ScrollAttributes.Effect.SpeedByPixelEnable = false;
                IsCheckedPlayTypeScroll = OfficeData.Type == Brireria.Core.Program.Models.Enums.SwitchingType.Scroll;
                // A stored speed outside 1–10 is clamped here, and the clamped value is then
                // written back through the SpeedStep case.
                SpeedStep = OfficeData.ScrollAttributes.Effect.Speed;
            }

            CurrentPageIndex = 1;
            // Called directly in addition to the index reset, so the label, buttons and preview
            // are rebuilt for the new data.
            UpdateCurrentPageIndex();
        }

        /// <summary>
        /// Handles changes raised by the office data object. Preview updates are skipped when no
        /// preview is found, but the data is still saved.
        /// </summary>
        private void OfficeDataOnPropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            var preview = PreviewManager.Instance.GetWidgetPreview(SelectWidget?.Uuid.ToString()) as Brireria.UI.Program.qt.widgets.DocumentWidgetPreview;
            if (preview != null)
            {
                switch (e.PropertyName)
                {
                    case nameof(OfficeData.ImagePaths):
                        // A new image list refreshes the label, the button states, and the rotated
                        // list shown in the preview.
                        UpdateCurrentPageIndex();
                        break;
                    case nameof(OfficeData.InAnimationDuration):
                        preview.SetEffectDuration((int)(OfficeData?.InAnimationDuration ?? 1000));
                        break;
                    case nameof(OfficeData.HasMargin):
                        if (SelectWidget == null) break;
                        // A margin change starts an asynchronous conversion of the document into
                        // page images.
                        ReLoadOfficePictureList(SelectWidget);
                        break;
                    case nameof(OfficeData.InAnimationType):
                        // A missing animation type sends 0.
                        preview.SetEffectType(OfficeData?.InAnimationType ?? 0);
                        break;
                }
                
            } 

            SaveWidgetData();
        }

        protected override void OnPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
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
                    // Navigating to another page refreshes the label, the buttons, and the rotated
                    // preview list.
                    UpdateCurrentPageIndex();
                    break;
                case nameof(SelectedAnimationType):
                    if (SelectedAnimationType != null && preview != null)
                    {
                        // Sends effect type 0 instead of Mvalue when no widget is selected.
                        preview.SetEffectType(SelectWidget != null ? SelectedAnimationType!.Mvalue : 0);
                    }
                    break;
                case nameof(IsCheckedWordAutoLayout):
                    if (SelectWidget != null && OfficeData != null)
                    {
                        OfficeData.IsAuto = IsCheckedWordAutoLayout;
                        // Writes the option into the data first, then reconverts. On success the
                        // reconversion sends the new page list and recomputes the duration.
                        ReLoadOfficePictureList(SelectWidget);
                    }
                    break;
                case nameof(OnePageDuration):
                {
                    if (SelectWidget != null && OfficeData != null)
                    {
                        OfficeData.OnePageDuration = OnePageDuration;
                        MaxAnimation = OnePageDuration;
                        // Recomputes the total before the preview is updated, for example 1500 × 4
                        // pages = 6000. The preview always gets the per-page time, and gets the
                        // total only in page mode.
                        UpdateWidgetDuration();
                        preview?.SetWidgetPageDuration((int)OfficeData.OnePageDuration);
                        if (OfficeData.Type != Brireria.Core.Program.Models.Enums.SwitchingType.Scroll && preview != null)
                        {
                            preview.SetWidgetDuration(SelectWidget.Duration);
                        }
                    }
                    break;
                }
                case nameof(IsCheckedPlayTypeScroll):
                    if (OfficeData != null && SelectWidget != null)
                    {
                        OfficeData.Type = IsCheckedPlayTypeScroll ? Brireria.Core.Program.Models.Enums.SwitchingType.Scroll : Brireria.Core.Program.Models.Enums.SwitchingType.Page;
                        preview?.SetDisplayType(OfficeData.Type);

                        // Switching to page mode recomputes the total from the page count.
                        // Switching to scroll keeps the existing duration. Both paths re-send the
                        // duration to the preview.
                        if (!IsCheckedPlayTypeScroll)
                        {
                            UpdateWidgetDuration();
                            preview?.SetWidgetDuration(SelectWidget.Duration);
                        }
                        else
                        {
                            preview?.SetWidgetDuration(SelectWidget.Duration);
                        }
                        SaveWidgetData();
                    }
                    break;
                case nameof(SpeedStep):
                    if (OfficeData != null)
                    {
                        // SpeedStep is already clamped to 1–10 by its setter. Pixel-based speed is
                        // turned off so the step value is the one stored.
                        OfficeData.ScrollAttributes.Effect.Speed = SpeedStep;
                        OfficeData.ScrollAttributes.Effect.SpeedByPixelEnable = false;
                        preview?.SetWidgetScrollSpeed(SpeedStep);
                        SaveWidgetData();
                    }
                    break;
            }

        }

        /// <summary>
        /// reload picture list then pass to preview
        /// </summary>
        public void ReloadOfficePictureList()
        {
            if (SelectWidget != null)
            {
                ReLoadOfficePictureList(SelectWidget);
            }
        }

        /// <summary>
        /// Shows the loading indicator and converts the given widget's document asynchronously. The
        /// preview is looked up from SelectWidget at call time and captured for the callback. On
        /// success, and only if the same widget is still selected, the freshly rotated list is sent
        /// and the duration recomputed. The indicator is hidden for every result code.
        /// </summary>
        private void ReLoadOfficePictureList(WidgetData selectWidget)
        {
            DocumentWidgetPreview? documentWidgetPreview = null;
            var preview = PreviewManager.Instance.GetWidgetPreview(SelectWidget?.Uuid.ToString()) as DocumentWidgetPreview;
            if (preview != null)
            {
                documentWidgetPreview = preview;
            }
            documentWidgetPreview?.SetLoadingShow(true);
            OfficeToImageGroupHelper.OfficeToImageGroup(selectWidget, code =>
            {
                if (code == OfficeHelperResultCode.Success && ReferenceEquals(SelectWidget, selectWidget))
                {
                    documentWidgetPreview?.SetPictureList(GetImagePaths());
                    if (SelectWidget != null && OfficeData != null)
                    {
                        UpdateWidgetDuration();
                    }
                }
                documentWidgetPreview?.SetLoadingShow(false);
            });
        }

        /// <summary>
        /// update media duration
        /// </summary>
        private void UpdateWidgetDuration()
        {
            // Does nothing without a selected widget and office data, or in scroll mode, where the
            // widget's duration is left as it is.
            if (SelectWidget == null || OfficeData == null)
            {
                return;
            }
            if (OfficeData.Type == Brireria.Core.Program.Models.Enums.SwitchingType.Scroll)
            {
                return;
            }
            var pageCount = OfficeData.ImagePaths.Count;
            // The total is per-page time times page count, for example 1000 × 3 = 3000. An empty
            // image list gives 0.
            SelectWidget.Duration = OfficeData.OnePageDuration * pageCount;
        }
    }
}
