using Brireria.Base.DB.DAL.DBModels;
using Brireria.Base.Log;
using Brireria.Base.Uitls;
using Brireria.Base.Utils.Helper;
using Brireria.Base.Utils.Models.Enum;
using Brireria.Core.Program.DbAccess.Media;
using Brireria.Core.Program.MediaTransform;
using Brireria.Core.Program.Model.Data;
using Brireria.Core.Program.Models.Enums;
using Brireria.Core.Program.Models.JsonModel;
using Config;

namespace Brireria.Core.Program.Helper;

/// <summary>
/// 节目导入后的媒体处理：把媒体文件登记到媒体库（mediastore 表），恢复旋转视频的封面图。
/// </summary>
public static class ProgramMediaHelper
{
    /// <summary>
    /// 登记一个媒体文件（Url 为本地路径）。同一路径已登记时更新原记录；文件不存在则跳过。
    /// 缩略图路径取 Medias/Thumbnail/&lt;md5&gt;.jpg，图还未生成时由媒体库界面补生成。
    /// </summary>
    public static bool ImportMediumFileInfo(DesUnit desUnit)
    {
        if (string.IsNullOrWhiteSpace(desUnit?.Url) || !File.Exists(desUnit.Url))
        {
            NLogHelper.LogWarn(LogModuleType.ProgramHelper, $"媒体登记跳过，文件不存在 url={desUnit?.Url}");
            return false;
        }
        try
        {
            var dataAccess = new MediaStoreDataAccess();
            var existing = dataAccess.Select(x => x.FilePath == desUnit.Url)?.FirstOrDefault();
            var md5 = string.IsNullOrWhiteSpace(desUnit.Md5) || !IsMd5(desUnit.Md5)
                ? FileManager.GetMD5WithFilePath(desUnit.Url)
                : desUnit.Md5;
            var entity = new MediaStoreEntity
            {
                Uuid = existing?.Uuid ?? Guid.NewGuid().ToString(),
                Name = string.IsNullOrWhiteSpace(desUnit.FileName) ? Path.GetFileName(desUnit.Url) : desUnit.FileName,
                MediaType = FileHelper.GetFileType(desUnit.Url, false).ToString(),
                FilePath = desUnit.Url,
                ThumbPath = CommonFolderHelper.GetMediasThumbnailPath(md5 + ".jpg"),
                FileSize = desUnit.Size ?? FileManager.GetFileSizeByFilePath(desUnit.Url),
                Md5 = md5,
                IsAiGenerated = desUnit.AiGenerated,
                CreatedTime = existing?.CreatedTime ?? DateTime.Now,
                LastWriteTime = File.GetLastWriteTime(desUnit.Url)
            };
            return dataAccess.AddOrUpdate(entity);
        }
        catch (Exception ex)
        {
            NLogHelper.LogError(LogModuleType.ProgramHelper, $"媒体登记失败 url={desUnit.Url}", ex);
            return false;
        }
    }

    /// <summary>
    /// 逐个登记媒体文件（协议/文字单元不登记），progress 报告 0-100。
    /// </summary>
    public static void ImportMediumFileInfos(List<DesUnit> mediaList, Action<double> progress = null)
    {
        var medias = mediaList?.Where(x => x != null && x.DesType != DesUnitType.Text && x.Type != "Thumbnail").ToList() ?? new List<DesUnit>();
        for (int i = 0; i < medias.Count; i++)
        {
            ImportMediumFileInfo(medias[i]);
            progress?.Invoke((i + 1) * 100.0 / medias.Count);
        }
        progress?.Invoke(100);
    }

    /// <summary>
    /// 带旋转角度的视频组件：封面图（旋转缓存）不存在时，用原封面按角度重新生成，并把 ShowPic 指向它。
    /// </summary>
    public static void RestoreRotatedVideoThumbs(PlayListData playListData)
    {
        var widgets = playListData?.SceneItems?
            .Where(s => s?.Page?.WidgetContainers != null)
            .SelectMany(s => s.Page.WidgetContainers)
            .Where(c => c?.Contents?.Widgets != null)
            .SelectMany(c => c.Contents.Widgets)
            .Where(w => w.Type == MediaTypeEnum.VIDEO.ToString() && RotationAngleHelper.NormalizeToStep90(w.RotationAngle) != 0)
            .ToList() ?? new List<WidgetData>();
        foreach (var widget in widgets)
        {
            var angle = RotationAngleHelper.NormalizeToStep90(widget.RotationAngle);
            var md5 = MediaTransformSourceMd5Resolver.TryResolveWithoutHashing(widget.OriginalDataSource, widget.DataSource);
            if (string.IsNullOrEmpty(md5))
            {
                continue;
            }
            var rotatedThumb = CommonFolderHelper.GetVideoRotateThumbPath(md5, ImageTransformStateHelper.BuildVideoRotateFileName(md5, angle, ".jpg"));
            var cover = CommonFolderHelper.GetMediasThumbnailPath(md5 + ".jpg");
            if (!File.Exists(rotatedThumb) && File.Exists(cover))
            {
                MediaTransformManager.RotateVideoThumbnailAsync(cover, rotatedThumb, angle).GetAwaiter().GetResult();
            }
            if (File.Exists(rotatedThumb))
            {
                widget.ShowPic = rotatedThumb;
            }
        }
    }

    private static bool IsMd5(string value) => value.Length == 32 && value.All(Uri.IsHexDigit);
}
