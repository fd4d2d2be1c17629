/*
 * Shared base for picture property panels. It offers commands to replace or crop the selected
 * picture, and to rotate or flip it through MediaTransformService. Every rotate and flip goes
 * through RunImageEditAsync, which allows only one transform at a time. _activeImageTransformOp
 * records the running operation, the busy and loading properties and the commands' CanExecute read
 * it, and NotifyImageTransformStateChanged refreshes them whenever it changes. The service's
 * output is applied and saved only if the same widget is still selected.
 */
using BLL.Program;
using Microsoft.Practices.Composite.Presentation.Commands;
using Brireria.Base.Log;
using Brireria.Base.Utils.Helper;
using Brireria.Base.Utils.Models;
using Brireria.Core.Program.MediaTransform;
using Brireria.Core.Program.Models.Enums;
using Brireria.Core.Program.Model.Data;
using Brireria.UI.Common.Enum;
using Brireria.UI.Common.View;
using Brireria.UI.Program.Helper;
using Brireria.UI.Program.qt;
using Brireria.UI.Program.qt.widgets;
using Brireria.UI.Program.View;
using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;

namespace Brireria.UI.Program.ViewModel.RightProperty.Image
{
    /// <summary>
    /// 图片属性视图模型
    /// </summary>
    public abstract class ImagePropertyBaseViewModel : WidgetPropertyBaseViewModel
    {
        /// <summary>
        /// Holds the one transform in progress, or None; every busy and loading flag below is
        /// derived from it.
        /// </summary>
        private ImageTransformUiOp _activeImageTransformOp = ImageTransformUiOp.None;

        protected ImagePropertyBaseViewModel()
        {
            ReplaceBtnCommand = new DelegateCommand<object>(OnReplaceBtnCommand);
            CropCommand = new DelegateCommand<object>(OnCropCommand);
            // Rotate and flip commands are disabled while any transform runs; replace and crop
            // have no such condition.
            RotateCommand = new DelegateCommand<object>(OnRotateClockwise, _ => !IsImageTransformBusy);
            RotateCounterClockwiseCommand = new DelegateCommand<object>(OnRotateCounterClockwise, _ => !IsImageTransformBusy);
            FlipHorizontalCommand = new DelegateCommand<object>(OnFlipHorizontal, _ => !IsImageTransformBusy);
            FlipVerticalCommand = new DelegateCommand<object>(OnFlipVertical, _ => !IsImageTransformBusy);
        }

        private string _imageName;

        /// <summary>
        /// 图片名称
        /// </summary>
        public string ImageName
        {
            get => _imageName;
            set => SetProperty(ref _imageName, value, true);
        }

        public bool IsImageTransformBusy => _activeImageTransformOp != ImageTransformUiOp.None;

        public bool IsRotateCwLoading => _activeImageTransformOp == ImageTransformUiOp.RotateCw;

        public bool IsRotateCcwLoading => _activeImageTransformOp == ImageTransformUiOp.RotateCcw;

        public bool IsFlipHorizontalLoading => _activeImageTransformOp == ImageTransformUiOp.FlipHorizontal;

        public bool IsFlipVerticalLoading => _activeImageTransformOp == ImageTransformUiOp.FlipVertical;

        public ICommand ReplaceBtnCommand { get; set; }

        public ICommand CropCommand { get; set; }
        public ICommand RotateCommand { get; set; }
        public ICommand RotateCounterClockwiseCommand { get; set; }
        public ICommand FlipHorizontalCommand { get; set; }
        public ICommand FlipVerticalCommand { get; set; }

        /// <summary>
        /// 替换点击
        /// </summary>
        /// <param name="obj"></param>
        private void OnReplaceBtnCommand(object obj)
        {
            if (SelectWidget == null)
            {
                return;
            }

            // The replace dialog receives a callback that runs the program check.
            var view = new ReplaceWindow(MediaTypeEnum.Picture, SelectWidget, null, () =>
            {
                ProgramCheckAction?.Invoke();
            });
            view.ShowDialog();
        }

