/*
 * Base view model for GIF property panels. It replaces the selected widget's media through a modal
 * dialog and rotates it 90 degrees either way. Both rotate commands share RunGifEditAsync, which
 * resolves the widget's picture file and sends a rotate request to the media transform service.
 * The returned file is applied back to the widget only if that same widget is still selected. One
 * field records which rotation is running; while it is set, both rotate commands are disabled and
 * new requests are skipped. Each change to it raises the busy, loading and can-execute
 * notifications so the buttons and loading indicators follow.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using Microsoft.Practices.Composite.Presentation.Commands;
using Brireria.Base.Log;
using Brireria.Base.Utils.Helper;
using Brireria.Base.Utils.Models;
using Brireria.Core.Program.MediaTransform;
using Brireria.Core.Program.Model.Data;
using Brireria.Core.Program.Models.Enums;
using Brireria.UI.Common.Enum;
using Brireria.UI.Common.View;
using Brireria.UI.Program.Helper;
using Brireria.UI.Program.Models;
using Brireria.UI.Program.qt;
using Brireria.UI.Program.qt.widgets;
using Brireria.UI.Program.View;

namespace Brireria.UI.Program.ViewModel.RightProperty.Gif
{
    public abstract class GifPropertyBaseViewModel : WidgetPropertyBaseViewModel
    {
        /// <summary>
        /// Holds the rotation now running, or None, and the three read-only flags below are
        /// computed from it. Only BeginGifTransform and EndGifTransform change it, and both raise
        /// the matching notifications.
        /// </summary>
        private GifTransformUiOp _activeGifTransformOp = GifTransformUiOp.None;
        private string _imageName;
        protected GifPropertyBaseViewModel()
        {
            ReplaceBtnCommand = new DelegateCommand<object>(OnReplaceBtnCommand, arg => true);
            // Both rotate commands are disabled while any rotation is busy. Their enabled state
            // refreshes only when NotifyGifTransformStateChanged raises CanExecuteChanged.
            RotateCommand = new DelegateCommand<object>(OnRotateClockwise, _ => !IsGifTransformBusy);
            RotateCounterClockwiseCommand =
                new DelegateCommand<object>(OnRotateCounterClockwise, _ => !IsGifTransformBusy);
        }

        public string ImageName
        {
            get => _imageName;
            set => SetProperty(ref _imageName, value);
        }

        public bool IsGifTransformBusy => _activeGifTransformOp != GifTransformUiOp.None;
        public bool IsRotateCwLoading => _activeGifTransformOp == GifTransformUiOp.RotateCw;
        public bool IsRotateCcwLoading => _activeGifTransformOp == GifTransformUiOp.RotateCcw;

        public ICommand ReplaceBtnCommand { get; set; }
        public ICommand RotateCommand { get; set; }
        public ICommand RotateCounterClockwiseCommand { get; set; }

        protected void OnReplaceBtnCommand(object obj)
        {
            if (SelectWidget == null)
            {
                return;
            }

            // Opens the dialog for GIF-and-picture media on the selected widget, and its
            // completion callback runs ProgramCheckAction if one is set. ShowDialog blocks until
            // the dialog closes.
            var replaceWindow = new ReplaceWindow(MediaTypeEnum.GIFANDPIC, SelectWidget, null, () =>
            {
                ProgramCheckAction?.Invoke();
            });
            replaceWindow.ShowDialog();
        }

        /// <summary>
        /// Clockwise passes +90 degrees and counterclockwise passes -90 to the same routine.
        /// </summary>
        private async void OnRotateClockwise(object obj)
        {
            await RunGifEditAsync(GifTransformUiOp.RotateCw, 90);
        }

        private async void OnRotateCounterClockwise(object obj)
        {
            await RunGifEditAsync(GifTransformUiOp.RotateCcw, -90);
        }

        private void BeginGifTransform(GifTransformUiOp op)
        {
            _activeGifTransformOp = op;
            NotifyGifTransformStateChanged();
        }

        /// <summary>
        /// Clears the field only if it still names this op, so ending one op cannot clear a
        /// different op now recorded. Notifications are raised either way.
        /// </summary>
        private void EndGifTransform(GifTransformUiOp op)
        {
            if (_activeGifTransformOp == op)
            {
                _activeGifTransformOp = GifTransformUiOp.None;
            }

            NotifyGifTransformStateChanged();
        }

        private enum GifTransformUiOp
        {
            None,
            RotateCw,
            RotateCcw
        }

        /// <summary>
        /// 创建 GIF 反哺任务并等待结果；UI 层只负责反馈与控件刷新，不直接操作文件。
        /// </summary>
        private async Task RunGifEditAsync(GifTransformUiOp uiOp, int deltaAngle)
        {
            // Returns without touching busy state when nothing is selected or another rotation is
            // running, so a click during a transform is dropped, not queued.
            if (SelectWidget == null)
            {
                NLogHelper.LogDebug("[MediaTransform] gif skip reason=noWidget");
                return;
            }

            if (IsGifTransformBusy)
            {
                NLogHelper.LogDebug($"[MediaTransform] gif skip reason=busy ui={uiOp}");
                return;
            }

            // Captures the widget before the await so the result goes to the rotated widget and a
            // later selection change can be detected.
            var widget = SelectWidget;
            // Busy state is set before the try block, so the finally block clears it on every
            // later path, including early returns and exceptions.
            BeginGifTransform(uiOp);
            NLogHelper.LogDebug($"[MediaTransform] gif begin ui={uiOp} widget={widget.Uuid}");
            try
            {
                // An empty path, or a path with no file on disk, shows the generic failure message
                // and logs the path instead of sending a request.
                var picturePath = ImageMediaEditHelper.ResolvePictureFilePath(widget);
                if (string.IsNullOrEmpty(picturePath) || !System.IO.File.Exists(picturePath))
                {
                    ResultBox.Instance.ShowResult(
                        ResourceDictionaryManager.GetResource("Program_MediaEdit_ApplyFailed"),
                        ResultType.Error);
                    NLogHelper.LogError($"[MediaTransform] gif fail ui={uiOp} reason=sourceMissing path={picturePath}");
                    return;
                }

                // The request carries the current file plus the widget's data source and original
                // source. DeltaAngle is 90 for clockwise and -90 for counterclockwise.
                var transformService = NormalSingleton<global::BLL.Program.MediaTransformService>.Instance;
                var request = new MediaTransformRequest
                {
                    WidgetUuid = widget.Uuid.ToString(),
                    CurrentFilePath = picturePath,
                    DataSource = widget.DataSource,
                    SourceOriginalPath = widget.OriginalDataSource,
                    Op = MediaTransformOp.Rotate,
                    DeltaAngle = deltaAngle
                };
                var result = await transformService.ApplyGifAsync(request);
                // The result counts as failed if Success is false or no output path is given, and
                // the user sees the same failure message in both cases.
                if (!result.Success || string.IsNullOrEmpty(result.OutputPath))
                {
                    ResultBox.Instance.ShowResult(
                        ResourceDictionaryManager.GetResource("Program_MediaEdit_ApplyFailed"),
                        ResultType.Error);
                    NLogHelper.LogError($"[MediaTransform] gif fail ui={uiOp} reason={result.FailReason}");
                    return;
                }

                // If another widget was selected while the transform ran, the output is not
                // applied, so it cannot land on the wrong widget; finally still clears busy state.
                if (!ReferenceEquals(SelectWidget, widget))
                {
                    NLogHelper.LogDebug($"[MediaTransform] gif skipApply ui={uiOp} reason=widgetChanged");
                    return;
                }

                // Applies the produced file to the widget with SaveWidgetData passed in, then
                // raises a change for SelectWidget so bindings re-read it.
                ImageMediaEditHelper.ApplyGifFromFile(widget, result.OutputPath, SaveWidgetData);
                RaisePropertyChanged(nameof(SelectWidget));
                NLogHelper.LogDebug($"[MediaTransform] gif end ui={uiOp} ok");
            }
            catch (Exception ex)
            {
                // Any exception, including one from the service call, shows the same failure
                // message and is logged with its details instead of being rethrown.
                ResultBox.Instance.ShowResult(
                    ResourceDictionaryManager.GetResource("Program_MediaEdit_ApplyFailed"),
                    ResultType.Error);
                NLogHelper.LogError($"[MediaTransform] gif fail ui={uiOp}", ex);
            }
            finally
            {
                EndGifTransform(uiOp);
            }
        }

        /// <summary>
        /// 刷新 GIF 编辑按钮和 Loading 显示状态。
        /// </summary>
        private void NotifyGifTransformStateChanged()
        {
            // The command casts are null-conditional, so a command of another type is skipped and
            // not refreshed.
            RaisePropertyChanged(nameof(IsGifTransformBusy));
            RaisePropertyChanged(nameof(IsRotateCwLoading));
            RaisePropertyChanged(nameof(IsRotateCcwLoading));
            (RotateCommand as DelegateCommand<object>)?.RaiseCanExecuteChanged();
            (RotateCounterClockwiseCommand as DelegateCommand<object>)?.RaiseCanExecuteChanged();
        }
    }
}
