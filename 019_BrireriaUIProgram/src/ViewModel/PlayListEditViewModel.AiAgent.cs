/*
 * Handles three jobs for the playlist editor: sending tracking events for media edits and
 * publishing, copying the selected container's border settings into the bound editor properties,
 * and putting AI media onto the canvas. For AI media, OnAiAddToCanvasCallback calls DownloadMedia
 * to get a local file, passes that file to ImportFileAction, and then either adds a new widget or
 * rewrites the selected widget and refreshes its preview. The border methods read and write
 * ContainerSelected, set backing fields directly and raise change notifications themselves.
 * Downloads share the single _tipsMessageWindow progress window, which is created on demand and
 * cleared when a download finishes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using Base.MessageCenter;
using Brireria.Base.Log;
using Brireria.Base.Uitls;
using Brireria.Base.Utils.Helper;
using Brireria.Core.Program.Model.Data;
using Brireria.Core.Program.Models.Enums;
using Brireria.Core.Program.Models.JsonModel;
using Brireria.Core.Program.ProgramCheck.Models;
using Brireria.UI.Cloud.AIAgent;
using Brireria.UI.Common.Enum;
using Brireria.UI.Common.View;
using Brireria.UI.Common.ViewModel;
using Brireria.UI.Program.AiBeautify.Editor;
using Brireria.UI.Program.Interfaces;
using Brireria.UI.Program.Models;
using Brireria.UI.Program.qt;
using brireria.Core.Device.Protocol;
using Path = System.IO.Path;

namespace Brireria.UI.Program.ViewModel
{
    // 节目制作/编辑 ViewModel
    public partial class PlayListEditViewModel : UiDeviceSelectedViewModel, IPlayListCanvasHost, IAiOverlayHost, IAiBeautifyPageDurationSource
    {
        /// <summary>
        /// Sends a media-edit tracking event under the current playlist's name. An empty string is
        /// used when PlayListModel or its name is null.
        /// </summary>
        private void TrackMediaEdit(
            Base.TrackingPoint.Models.Enums.MediaTypeManagerOperationType operationType,
            string pageName = "",
            string value = "")
        {
            Base.TrackingPoint.Helper.ProgramEditTrackingHelper.Track(
                operationType,
                PlayListModel?.Name ?? string.Empty,
                pageName,
                value);
        }

        /// <summary>
        /// Sends one tracking item per scene, in scene order. A null playlist, or one with no
        /// scenes, returns early and nothing is tracked.
        /// </summary>
        private static void TrackPublishMediaType(PlayListData playListData)
        {
            if (playListData?.SceneItems == null || playListData.SceneItems.Count == 0)
            {
                return;
            }

            var pages = new List<Base.TrackingPoint.Helper.PublishPageMediaTrackItem>();
            // The index is incremented before use, so it is 1-based. An unnamed third scene gets
            // the fallback name with index 3.
            int pageIndex = 0;
            foreach (var sceneData in playListData.SceneItems)
            {
                pageIndex++;
                string pageName = string.IsNullOrWhiteSpace(sceneData.Page?.Name)
                    ? $"页面{pageIndex}"
                    : sceneData.Page.Name;
                // The value is a small JSON object, and a null duration becomes 0. For example,
                // duration 10 and repeat count 2 give {"duration":10,"repeatCount":2}.
                string value = Newtonsoft.Json.JsonConvert.SerializeObject(new
                {
                    duration = sceneData.Duration ?? 0,
                    repeatCount =sceneData.RepeatCount
                });

                pages.Add(new Base.TrackingPoint.Helper.PublishPageMediaTrackItem
                {
                    PageName = pageName,
                    Value = value
                });
            }

            Base.TrackingPoint.Helper.PublishMediaTypeTrackingHelper.TrackOnPublish(
                playListData.Name ?? string.Empty,
                pages);
        }

        // 倒计时数据结果类
        public class CountdownResult
        {
            public int Number { get; set; }
            public string BeforeNumber { get; set; }
            public string AfterNumber { get; set; }
        }

        #region Methods
        /// <summary>
        /// Resets the selected container's border to fixed defaults: width 1, red first color,
        /// green second color, speed 2 and clockwise. The same values go to the model and to the
        /// preview. Preview direction 0 is set together with MoveType.Clockwise on the model. The
        /// editor fields are written as backing fields and then notified by hand. Nothing happens
        /// when the preview is null, but ContainerSelected must be non-null.
        /// </summary>
        private void InitBorderStyles(qt.ContainerPreview containerPreview)
        {
            if (containerPreview != null)
            {
                ContainerSelected.Border.Width = 1;
                ContainerSelected.Border.BackgroundColor = "#FF0000";
                ContainerSelected.Border.ForegroundColor = "#00FF00";
                ContainerSelected.Border.Effects.Speed = 2;
                ContainerSelected.Border.Effects.MoveType = Core.Program.Models.Enums.MoveType.Clockwise;
                containerPreview?.SetWidgetBorderWidth(1);
                containerPreview?.SetWidgetBorderBackColor("#FF0000");
                containerPreview?.SetWidgetBorderGraColor("#00FF00");
                containerPreview?.SetWidgetBorderScrollSpeed(2);
                containerPreview?.SetWidgetBorderDirection(0);

                _borderWidth = 1;
                _firstBColor = "#FF0000";
                _secondBColor = "#00FF00";
                _borderScrollSpeed=2;
                RaisePropertyChanged(nameof(BorderWidth));
                RaisePropertyChanged(nameof(FirstBColor));
                RaisePropertyChanged(nameof(SecondBColor));
                RaisePropertyChanged(nameof(BorderScrollSpeed));
                RefreshMoveType();
            }
        }

        /// <summary>
        /// Pattern borders only reset speed and direction, and width and colors are left as they
        /// are. Unlike InitBorderStyles, the speed goes through the BorderScrollSpeed property
        /// setter, not its backing field.
        /// </summary>
        private void InitPatternBorder(qt.ContainerPreview containerPreview)
        {
            if (containerPreview != null)
            {
                ContainerSelected.Border.Effects.Speed = 2;
                ContainerSelected.Border.Effects.MoveType = Core.Program.Models.Enums.MoveType.Clockwise;
                containerPreview?.SetWidgetBorderScrollSpeed(2);
                containerPreview?.SetWidgetBorderDirection(0);

                BorderScrollSpeed = 2;
                RaisePropertyChanged(nameof(SecondBColor));
                RefreshMoveType();
            }
        }

        /// <summary>
        /// 边框样式初始化
        /// </summary>
        private void RefreshBorder()
        {
            if (ContainerSelected != null)
            {
                // Maps the numeric Style to a border type. 0 selects the type entry with Mvalue 0.
                // Values 1 to 5 select type 1 plus the matching BorderStyles entry, and values
                // above 5 select type 2 plus the matching PatternStyles entry. For example, Style
                // 3 selects type 1 with style 3, and Style 7 selects type 2 with pattern 7. A
                // negative Style matches no branch, and only BorderTypeSelected is re-raised.
                if (ContainerSelected.Border.Style == 0) //无边框
                {
                    _borderTypeSelected = BorderTypes.FirstOrDefault(x => x.Mvalue == 0);
                    IsHasBorder = false;
                    IsHasBorderColor = false;
                } else if (ContainerSelected.Border.Style > 0 && ContainerSelected.Border.Style <= 5) //普通边框
                {
                    _borderTypeSelected = BorderTypes.FirstOrDefault(x => x.Mvalue == 1);
                    _borderStylesSelected = BorderStyles.FirstOrDefault(x => x.Mvalue == ContainerSelected.Border.Style);
                    RaisePropertyChanged(nameof(BorderStylesSelected));
                    IsHasBorder = true;
                    IsHasBorderColor = true;
                    _borderScrollSpeed = Convert.ToDouble(ContainerSelected.Border.Effects?.Speed);
                    RaisePropertyChanged(nameof(BorderScrollSpeed));

                    _borderWidth = Convert.ToDouble(ContainerSelected.Border.Width);
                    RaisePropertyChanged(nameof(BorderWidth));

                    _firstBColor = ContainerSelected.Border.BackgroundColor;
                    _secondBColor = ContainerSelected.Border.ForegroundColor;
                    RaisePropertyChanged(nameof(FirstBColor));
                    RaisePropertyChanged(nameof(SecondBColor));
                    _borderWidth = Convert.ToDouble(ContainerSelected.Border.Width);
                    RaisePropertyChanged(nameof(BorderWidth));
                    RefreshMoveType();
                } else if (ContainerSelected.Border.Style > 5) //特效边框
                {
                    _borderTypeSelected = BorderTypes.FirstOrDefault(x => x.Mvalue == 2);
                    _patternStylesSelected = PatternStyles.FirstOrDefault(x => x.Mvalue == ContainerSelected.Border.Style);
                    RaisePropertyChanged(nameof(PatternStylesSelected));
                    IsHasBorder = true;
                    IsHasBorderColor = false;
                    _borderScrollSpeed = Convert.ToDouble(ContainerSelected.Border.Effects?.Speed);
                    RaisePropertyChanged(nameof(BorderScrollSpeed));
                    RefreshMoveType();
                }
                // Raised after every branch, so the type selector is refreshed once from whichever
                // backing value was set.
                RaisePropertyChanged(nameof(BorderTypeSelected));
            }
        }

        /// <summary>
        /// Keeps the two direction flags mutually exclusive. Any MoveType other than Clockwise,
        /// including a null Effects, selects anticlockwise.
        /// </summary>
        private void RefreshMoveType()
        {
             
            if (ContainerSelected != null)
            { 
                if (ContainerSelected.Border.Effects?.MoveType == MoveType.Clockwise)
                {
                    _isClockWise = true;
                    _isAntiClockWise = false;
                    RaisePropertyChanged(nameof(IsClockWise));
                    RaisePropertyChanged(nameof(IsAntiClockWise));
                }
                else
                {
                    _isClockWise = false;
                    _isAntiClockWise = true;
                    RaisePropertyChanged(nameof(IsClockWise));
                    RaisePropertyChanged(nameof(IsAntiClockWise));
                }
            }
        }
        #endregion

        /// <summary>
        /// Imports a local file path and returns its media-store record. When it is unset, the AI
        /// add-to-canvas callback returns without doing anything, and a null result also ends that
        /// callback.
        /// </summary>
        public Func<string, Task<WidgetMediaStore>> ImportFileAction { get; set; }

        /// <summary>
        /// Close handler for the AI agent window. It removes itself from the window's Closed event
        /// before the stored reference is dropped.
        /// </summary>
        private void OnAiAgentWindowClosed(object sender, EventArgs e)
        {
            // 清理事件订阅
            var window = sender as AiAgentWindow;
            if (window != null)
            {
                window.Closed -= OnAiAgentWindowClosed;
            }
            // 重置窗口引用
            aiAgentWindow = null; // 允许下次重新打开
        }

        /// <summary>
        /// Brings AI media onto the canvas in three steps: download, then import through
        /// ImportFileAction, then place it. It adds a new widget, or replaces the source of
        /// widgetItem when that widget belongs to the container that is still selected.
        /// </summary>
        private async Task OnAiAddToCanvasCallback(
     string mediaType,
     string mediaurl,
     WidgetContainerData container,
     WidgetData widgetItem,
     bool isAiGenerated)
        {
            if (ImportFileAction == null)
            {
                return;
            }

            // 先下载并导入素材，再刷新 UI 界面
            var filePath = await DownloadMedia(mediaType, mediaurl);
            // DownloadMedia returns an empty string when the download fails, so a failure result
            // is shown and nothing is imported.
            if (string.IsNullOrEmpty(filePath))
            {
                ResultBox.Instance.ShowResult(ResourceDictionaryManager.GetResource("CloudServer_AddFail"), ResultType.Failed,
                    3, null, null);
                return;
            }

            var data = await ImportFileAction(filePath);
            if (data == null)
            {
                return;
            }

            // AI 新生成的素材落盘 IsAiGenerated=1，供节目发布水印兜底，避免仅依赖内存态丢失
            if (isAiGenerated)
            {
                data.IsAiGenerated = true;
                UI.Program.DataAccess.MediaStoreManager.GetInstance().UpdateMediaStore(data);
                Base.Log.NLogHelper.LogDebug(
                    Base.Log.LogModuleType.Program,
                    $"【AI水印】AI编辑添加到画布 type={mediaType} aiGenerated=true");
            }

            // The in-memory flag on the widget is set even when the widget is not the one being
            // replaced, so it matches the persisted store flag.
            if (widgetItem != null)
            {
                widgetItem.AiGenerated = isAiGenerated;
            }

            // 如果不是编辑现有 widget，则添加新的
            if (widgetItem == null ||
                ContainerSelected != container ||
                ContainerSelected == null)
            {
                // Goes through the normal add-media message handler, as if the media had been
                // dropped on the screen. This happens when there is no widget to edit, or when the
                // selection has moved to another container or been cleared.
                OnAddMediaToScreenAction(null, new MessageEventArgs("AddMediaToScreenMessage", data));
            }
            else
            {
                // 编辑现有 widget 的逻辑
                if ("image".Equals(mediaType, StringComparison.OrdinalIgnoreCase))
                {
                    // The stored MD5 is used when present, and otherwise it is computed from the
                    // file. DataSource becomes hash plus extension, so hash ab12 with file x.png
                    // gives ab12.png.
                    var md5 = string.IsNullOrEmpty(data.Md5) ? FileManager.GetMD5WithFilePath(data.FilePath) : data.Md5;
                    var extension = Path.GetExtension(data.FilePath);
                    widgetItem.OriginalDataSource = data.FilePath;
                    widgetItem.DataSource = $"{md5}{extension}";
                    widgetItem.Name = data.FileName;
                    widgetItem.ShowPic = data.ThumbnailPath;

                    // 尝试获取并刷新预览
                    var previewWidget = PreviewManager.Instance.GetWidgetPreview(widgetItem.Uuid.ToString());
                    Base.Log.NLogHelper.LogDebug(Base.Log.LogModuleType.Program,
                        $"【AI水印】AI替换画布素材 uuid={widgetItem.Uuid} aiGenerated={widgetItem.AiGenerated} previewType={previewWidget?.GetType().Name}");
                    // Image replacements refresh the existing preview in place, with the setter
                    // chosen by the preview's runtime type. Picture previews resolve their source
                    // from both the file and the thumbnail. Any other preview type is not
                    // refreshed here.
                    if (previewWidget is qt.widgets.VideoThumbWidgetPreview videoPreview)
                    {
                        videoPreview.SetWidgetSource(data.ThumbnailPath, widgetItem.AiGenerated);
                    }
                    else if (previewWidget is qt.widgets.GifWidgetPreview gifPreview)
                    {
                        gifPreview.SetWidgetSource(data.ThumbnailPath, widgetItem.AiGenerated);
                    }
                    else if (previewWidget is qt.widgets.PictureWidgetPreview picturePreview)
                    {
                        picturePreview.SetWidgetSource(
                            Core.Program.Helper.MediaPreviewSourceHelper.ResolvePicturePreviewSource(
                                data.FilePath,
                                data.ThumbnailPath),
                            widgetItem.AiGenerated);
                    }
                }
                else
                {
                    var md5 = string.IsNullOrEmpty(data.Md5) ? FileManager.GetMD5WithFilePath(data.FilePath) : data.Md5;
                    var extension = Path.GetExtension(data.FilePath);
                    widgetItem.OriginalDataSource = data.FilePath;
                    widgetItem.DataSource = $"{md5}{extension}";
                    widgetItem.Name = data.FileName;
                    widgetItem.ShowPic = data.ThumbnailPath;
                    // Any non-image replacement is turned into a video widget. The old preview is
                    // disposed and rebuilt, because its widget type may have changed.
                    widgetItem.RealType = "video";
                    widgetItem.Type = WidgetType.video.ToString();

                    // 释放旧预览并重新创建
                    var previewWidget = PreviewManager.Instance.GetWidgetPreview(widgetItem.Uuid.ToString());
                    // Rebuilding needs both an existing preview and the container's WinId.
                    // Otherwise the widget data stays updated without a new preview, and only a
                    // log entry is written.
                    if (previewWidget != null &&
                        container != null)
                    {
                        PreviewManager.Instance.DisposeWidgetPreview(widgetItem.Uuid.ToString());
                        AddWidgetPreview(container.WinId, widgetItem, true, true);

                    }
                    else
                    {
                        NLogHelper.LogInfo(LogModuleType.Core,
                            $"OnAiAddToCanvasCallback replace previewWidget or containerSelected is null " +
                            $"{previewWidget} {container}");
                    }
                }
            }
        }
        
        /// <summary>
        /// 下载媒体文件
        /// </summary>
        /// <param name="type">媒体类型</param>
        /// <param name="sourceUrl">媒体URL</param>
        /// <returns></returns>
        private async Task<string> DownloadMedia(string type, string sourceUrl)
        {
            // Resolution order: reuse an already final local file, then finalize an existing cache
            // file for images, and only then download. For non-image media, the final path and the
            // cache path are the same, so the cache step applies only to images.
            var isImage = "image".Equals(type, StringComparison.OrdinalIgnoreCase);
            if (isImage)
            {
                var existingImagePath = DownloadHelper.TryGetExistingAiImagePath(sourceUrl);
                if (!string.IsNullOrEmpty(existingImagePath) && FileHelper.IsExistFile(existingImagePath))
                {
                    return existingImagePath;
                }
            }
            else
            {
                var existingMediaPath = DownloadHelper.GetAiMediaDownloadPath(type, sourceUrl);
                if (FileHelper.IsExistFile(existingMediaPath))
                {
                    return existingMediaPath;
                }
            }

            var cachePath = isImage
                ? DownloadHelper.GetStableCacheDownloadPath(sourceUrl)
                : DownloadHelper.GetAiMediaDownloadPath(type, sourceUrl);
            if (isImage && FileHelper.IsExistFile(cachePath))
            {
                try
                {
                    // Finalizing runs on the thread pool. If it throws or produces no file, the
                    // method falls through to a fresh download.
                    var cachedFinalizedPath = await Task.Run(() => DownloadHelper.FinalizeAiImageDownload(sourceUrl, cachePath));
                    if (FileHelper.IsExistFile(cachedFinalizedPath))
                    {
                        return cachedFinalizedPath;
                    }
                }
                catch
                {
                    // 缓存文件处理失败时继续重新下载。
                }
            }
            // Bridges the callback-style DownloadAsync to an awaitable result. Each branch of the
            // completion callback sets the result exactly once: a path on success, or an empty
            // string on failure.
            var tcs = new TaskCompletionSource<string>();
            // An already open progress window is reused and reset to 0, so overlapping downloads
            // share one window. The first one to finish closes it and clears the field.
            if (_tipsMessageWindow == null)
            {
                _tipsMessageWindow = Cloud.AIAgent.TipsMessageWindow.Show(System.Windows.Application.Current.MainWindow);
            }
            var downloadStatusText = Base.Utils.Helper.ResourceDictionaryManager.GetResource("TaskCenter_DownloadRunning");
            _tipsMessageWindow.UpdateProgress(0, downloadStatusText);
            HttpsProtocol.Instance.DownloadAsync<string>(
                res =>
                {
                if (res.IsSuccess)
                {
                    // When the response carries no path, the requested cache path is assumed.
                    var resolvedCachePath = res.Data ?? cachePath;
                    if (isImage)
                    {
                        try
                        {
                            if (FileHelper.IsExistFile(resolvedCachePath))
                            {
                                var finalizedCachePath = DownloadHelper.FinalizeAiImageDownload(sourceUrl, resolvedCachePath);
                                // The finalized path is used only if that file exists; otherwise
                                // the raw cache path is returned. A finalize exception also falls
                                // back to the cache path.
                                tcs.SetResult(FileHelper.IsExistFile(finalizedCachePath) ? finalizedCachePath : resolvedCachePath);
                            }
                            else
                            {
                                tcs.SetResult(resolvedCachePath);
                            }
                        }
                        catch
                        {
                            tcs.SetResult(resolvedCachePath);
                        }
                    }
                    else
                    {
                        tcs.SetResult(resolvedCachePath);
                    }
                }
                else
                {
                    tcs.SetResult("");
                }

                _tipsMessageWindow?.Close();
                _tipsMessageWindow = null;

            },sourceUrl, null, cachePath, "",
                (progress, total) =>
                {
                    Base.Utils.Helper.TaskAsyncHelper.ToUiDispatcher(() =>
                    {
                        // Progress values are turned into a whole percentage on the UI dispatcher.
                        // For example, 512 of 2048 gives 25.
                        int percentage = (int)((progress * 100.00f) / total); // 计算进度百分比
                        _tipsMessageWindow?.UpdateProgress(percentage, downloadStatusText); // 更新提示窗口的进度显示
                    });
                });
            return await tcs.Task;
        }
        #region 自定义消息
        /// <summary>
        /// Matches an error to the selected container by UUID. With nothing selected, the error's
        /// UUID is compared against null.
        /// </summary>
        private bool IsErrorOfSelectedContainer(SingleErrorData errorData)
        {
            return errorData.WidgetContainerUuid == ContainerSelected?.Uuid;
        }
        #endregion
        /// <summary>
        /// Scenes are matched by page name, so any page with the same name counts as selected. The
        /// scene's page and _selectedSceneListItem must both be non-null.
        /// </summary>
        private bool IsSelectedScenePage(Core.Program.Model.Data.SceneData scene)
        {
            return scene.Page.Name.Equals(_selectedSceneListItem.Page.Name);
        }
    }
}