        /// <summary>
        /// 裁剪点击
        /// </summary>
        /// <param name="obj"></param>
        private void OnCropCommand(object obj)
        {
            if (SelectWidget == null)
            {
                return;
            }

            // The crop dialog receives SaveWidgetData to persist its result. ShowDialog blocks
            // until the dialog closes, and raising SelectWidget afterwards makes the bindings
            // re-read the widget.
            var view = new ImageCropWindow(SelectWidget, SaveWidgetData);
            view.ShowDialog();
            RaisePropertyChanged("SelectWidget");
        }

        /// <summary>顺时针旋转。</summary>
        private async void OnRotateClockwise(object obj)
        {
            // The handler is async void to match the command's action signature. RunImageEditAsync
            // catches exceptions itself, so none escapes from here.
            await RunImageEditAsync(ImageTransformUiOp.RotateCw, MediaTransformOp.Rotate, deltaAngle: 90);
        }

        /// <summary>逆时针旋转（-90）。</summary>
        private async void OnRotateCounterClockwise(object obj)
        {
            // Counter-clockwise is the same Rotate operation with an angle of -90 instead of 90.
            await RunImageEditAsync(ImageTransformUiOp.RotateCcw, MediaTransformOp.Rotate, deltaAngle: -90);
        }

        /// <summary>水平翻转。</summary>
        private async void OnFlipHorizontal(object obj)
        {
            // Both flips pass one flag alongside their op value: flipH is true for horizontal and
            // false for vertical.
            await RunImageEditAsync(ImageTransformUiOp.FlipHorizontal, MediaTransformOp.FlipHorizontal, flipH: true);
        }

        /// <summary>垂直翻转。</summary>
        private async void OnFlipVertical(object obj)
        {
            await RunImageEditAsync(ImageTransformUiOp.FlipVertical, MediaTransformOp.FlipVertical, flipH: false);
        }

        private void BeginImageTransform(ImageTransformUiOp op)
        {
            _activeImageTransformOp = op;
            NotifyImageTransformStateChanged();
        }

        private void EndImageTransform(ImageTransformUiOp op)
        {
            // Only the operation that began can clear the state, so an end call for a different
            // operation leaves a running transform marked busy. Listeners are notified either way.
            if (_activeImageTransformOp == op)
            {
                _activeImageTransformOp = ImageTransformUiOp.None;
            }

            NotifyImageTransformStateChanged();
        }

