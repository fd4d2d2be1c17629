/*
 * Shared base for the video property panels. It holds the volume setting, the replace command, and
 * the clockwise and counter-clockwise rotate commands. The class listens to its own
 * PropertyChanged: a VideoVolume change is written into the widget's VideoMediaData and then
 * saved. Other panel properties are saved too, except the selection and duration-visibility names.
 * A rotation asks MediaTransformService for a new angle and display file. It then stores the
 * angle, saves, and points the widget and its canvas preview at the new file. A single operation
 * marker blocks a second rotation while one is running, and it drives the busy and loading flags
 * the view binds to.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Net.Http.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using Brireria.Base.Utils.Helper;
using Brireria.Base.Utils.Models;
using Brireria.Core.Program.Model.Data;
using Brireria.Core.Program.Models.Enums;
using Brireria.Base.Log;
using Brireria.UI.Program.qt;
using Brireria.UI.Program.qt.widgets;
using Brireria.UI.Program.View;
using brireria.Core.Device.Model.Device;
using Brireria.Core.Program.MediaTransform;
using Brireria.Core.Program.Models.JsonModel;
using Brireria.UI.Common;
using Brireria.UI.Common.View;
using Brireria.UI.Program.Models;
using Brireria.Core.Program.Helper;
using Microsoft.Practices.Composite.Presentation.Commands;

namespace Brireria.UI.Program.ViewModel.RightProperty.Video
{
    /// <summary>
    /// 视频属性界面ViewModel
    /// </summary>
    public abstract class VideoPropertyBaseViewModel : WidgetPropertyBaseViewModel
    {
        protected VideoPropertyBaseViewModel()
        {
            // 创建一个无参数的替换命令对象 
            ReplaceBtnCommand = new DelegateCommand<Object>(OnReplaceBtnCommand, arg => { return true; });
            // CanExecute reads IsVideoTransformBusy, so both rotate buttons turn off while any
            // rotation runs. NotifyVideoTransformStateChanged makes the view ask again.
            RotateCommand = new DelegateCommand<Object>(OnRotateClockwise, _ => !IsVideoTransformBusy);
            RotateCounterClockwiseCommand = new DelegateCommand<Object>(OnRotateCounterClockwise, _ => !IsVideoTransformBusy);
        }

        
        private int _videoVolume;
        /// <summary>
        /// 视频音量
        /// </summary>
        public int VideoVolume
        {
            get { return _videoVolume; }
            set { SetProperty(ref _videoVolume, value); }
        }

        /// <summary>
        /// This subscribes to the class's own PropertyChanged. Any panel property change not
        /// filtered out below ends in SaveWidgetData.
        /// </summary>
        private void ModelPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            switch (e.PropertyName)
            {
                case nameof(VideoVolume):
                {
                    // With no widget, or no VideoMediaData on it, the method returns before
                    // saving.
                    if (SelectWidget == null) return;
                    var widgetMetaData = SelectWidget.GetMetadata<VideoMediaData>();
                    if (widgetMetaData == null)
                        return;

                    widgetMetaData.Volume = VideoVolume;
                    // The changed metadata object is assigned back to the widget so the new volume
                    // reaches it.
                    SelectWidget.Metadata = widgetMetaData;
                    break;
                }
                // Selection changes only replace what the panel shows, so they return early and
                // skip the save.
                case nameof(SelectWidget) or nameof(SelectWidgetContainer):
                    return;
                case nameof(IsDurationVisible):
                case nameof(IsDurationEnabled):
                    return;
                default: break;
            }

            // Every property name not returned above reaches this save, including VideoVolume
            // after its metadata update.
            SaveWidgetData();
        }

        #region 命令操作

        #region 替换操作

        /// <summary>
        ///  替换按钮命令
        /// </summary>
        public ICommand ReplaceBtnCommand { get; set; }

        /// <summary>
        /// 替换按钮点击处理
        /// </summary>
        /// <param name="obj"></param>
        public void OnReplaceBtnCommand(Object obj)
        {
            if (SelectWidget == null) return;

            // ShowDialog blocks until the replace window closes. The callback runs
            // ProgramCheckAction only if one is set.
            new ReplaceWindow(
                    Core.Program.Models.Enums.MediaTypeEnum.Video,
                    SelectWidget,
                    null,
                    () => ProgramCheckAction?.Invoke())
                .ShowDialog();
        }

        #endregion

        #region 旋转

        /// <summary>
        /// There is one marker for the whole panel. Any value other than None means a rotation is
        /// in progress, and it also tells which button shows loading.
        /// </summary>
        private enum VideoTransformUiOp
        {
            None,
            RotateCw,
            RotateCcw,
        }

        private VideoTransformUiOp _activeVideoTransformOp = VideoTransformUiOp.None;

        public bool IsVideoTransformBusy => _activeVideoTransformOp != VideoTransformUiOp.None;

        public bool IsRotateCwLoading => _activeVideoTransformOp == VideoTransformUiOp.RotateCw;

        public bool IsRotateCcwLoading => _activeVideoTransformOp == VideoTransformUiOp.RotateCcw;

        public ICommand RotateCommand { get; set; }

        public ICommand RotateCounterClockwiseCommand { get; set; }

        private async void OnRotateClockwise(Object obj)
        {
            // A clockwise turn sends +90 as the delta and a counter-clockwise turn sends -90. The
            // new angle itself comes from the service, not from this class.
            await RunVideoRotateAsync(VideoTransformUiOp.RotateCw, 90).ConfigureAwait(true);
        }

        private async void OnRotateCounterClockwise(Object obj)
        {
            await RunVideoRotateAsync(VideoTransformUiOp.RotateCcw, -90).ConfigureAwait(true);
        }

        private async Task RunVideoRotateAsync(VideoTransformUiOp uiOp, int deltaAngle)
        {
            // The widget is captured once, so the result is applied to the widget that was
            // selected when the rotation started, even if the selection changes during the await.
            var widget = SelectWidget;
            if (widget == null)
            {
                NLogHelper.LogDebug("[MediaTransform] video skip reason=noWidget");
                return;
            }

            // A second click while a rotation runs is only logged and dropped. It is neither
            // queued nor cancelled.
            if (IsVideoTransformBusy)
            {
                NLogHelper.LogDebug($"[MediaTransform] video skip reason=busy ui={uiOp}");
                return;
            }

            _activeVideoTransformOp = uiOp;
            // The marker is set and announced before the first await, so the buttons turn off and
            // the loading flag shows at once.
            NotifyVideoTransformStateChanged();
            NLogHelper.LogDebug(
                $"[MediaTransform] video begin ui={uiOp} delta={deltaAngle} widget={widget.Uuid}");
            try
            {
                // The service gets the original source, the current source, the displayed picture,
                // the current angle and the delta. ConfigureAwait(true) makes the code continue on
                // the captured context, so the widget and preview updates below run there.
                var result = await NormalSingleton<global::BLL.Program.MediaTransformService>.Instance.RotateVideoPreviewAsync(
                        widget.OriginalDataSource,
                        widget.DataSource,
                        widget.ShowPic,
                        widget.RotationAngle,
                        deltaAngle)
                    .ConfigureAwait(true);

                // A result with no angle is treated as a failure even if Success is true. The
                // return still passes through finally, which clears the busy state.
                if (!result.Success || !result.RotationAngle.HasValue)
                {
                    ResultBox.Instance.ShowResult(
                        ResourceDictionaryManager.GetResource("Program_MediaEdit_ApplyFailed", null),
                        Common.Enum.ResultType.Fail);
                    NLogHelper.LogError("[MediaTransform] video fail reason=" + result.FailReason);
                    return;
                }

                // The angle is stored and saved first. ShowPic changes only afterwards, in
                // RefreshVideoCanvas, and only if the output file exists.
                widget.RotationAngle = result.RotationAngle.Value;
                SaveWidgetData();
                RefreshVideoCanvas(widget, result.OutputPath);
                NLogHelper.LogDebug(
                    $"[MediaTransform] video end ok angle={result.RotationAngle} display={result.OutputPath}");
            }
            catch (Exception ex)
            {
                ResultBox.Instance.ShowResult(
                    ResourceDictionaryManager.GetResource("Program_MediaEdit_ApplyFailed", null),
                    Common.Enum.ResultType.Fail);
                NLogHelper.LogError("[MediaTransform] video fail", ex);
            }
            finally
            {
                // The marker is cleared only if it still belongs to this operation. The
                // notification is raised either way.
                if (_activeVideoTransformOp == uiOp)
                    _activeVideoTransformOp = VideoTransformUiOp.None;
                NotifyVideoTransformStateChanged();
            }
        }

        private void NotifyVideoTransformStateChanged()
        {
            RaisePropertyChanged(nameof(IsVideoTransformBusy));
            RaisePropertyChanged(nameof(IsRotateCwLoading));
            RaisePropertyChanged(nameof(IsRotateCcwLoading));
            (RotateCommand as DelegateCommand<object>)?.RaiseCanExecuteChanged();
            (RotateCounterClockwiseCommand as DelegateCommand<object>)?.RaiseCanExecuteChanged();
        }

        private void RefreshVideoCanvas(WidgetData widget, string displayPath)
        {
            // When the output path is empty or the file is missing, ShowPic and the preview keep
            // their old values, while the new angle has already been saved.
            if (string.IsNullOrEmpty(displayPath) || !File.Exists(displayPath))
            {
                NLogHelper.LogWarn(
                    $"[MediaTransform] video canvas skip uuid={widget.Uuid} reason=displayMissing path={displayPath}");
                return;
            }

            widget.ShowPic = displayPath;
            string widgetKey = widget.Uuid.ToString();
            var preview = PreviewManager.Instance.GetWidgetPreview(widgetKey);
            // Only a PictureWidgetPreview receives the new file, together with the widget's
            // AiGenerated flag. Other preview types are only logged.
            if (preview is PictureWidgetPreview videoPreview)
            {
                videoPreview.SetWidgetSource(displayPath, widget.AiGenerated);
                NLogHelper.LogDebug("[MediaTransform] video SetWidgetSource ok widget=" + widgetKey + " path=" + displayPath);
            }
            else
            {
                NLogHelper.LogDebug("[MediaTransform] video SetWidgetSource skip widget=" + widgetKey
                    + " type=" + (preview?.GetType().Name ?? "null"));
            }
            // Raising SelectWidget lets bindings re-read the widget. ModelPropertyChanged returns
            // early for this name, so it does not start another save.
            RaisePropertyChanged(nameof(SelectWidget));
        }

        #endregion

        #endregion

        /// <summary>
        /// 设置WidgetData（内部初始化逻辑）
        /// </summary>
        protected override void OnSetWidgetData(WidgetData widgetData)
        {
            // The volume handler is detached while VideoVolume is loaded, so loading a widget does
            // not write its volume back and save. It is reattached afterwards; removing it first
            // means it is never attached twice.
            if (widgetData == null) return;
            // 1. 移除 ModelPropertyChanged 事件监听
            PropertyChanged -= ModelPropertyChanged;

            // 2. 读取并解析媒体元数据（核心）
            var metadata = widgetData.GetMetadata<VideoMediaData>();

            // 3. 初始化音量属性（处理空值，提供默认值）
            VideoVolume = metadata?.Volume ?? 100;

            // 4. 注册 ModelPropertyChanged 事件
            PropertyChanged += ModelPropertyChanged;
        }
    }
}
