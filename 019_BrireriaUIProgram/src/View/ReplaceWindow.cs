/*
 * Wraps a file picker rather than showing a window of its own: ShowDialog opens a picker filtered
 * by media type, then either hands the picked file to a callback as a media item when there is no
 * widget, or rewrites the widget's source fields, refreshes its picture preview if one exists and
 * runs the replaced callback. Close does nothing because the picker has already closed when
 * ShowDialog returns.
 */
using System.IO;
using Brireria.Base.Log;
using Brireria.Base.Utils.Helper;
using Brireria.Core.Program.Helper;
using Brireria.Core.Program.Model.Data;
using Brireria.Core.Program.Models.Enums;
using Brireria.UI.Program.Models;
using Brireria.UI.Program.qt;
using Brireria.UI.Program.qt.widgets;
using Microsoft.Win32;

namespace Brireria.UI.Program.View
{
    /// <summary>
    /// 替换控件的媒体文件：按媒体类型选择本地文件，写回控件数据并刷新预览，完成后回调。
    /// 图片只接受图片；GIF 接受 GIF 与图片；视频只接受视频。
    /// </summary>
    public class ReplaceWindow
    {
        /// <summary>
        /// Extensions are joined with semicolons, the pattern syntax OpenFileDialog filters use.
        /// </summary>
        private const string PictureFilter = "*.jpg;*.jpeg;*.png;*.bmp";
        private const string GifFilter = "*.gif";
        private const string VideoFilter = "*.mp4;*.avi;*.mov;*.mkv;*.wmv;*.flv;*.ts;*.mpg;*.mpeg";

        private readonly MediaTypeEnum _mediaType;
        private readonly WidgetData _widget;
        private readonly System.Windows.Window _owner;
        private readonly Action _replacedCallback;
        private readonly Action<WidgetMediaStore> _pickedCallback;

        public ReplaceWindow(MediaTypeEnum mediaType, WidgetData widget, System.Windows.Window owner, Action replacedCallback)
        {
            _mediaType = mediaType;
            _widget = widget;
            _owner = owner;
            _replacedCallback = replacedCallback;
        }

        /// <summary>
        /// 不写回控件（widget 为 null）：选中的文件作为素材交给 pickedCallback
        /// </summary>
        public ReplaceWindow(MediaTypeEnum mediaType, WidgetData widget, Action<WidgetMediaStore> pickedCallback)
            : this(mediaType, widget, null, null)
        {
            _pickedCallback = pickedCallback;
        }

        /// <summary>
        /// 选择文件的对话框在 ShowDialog 返回时已关闭，无需再关闭
        /// </summary>
        public void Close()
        {
        }

        /// <summary>
        /// 选择并替换；未选择文件时返回 false
        /// </summary>
        public bool? ShowDialog()
        {
            // Example: GIF gives "*.gif;*.jpg;*.jpeg;*.png;*.bmp"; any type other than VIDEO or
            // GIF falls back to the picture filter.
            var filter = _mediaType switch
            {
                MediaTypeEnum.VIDEO => VideoFilter,
                MediaTypeEnum.GIF => GifFilter + ";" + PictureFilter,
                _ => PictureFilter,
            };
            // The same text serves as both the filter's label and its pattern.
            var dialog = new OpenFileDialog { Filter = $"{filter}|{filter}", Multiselect = false };
            // With an owner the picker is modal to that window.
            var result = _owner != null ? dialog.ShowDialog(_owner) : dialog.ShowDialog();
            if (result != true || string.IsNullOrEmpty(dialog.FileName))
            {
                // A cancelled or empty pick returns false, leaving the widget untouched and
                // running no callback.
                return false;
            }

            var filePath = dialog.FileName;
            if (_widget == null)
            {
                // In picked mode the widget is null, so no widget field, preview or replaced
                // callback is touched.
                _pickedCallback?.Invoke(WidgetMediaStore.CreateByFile(filePath, false));
                return true;
            }

            // DataSource becomes the file's MD5 followed by its original extension, e.g.
            // "<md5>.png", while OriginalDataSource keeps the full local path and Name the bare
            // file name.
            var md5 = FileManager.GetMD5WithFilePath(filePath);
            _widget.OriginalDataSource = filePath;
            _widget.DataSource = $"{md5}{Path.GetExtension(filePath)}";
            _widget.Name = Path.GetFileName(filePath);
            NLogHelper.LogInfo($"ReplaceWindow replaced widget={_widget.Uuid} type={_mediaType} file={filePath}");

            // Only a picture preview is refreshed; with another preview type or none, this is
            // skipped and the replaced callback still runs.
            if (PreviewManager.Instance.GetWidgetPreview(_widget.Uuid.ToString()) is PictureWidgetPreview preview)
            {
                // For video the preview shows the widget's current ShowPic, which this method does
                // not change; other types resolve a picture preview from the new file.
                var source = _mediaType == MediaTypeEnum.VIDEO
                    ? _widget.ShowPic
                    : MediaPreviewSourceHelper.ResolvePicturePreviewSource(filePath, filePath);
                preview.SetWidgetSource(source, _widget.AiGenerated);
            }

            _replacedCallback?.Invoke();
            return true;
        }
    }
}
