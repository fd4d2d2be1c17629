/*
 * Extends the PPT page-navigation view model with two more settings: a switch between scroll and
 * page display, and a scroll speed. Each setting is kept in step across three places: the bound
 * property, the widget's office data, and the document preview found by the widget's UUID. Loading
 * widget data copies the display type and speed into the properties. Later property changes write
 * back into the data, push the value to the preview, and save. Per-page duration changes are
 * handled here before the inherited handler is reached. A separate reload converts the document to
 * images again, asynchronously.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using Brireria.Base.Log;
using Brireria.Base.Utils.Helper.Office;
using Brireria.Core.Program.Models.Enums;
using Brireria.UI.Program.Helper;
using Brireria.UI.Program.qt;

namespace Brireria.UI.Program.ViewModel.RightProperty.Office
{
    public sealed class PdfPropertyControlViewModel : PptPropertyControlViewModel
    {
        /// <summary>
        /// True means scroll display and false means page display. OnPropertyChanged maps it onto
        /// OfficeData.Type.
        /// </summary>
        private bool _isCheckedPlayTypeScroll;

        public bool IsCheckedPlayTypeScroll
        {
            get => _isCheckedPlayTypeScroll;
            set => SetProperty(ref _isCheckedPlayTypeScroll, value);
        }

        private int _speedStep = 3;

        public int SpeedStep
        {
            get => _speedStep;
            // Values outside 1–10 are clamped before storing, so 0 becomes 1 and 15 becomes 10.
            // The change then flows through the SpeedStep case into the scroll effect.
            set => SetProperty(ref _speedStep, Math.Clamp(value, 1, 10));
        }

        protected override void OnSetWidgetData(Core.Program.Model.Data.WidgetData value)
        {
            base.OnSetWidgetData(value);
            if (OfficeData == null)
            {
                return;
            }
            // Pixel-based speed is turned off on load, which matches what the SpeedStep handler
            // does on every later change.
            OfficeData.ScrollAttributes.Effect.SpeedByPixelEnable = false;
            // If these assignments change a value, they raise notifications that route through
            // OnPropertyChanged, which writes the value back into the data and saves.
            IsCheckedPlayTypeScroll = OfficeData.Type == SwitchingType.Scroll;
            // A stored speed outside 1–10 is clamped here, and the clamped value is then written
            // back through the SpeedStep case.
            SpeedStep = OfficeData.ScrollAttributes.Effect.Speed;
        }

        protected override void OnPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // This case is caught before base.OnPropertyChanged is called, so the PPT handler
            // never processes this property for PDF widgets. The method returns right after
            // saving.
            if (e.PropertyName == nameof(OnePageDuration))
            {
                if (SelectWidget != null && OfficeData != null)
                {
                    OfficeData.OnePageDuration = OnePageDuration;
                    MaxAnimation = OnePageDuration;
                    var previewDocument = PreviewManager.Instance.GetWidgetPreview(SelectWidget.Uuid.ToString()) as Brireria.UI.Program.qt.widgets.DocumentWidgetPreview;
                    previewDocument?.SetWidgetPageDuration((int)OfficeData.OnePageDuration);
                    // Scroll mode leaves the widget duration alone. Page mode sets it to per-page
                    // time times page count, for example 1000 × 5 pages = 5000.
                    if (OfficeData.Type != SwitchingType.Scroll)
                    {
                        SelectWidget.Duration = OfficeData.OnePageDuration * Math.Max(0, OfficeData.ImagePaths.Count);
                        previewDocument?.SetWidgetDuration(SelectWidget.Duration);
                    }
                }
                SaveWidgetData();
                return;
            }

            base.OnPropertyChanged(sender, e);
            if (OfficeData == null)
            {
                return;
            }
            // The preview can be null when no widget is selected or the preview is not a document
            // preview. Every call below is null-conditional for that reason.
            var previewPdf = PreviewManager.Instance.GetWidgetPreview(SelectWidget?.Uuid.ToString()) as Brireria.UI.Program.qt.widgets.DocumentWidgetPreview;
            switch (e.PropertyName)
            {
                case nameof(IsCheckedPlayTypeScroll):
                    OfficeData.Type = IsCheckedPlayTypeScroll ? SwitchingType.Scroll : SwitchingType.Page;
                    previewPdf?.SetDisplayType(OfficeData.Type);
                    // Switching to page mode recomputes the total duration. Switching to scroll
                    // keeps the existing duration and only re-sends it to the preview.
                    if (!IsCheckedPlayTypeScroll && SelectWidget != null)
                    {
                        SelectWidget.Duration = OfficeData.OnePageDuration * Math.Max(0, OfficeData.ImagePaths.Count);
                        previewPdf?.SetWidgetDuration(SelectWidget.Duration);
                    }
                    else if (SelectWidget != null)
                    {
                        previewPdf?.SetWidgetDuration(SelectWidget.Duration);
                    }
                    SaveWidgetData();
                    break;
                case nameof(SpeedStep):
                    OfficeData.ScrollAttributes.Effect.Speed = SpeedStep;
                    OfficeData.ScrollAttributes.Effect.SpeedByPixelEnable = false;
                    previewPdf?.SetWidgetScrollSpeed(SpeedStep);
                    SaveWidgetData();
                    break;
            }
        }

        /// <summary>
        /// Converts the selected widget's document into page images again. Does nothing when no
        /// widget is selected.
        /// </summary>
        public void ReloadOfficePictureList()
        {
            if (SelectWidget == null)
            {
                return;
            }
            var preview = PreviewManager.Instance.GetWidgetPreview(SelectWidget.Uuid.ToString()) as Brireria.UI.Program.qt.widgets.DocumentWidgetPreview;
            preview?.SetLoadingShow(true);
            // The preview is captured before conversion. Duration is recomputed only on success in
            // page mode while the widget is still selected, and the loading indicator is hidden for
            // every result code.
            var selectWidget = SelectWidget;
            OfficeToImageGroupHelper.OfficeToImageGroup(selectWidget, code =>
            {
                if (code == OfficeHelperResultCode.Success && OfficeData != null && !IsCheckedPlayTypeScroll && ReferenceEquals(SelectWidget, selectWidget))
                {
                    SelectWidget.Duration = OfficeData.OnePageDuration * Math.Max(0, OfficeData.ImagePaths.Count);
                    preview?.SetWidgetDuration(SelectWidget.Duration);
                }
                preview?.SetLoadingShow(false);
            });
        }
    }
}