        /// <summary>
        /// 调用服务端图片变换并回填结果。
        /// </summary>
        private async Task RunImageEditAsync(ImageTransformUiOp uiOp, MediaTransformOp op, int? deltaAngle = null, bool? flipH = null)
        {
            if (SelectWidget == null)
            {
                NLogHelper.LogDebug("[MediaTransform] skip reason=noWidget", "RunImageEditAsync");
                return;
            }

            // A request arriving while a transform runs is dropped, which also covers calls that
            // bypass the disabled commands.
            if (IsImageTransformBusy)
            {
                NLogHelper.LogDebug($"[MediaTransform] skip reason=busy op={op}", "RunImageEditAsync");
                return;
            }

            // The widget is captured before the await, because the selection can change while the
            // service works.
            var widget = SelectWidget;
            // The busy state is set before the first await and cleared in finally, so every return
            // path and any exception releases it.
            BeginImageTransform(uiOp);
            NLogHelper.LogDebug($"[MediaTransform] begin op={op} ui={uiOp} widget={widget.Uuid}", "RunImageEditAsync");
            try
            {
                // 解析当前文件路径
                var currentPath = ImageMediaEditHelper.ResolvePictureFilePath(widget);
                // A missing or empty path reports failure without calling the service, and finally
                // still ends the busy state.
                if (string.IsNullOrEmpty(currentPath) || !System.IO.File.Exists(currentPath))
                {
                    ResultBox.Instance.ShowResult(ResourceDictionaryManager.GetResource("Program_MediaEdit_ApplyFailed"), ResultType.Error, 3);
                    NLogHelper.LogError($"[MediaTransform] fail op={op} reason=sourceMissing path={currentPath}", null, "RunImageEditAsync");
                    return;
                }

                // 调用服务端变换
                var result = await MediaTransformService.Instance.ApplyImageAsync(new MediaTransformRequest
                {
                    WidgetUuid = widget.Uuid.ToString(),
                    CurrentFilePath = currentPath,
                    DataSource = widget.DataSource,
                    SourceOriginalPath = widget.OriginalDataSource,
                    Op = op,
                    DeltaAngle = deltaAngle,
                    FlipHorizontal = flipH
                });

                // A failed result, or one with no output path, shows the same message as a missing
                // source and logs the service's reason.
                if (!result.Success || string.IsNullOrEmpty(result.OutputPath))
                {
                    ResultBox.Instance.ShowResult(ResourceDictionaryManager.GetResource("Program_MediaEdit_ApplyFailed"), ResultType.Error, 3);
                    NLogHelper.LogError($"[MediaTransform] fail op={op} reason={result.FailReason}", null, "RunImageEditAsync");
                    return;
                }

                // If another widget was selected meanwhile, the result is discarded instead of
                // being written into the widget now shown.
                if (!ReferenceEquals(SelectWidget, widget))
                {
                    NLogHelper.LogDebug($"[MediaTransform] skipApply op={op} reason=widgetChanged", "RunImageEditAsync");
                    return;
                }

                // The output file is applied to the captured widget and saved through
                // SaveWidgetData, and raising SelectWidget refreshes the bindings.
                ImageMediaEditHelper.ApplyPictureFromFile(widget, result.OutputPath, SaveWidgetData);
                RaisePropertyChanged("SelectWidget");
                NLogHelper.LogDebug($"[MediaTransform] end op={op} ok", "RunImageEditAsync");
            }
            catch (Exception ex)
            {
                // Any exception gets the same user message as the other failures, with the
                // exception logged.
                ResultBox.Instance.ShowResult(ResourceDictionaryManager.GetResource("Program_MediaEdit_ApplyFailed"), ResultType.Error, 3);
                NLogHelper.LogError($"[MediaTransform] fail op={op}", ex, "RunImageEditAsync");
            }
            finally
            {
                EndImageTransform(uiOp);
            }
        }

        /// <summary>
        /// Each derived flag is raised so the loading indicators update. CanExecuteChanged is
        /// raised so the rotate and flip commands re-query CanExecute.
        /// </summary>
        private void NotifyImageTransformStateChanged()
        {
            RaisePropertyChanged(nameof(IsImageTransformBusy));
            RaisePropertyChanged(nameof(IsRotateCwLoading));
            RaisePropertyChanged(nameof(IsRotateCcwLoading));
            RaisePropertyChanged(nameof(IsFlipHorizontalLoading));
            RaisePropertyChanged(nameof(IsFlipVerticalLoading));
            (RotateCommand as DelegateCommand<object>)?.RaiseCanExecuteChanged();
            (RotateCounterClockwiseCommand as DelegateCommand<object>)?.RaiseCanExecuteChanged();
            (FlipHorizontalCommand as DelegateCommand<object>)?.RaiseCanExecuteChanged();
            (FlipVerticalCommand as DelegateCommand<object>)?.RaiseCanExecuteChanged();
        }

        /// <summary>
        /// This is empty here; subclasses override it to attach their own handlers.
        /// </summary>
        protected override void OnSetWidgetData(WidgetData value)
        {

        }

        private enum ImageTransformUiOp
        {
            None,
            RotateCw,
            RotateCcw,
            FlipHorizontal,
            FlipVertical
        }
    }
}
