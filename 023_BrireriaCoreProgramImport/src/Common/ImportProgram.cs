/*
 * Prepares an imported playlist for playback by walking each scene, its widget containers and
 * their widgets, and rewriting the data in place. Container layouts are resized to the playlist's
 * pixel size. Media, thumbnail, picture-group and image-text widgets are resolved against local
 * files and the media store, and each file the result depends on is recorded as a DesUnit in one
 * shared list. Picture groups are either expanded into a new container of image widgets or, for
 * local Office imports, have their image paths rewritten. Empty containers and scenes are then
 * removed, durations are recomputed and summed into the playlist, and known border patterns are
 * replaced by their image paths.
 */
using Config;
using Brireria.Base.DB.DAL.DapperData;
using Brireria.Base.DB.DAL.DBModels;
using Brireria.Base.Log;
using Brireria.Base.Uitls;
using Brireria.Base.Utils.Helper;
using Brireria.Core.Program;
using Brireria.Core.Program.DbAccess.Media;
using Brireria.Core.Program.Helper;
using Brireria.Core.Program.Model.Data;
using Brireria.Core.Program.Models.Enums;
using Brireria.Core.Program.Models.JsonModel;
using Brireria.Core.Program.Models.JsonModel.Office;
using Brireria.Core.Program.Models.JsonModel.RichText;
using Brireria.Core.Program.Models.JsonModel.TimerMedia;
using Brireria.ProgramManager.Models.JsonModel;
using System.Collections.ObjectModel;

namespace Brireria.Core.ProgramImport.Common
{
    public static class ImportProgram
    {
        /// <summary>
        /// Passes null resources, so RecoverLocalExcelHeader can only keep an existing header file
        /// or clear it; it never finds a matching resource.
        /// </summary>
        public static List<DesUnit> GetMediaFiles(PlayListData playList, bool isLocalImport = false)
        {
            return GetMediaFiles(playList, isLocalImport, null);
        }

        public static List<DesUnit> GetMediaFiles(
            PlayListData playList,
            bool isLocalImport,
            IReadOnlyList<DesUnit> localImportResources)
        {
            // Null, not an empty list, means there is nothing to import; the same null is returned
            // at the end when every scene was removed as blank.
            if (playList == null || playList.SceneItems == null || playList.SceneItems.Count == 0)
            {
                NLogHelper.LogInfo("playList is null");
                return null;
            }

            double playListWidth = playList.Width;
            double playListHeight = playList.Height;
            // One data-access instance serves the media-store lookups for all widgets of the
            // playlist.
            MediaStoreDataAccess mediaStoreDataAccess = new MediaStoreDataAccess();
            List<DesUnit> mediaList = new List<DesUnit>();
            // Blank scenes are only collected here and removed after the loop, because removing
            // from SceneItems while it is being enumerated would break the foreach.
            List<SceneData> blankItems = new List<SceneData>();

            foreach (SceneData sceneItem in playList.SceneItems)
            {
                if (!string.IsNullOrEmpty(sceneItem.Thumbnail))
                {
                    // Only .jpg and .png thumbnails are handled, matched case-insensitively
                    // through ToLower; other extensions leave Thumbpath untouched.
                    if (sceneItem.Thumbnail.ToLower().EndsWith(".jpg") || sceneItem.Thumbnail.ToLower().EndsWith(".png"))
                    {
                        string thumbnailPath = CommonFolderHelper.GetThumbnailPath(Path.GetFileName(sceneItem.Thumbnail), playList.Uuid);
                        if (!FileHelper.IsExistFile(thumbnailPath))
                        {
                            // A missing thumbnail is queued with a fixed Size of 1024, and its Md5
                            // is the text before the first dot, e.g. "abc.1.jpg" gives "abc".
                            mediaList.Add(new DesUnit()
                            {
                                ProgramName = playList.Name,
                                Name = sceneItem.Thumbnail,
                                FileName = sceneItem.Thumbnail,
                                Url = thumbnailPath,
                                Type = "Thumbnail",
                                Size = 1024,
                                Md5 = sceneItem.Thumbnail.Split('.').ElementAt(0),
                            });
                        }
                        // Thumbpath is set whether or not the file exists, and uses an empty
                        // second argument, unlike the Url above, which uses the playlist Uuid.
                        sceneItem.Thumbpath = CommonFolderHelper.GetThumbnailPath(Path.GetFileName(sceneItem.Thumbnail), "");
                    }
                }
                var container = sceneItem.Page;
                // A null container list is replaced by an empty one, so the Count check below
                // cannot throw and the scene is treated as blank.
                if (container.WidgetContainers == null)
                {
                    var widgetContainers = new ObservableCollection<WidgetContainerData>();

                    container.WidgetContainers = widgetContainers;
                }
                if (sceneItem.Page.WidgetContainers.Count == 0)
                {
                    NLogHelper.LogInfo("SceneData is blank page (WidgetContainers is empty)");
                    // Remote imports drop blank pages. Local imports keep them, and a missing or
                    // non-positive duration becomes 10000 under the DURATION rule.
                    if (!isLocalImport)
                    {
                        blankItems.Add(sceneItem);
                    }
                    else
                    {
                        if (sceneItem.Duration == null || sceneItem.Duration <= 0)
                        {
                            sceneItem.Rules = "DURATION";
                            sceneItem.Duration = 10000;
                        }
                    }
                    // Skipping the rest also skips the duration recalculation at the end of the
                    // loop, so a kept blank page keeps the duration set above.
                    continue;
                }

                // Containers to drop and picture-group containers to add are gathered in separate
                // lists and applied only after the container loop has finished enumerating.
                var removeWidgetContainer = new List<WidgetContainerData>();
                var imageWidgetContainer = new List<WidgetContainerData>();
                // The counter is shared by existing containers and by generated picture containers
                // (zOrder++ at the conversion call), so a generated container takes the next value
                // in sequence.
                var zOrder = 0;
                foreach (var widgetContainerData in sceneItem.Page.WidgetContainers)
                {
                    //如果自定义水印是窗口
                    if (widgetContainerData.Name == "ai-watermark-window")
                    {
                        NLogHelper.LogDebug(LogModuleType.Sdk, $"【AI水印】导入过滤置顶图片窗口 container={widgetContainerData.Uuid}");
                        removeWidgetContainer.Add(widgetContainerData);
                    }
                    else
                    {
                        if (widgetContainerData.Contents == null || widgetContainerData.Contents.Widgets == null || widgetContainerData.Contents.Widgets.Count == 0)
                        {
                            NLogHelper.LogInfo("WidgetContainerData.Contents.Widgets is empty ");
                            removeWidgetContainer.Add(widgetContainerData);
                        }
                        else
                        {

                            // A layout that already carries a screen size gets the playlist size
                            // instead; otherwise its percentages are converted to pixels against
                            // the playlist size. RefreshMax runs in both cases.
                            if (widgetContainerData.Layout.screenWidth > 0 && widgetContainerData.Layout.screenHeight > 0)
                            {
                                widgetContainerData.Layout.screenWidth = playListWidth;
                                widgetContainerData.Layout.screenHeight = playListHeight;
                                widgetContainerData.Layout.RefreshMax();
                            }
                            else
                            {
                                widgetContainerData.Layout.ConvertPercentToPixel(playListWidth, playListHeight);
                                widgetContainerData.Layout.RefreshMax();
                            }
                            widgetContainerData.ZOrder = zOrder++;

                            var removeWidgetData = new List<WidgetData>();
                            foreach (var widgetData in widgetContainerData.Contents.Widgets)
                            {
                                // Durations below 1000 are taken as seconds and scaled, e.g. 5
                                // becomes 5000; 1000 and above is kept, and 0 stays 0.
                                if (widgetData.Duration < 1000)
                                {
                                    widgetData.Duration = widgetData.Duration * 1000;
                                }
                                // Image, video and audio widgets only get their files resolved;
                                // they stay in the container as they are.
                                if (widgetData.Type == MediaTypeEnum.IMAGE.ToString() || widgetData.Type == MediaTypeEnum.VIDEO.ToString() || widgetData.Type == MediaTypeEnum.AUDIO.ToString())
                                {
                                    MediaWidgetRecover(widgetData, mediaStoreDataAccess, mediaList);
                                }
                                else
                                {
                                    if (widgetData.Type == MediaTypeEnum.PIC_GROUP.ToString())
                                    {
                                        // A picture group that came from an image-text widget is
                                        // turned back into its original type and kept. The
                                        // continue stops it from reaching the picture-group
                                        // removal below.
                                        if (widgetData.OriginalType == MediaTypeEnum.Image_Text.ToString())
                                        {
                                            //处理由图文转换的图片组
                                            ArchTextWidgetRecover(widgetData, mediaList);
                                            continue;
                                        }
                                    }
                                    // Local Office widgets are handled in place and never reach
                                    // the removal. Remote Office widgets, and all picture groups,
                                    // are replaced by a generated image container.
                                    if (widgetData.Type == MediaTypeEnum.Office.ToString() || widgetData.Type == (MediaTypeEnum.PIC_GROUP).ToString())
                                    {
                                        //是图片组
                                        if (isLocalImport)
                                        {
                                            //本地excel表头只保留固定区域，首次导入时按原始 excel 路径提取表头图片，避免使用被截断后的原始excel内容。
                                            if (widgetData.Type == MediaTypeEnum.Office.ToString())
                                            {
                                                var officeData = widgetData.GetMetadata<OfficeData>();
                                                if (officeData?.OfficeType == OfficeDataType.Excel)
                                                {
                                                    // The Excel widget's percentage layout is converted
                                                    // against the container's pixel size
                                                    // (widthNum/heightNum). Position and size go through
                                                    // separate temporary Layouts, each carrying only the
                                                    // fields copied into it.
                                                    var layout = widgetData.Layout;
                                                    var screenWidth = widgetContainerData.Layout.widthNum;
                                                    var screenHeight = widgetContainerData.Layout.heightNum;
                                                    // 转换点（Point）
                                                    var point = new Layout
                                                    {
                                                        x = layout.x,
                                                        y = layout.y
                                                    };

                                                    var transformedPoint = new Layout
                                                    {
                                                        width = layout.width,
                                                        height = layout.height
                                                    };
                                                    // 应用转换
                                                    point.ConvertPercentToPixel(screenWidth, screenHeight);
                                                    transformedPoint.ConvertPercentToPixel(screenWidth, screenHeight);
                                                    layout.screenWidth = screenWidth;
                                                    layout.screenHeight = screenHeight;
                                                    layout.Setxyzwh(point.x, point.y, transformedPoint.width, transformedPoint.height);
                                                    layout.RefreshMax();
                                                }
                                                // The true flag makes a missing file be named after
                                                // the OriginalDataSource file name rather than
                                                // DataSource.
                                                MediaWidgetRecover(widgetData, mediaStoreDataAccess, mediaList, true);
                                                // A true result means the header could not be
                                                // recovered and the image list was cleared, so
                                                // ProcessPictureGroup is skipped. Otherwise the
                                                // image paths are rewritten next.
                                                if (RecoverLocalExcelHeader(widgetData, localImportResources, mediaList))
                                                {
                                                    continue;
                                                }
                                                // 直接将图片列表转换为DesUnit对象
                                                ProcessPictureGroup(widgetData, mediaList);
                                                continue;
                                            }
                                        }
                                        // The original widget is removed even if the conversion
                                        // below returns null, so an unreadable picture group
                                        // simply disappears.
                                        removeWidgetData.Add(widgetData); //需要移除图片组widget 因为图片组解析会把数据变到新的container中
                                        var newWidgetContainer = PictureGroupToPictureContainer(playList, widgetContainerData, zOrder++, widgetData, mediaList);
                                        if (newWidgetContainer != null)
                                        {
                                            imageWidgetContainer.Add(newWidgetContainer);
                                        }

                                    }
                                    else if (widgetData.Type == MediaTypeEnum.TimerMedia.ToString())
                                    {
                                        // When the TimerMedia metadata is missing, ShowPic keeps
                                        // whatever value it had.
                                        var timerMedia = widgetData.GetMetadata<TimerMedia>();
                                        if (timerMedia != null)
                                        {
                                            widgetData.ShowPic = timerMedia.GetShowPic();
                                        }
                                    }
                                    else
                                    {
                                        // Remaining types get a generic icon when their Type
                                        // string parses as a MediaTypeEnum name; unparsable types
                                        // keep their ShowPic.
                                        object mediaTypeObj;
                                        if (Enum.TryParse(typeof(MediaTypeEnum), widgetData.Type, out mediaTypeObj))
                                        {
                                            widgetData.ShowPic = IconHelper.GetIconPath((MediaTypeEnum)mediaTypeObj);
                                        }
                                    }
                                }
                            }
                            // Removal happens here, after the widget loop, so the collection is
                            // not changed while it is being enumerated.
                            foreach (var wd in removeWidgetData)
                            {
                                NLogHelper.LogInfo($"{widgetContainerData.Uuid.ToString()} remove widgetData.Type:{wd.Type}, widgetData.Name:{wd.Name}");
                                widgetContainerData.Contents.Widgets.Remove(wd);
                            }
                            // A container left without widgets after the removals is dropped, e.g.
                            // one holding only a converted picture group.
                            if (widgetContainerData.Contents.Widgets.Count == 0)
                            {
                                removeWidgetContainer.Add(widgetContainerData);
                            }
                            // Widget ZOrder is renumbered from 1 after the removals, so three
                            // remaining widgets get 1, 2 and 3 regardless of their earlier values.
                            for (int i = 0; i < widgetContainerData.Contents.Widgets.Count; i++)
                            {
                                widgetContainerData.Contents.Widgets[i].ZOrder = i + 1;
                            }
                        }
                    }
                }
                // Old containers are removed before the generated picture containers are appended,
                // so the removal list can never touch a newly added container.
                foreach (var wc in removeWidgetContainer)
                {
                    NLogHelper.LogInfo($"{sceneItem.Uuid.ToString()} remove widgetContainerData.Uuid:{wc.Uuid}");
                    sceneItem.Page.WidgetContainers.Remove(wc);
                }
                if (imageWidgetContainer.Count > 0)
                {
                    sceneItem.Page.WidgetContainers.TryAddAll(imageWidgetContainer);
                }
                // A scene whose containers were all removed becomes blank even on local import.
                // Otherwise its duration is recomputed from the widgets that remain.
                if (sceneItem.Page.WidgetContainers == null || sceneItem.Page.WidgetContainers.Count == 0)
                {
                    NLogHelper.LogInfo("SceneData.Page.WidgetContainers is empty ");
                    blankItems.Add(sceneItem);
                }
                else
                {
                    sceneItem.Duration = Program.Utils.GetTotalDurationBySceneItem(sceneItem);
                }
            }

            //删除空场景
            foreach (SceneData sceneItem in blankItems)
            {
                // Scenes are removed here because the main loop was enumerating SceneItems.
                NLogHelper.LogInfo($"{playList.Uuid.ToString()} remove sceneItem.Uuid:{sceneItem.Uuid}");
                playList.SceneItems.Remove(sceneItem);
            }

            // Null is returned when every scene was blank, which matches the null returned for
            // empty input.
            if (playList.SceneItems == null || playList.SceneItems.Count == 0)
            {
                NLogHelper.LogInfo(playList?.Uuid?.ToString() + " program " + playList?.Name + " not found pages");
                return null;
            }

            // The playlist duration is the sum of the scene durations, with a null duration
            // counted as 0, e.g. 10000 + 15000 gives "25000".
            long totalDuration = 0;
            foreach (SceneData sceneItem in playList.SceneItems)
            {
                totalDuration += sceneItem.Duration ?? 0;
            }
            foreach (SceneData sceneItem in playList.SceneItems)
            {
                foreach (WidgetContainerData container in sceneItem.Page.WidgetContainers)
                {
                    // A container whose BorderSource matches a pattern's Svalue takes that
                    // pattern's style, and both source fields become the pattern's image path;
                    // containers with no match are left unchanged.
                    var border = MemberValue.PatternBorderStyles.FirstOrDefault(x => x.Svalue == container.Border.BorderSource);
                    if (border != null)
                    {
                        container.Border.Style = border.Mvalue;
                        container.Border.BorderSource = border.ImagePath;
                        container.Border.OriginalBorderSource = border.ImagePath;
                    }
                }
            }
            playList.Duration = totalDuration.ToString();
            return mediaList;
        }

        /// <summary> 恢复本地导入Excel表头 </summary>
        private static bool RecoverLocalExcelHeader(WidgetData widgetData, IReadOnlyList<DesUnit> resources, List<DesUnit> mediaList)
        {
            // Returns true only when an Excel header could not be recovered and the image list was
            // cleared. It returns false when the widget does not qualify, when a header resource
            // was matched, or when the old header file still exists.
            var officeData = widgetData.GetMetadata<OfficeData>();
            // Only Excel info lists with at least one fixed row have a header image to recover.
            if (officeData?.OfficeType != OfficeDataType.Excel
                || officeData.Type != SwitchingType.InfoList
                || officeData.FixedRows <= 0)
            {
                return false;
            }

            officeData.OfficeOrgPath = widgetData.OriginalDataSource;
            // Backslashes are normalized and the comparison ignores case, so "C:\a\H.png" matches
            // a resource Url of "c:/a/h.png". A blank old header matches nothing.
            var oldHeader = officeData.HeadImagePath?.Replace('\\', '/');
            var resource = string.IsNullOrWhiteSpace(oldHeader)
                ? null
                : resources?.FirstOrDefault(resource => resource != null
                    && string.Equals(resource.Url?.Replace('\\', '/'), oldHeader, StringComparison.OrdinalIgnoreCase));
            // The resource FileName must be a bare name: equal to its own GetFileName, not rooted,
            // and not "." or "..". A name like "sub/h.png" fails, so the combined path stays
            // inside the workbook's folder.
            if (resource != null
                && !string.IsNullOrWhiteSpace(resource.FileName)
                && resource.FileName == Path.GetFileName(resource.FileName)
                && !Path.IsPathRooted(resource.FileName)
                && resource.FileName != "."
                && resource.FileName != "..")
            {
                // The new header path follows the same layout as ProcessPictureGroup:
                // OfficeImagesFolder / Excel file name / header file name. Returning false lets
                // the caller still rewrite the body images.
                var newHeader = Path.Combine(CommonFolderHelper.OfficeImagesFolder, Path.GetFileName(widgetData.OriginalDataSource), resource.FileName);
                mediaList.Add(new DesUnit
                {
                    Name = resource.FileName,
                    FileName = resource.FileName,
                    Url = newHeader,
                    Type = MediaTypeEnum.PIC_GROUP.ToString(),
                    DesType = DesUnitType.FileMedia
                });
                officeData.HeadImagePath = newHeader;
                return false;
            }

            // With no matching resource, an old header that still exists on disk is kept as it is.
            if (File.Exists(officeData.HeadImagePath))
            {
                return false;
            }

            // The header is gone, so both header and images are cleared and the caller skips
            // ProcessPictureGroup.
            officeData.HeadImagePath = string.Empty;
            officeData.ImagePaths = new List<string>();
            return true;
        }

        /// <summary> 处理图片组类型 </summary>
        private static void ProcessPictureGroup(WidgetData widgetData, List<DesUnit> mediaList)
        {
            // Without Office metadata nothing is queued and the widget keeps its paths.
            var metadata = widgetData.GetMetadata<OfficeData>();
            if (metadata != null)
            {
                metadata.OfficeOrgPath = widgetData.OriginalDataSource;
                // Each image is queued and rewritten to OfficeImagesFolder / source file name /
                // image file name. For example, report.xlsx with "tmp\p1.png" becomes
                // OfficeImagesFolder\report.xlsx\p1.png.
                var completeName = Path.GetFileName(widgetData.OriginalDataSource);
#pragma warning disable CS0436 // 类型与导入的类型冲突
                List<string> imageNewPath = [];
                foreach (var imagePath in metadata.ImagePaths)
                {
                    var originalImgItem = new DesUnit()
                    {
                        Name = Path.GetFileName(imagePath),
                    };
                    originalImgItem.FileName = originalImgItem.Name;
                    originalImgItem.Url = Path.Combine(CommonFolderHelper.OfficeImagesFolder, completeName, originalImgItem.Name);
                    originalImgItem.DesType = DesUnitType.FileMedia;
                    originalImgItem.Type = MediaTypeEnum.PIC_GROUP.ToString();
                    mediaList.Add(originalImgItem);
                    imageNewPath.Add(originalImgItem.Url);
                }
                // ImagePaths is replaced as a whole, and ShowPic is recomputed from the new paths.
                metadata.ImagePaths = imageNewPath;
                widgetData.ShowPic = metadata.GetShowPic();
#pragma warning restore CS0436 // 类型与导入的类型冲突
            }
        }

        private static void MediaWidgetRecover(WidgetData widgetData, MediaStoreDataAccess mediaStoreDataAccess, List<DesUnit> mediaList, bool isOfficeControlLocalImport = false)
        {
            // A widget with no OriginalDataSource adds no entry and keeps its ShowPic.
            if (widgetData.OriginalDataSource == null)
            {
                NLogHelper.LogInfo("OriginalDataSource == null，跳过处理");
                return;
            }

            // The AI flag is only logged here; it is carried onward through the AiGenerated field
            // of each queued entry.
            if (widgetData.AiGenerated)
            {
                NLogHelper.LogDebug(LogModuleType.Sdk, $"【AI水印】导入识别到AI素材 uuid={widgetData.Uuid} type={widgetData.Type} name={widgetData.Name}");
            }

            // A split video queues one entry per named segment in the media folder instead of the
            // original video. Each entry takes the widget's full FileSize, and its Md5 is the
            // segment name without extension.
            if (widgetData.Type == MediaTypeEnum.VIDEO.ToString()
                && widgetData.Segments != null
                && widgetData.Segments.Count > 0)
            {
                NLogHelper.LogDebug(LogModuleType.VideoSplit, $"VideoSplit TestCase10: Collecting split media files for readback, " +
                    $"widgetUuid={widgetData.Uuid}, segmentCount={widgetData.Segments.Count}");

                foreach (var segment in widgetData.Segments)
                {
                    if (string.IsNullOrWhiteSpace(segment.Name))
                        continue;

                    var segmentItem = new DesUnit()
                    {
                        Name = segment.Name,
                        FileName = segment.Name,
                        Url = CommonFolderHelper.GetMediaPath(Path.GetFileName(segment.Name)),
                        Type = widgetData.Type,
                        Size = widgetData.FileSize,
                        Md5 = Path.GetFileNameWithoutExtension(segment.Name),
                        DesType = DesUnitType.FileMedia,
                        AiGenerated = widgetData.AiGenerated
                    };
                    mediaList.Add(segmentItem);
                }

                NLogHelper.LogDebug(LogModuleType.VideoSplit, $"VideoSplit TestCase10: Split media files collected for readback, " +
                    $"widgetUuid={widgetData.Uuid}, addedCount={widgetData.Segments.Count}, " +
                    $"originalVideoSkipped=true");

                // The early return leaves OriginalDataSource and ShowPic unchanged for split
                // videos.
                return;
            }

            // When the original file exists and the media store has no row for its path, it is
            // queued as a FilePath entry with its Md5 taken from the DataSource name. When a row
            // exists, only the thumbnail is resolved.
            if (FileHelper.IsExistFile(widgetData.OriginalDataSource))
            {
                NLogHelper.LogInfo("图片/视频文件已存在，跳过下载 " + widgetData.OriginalDataSource);
                var originalMediaData = mediaStoreDataAccess.Select(x => x.FilePath == widgetData.OriginalDataSource).FirstOrDefault();
                if (originalMediaData == null)
                {
                    var fileName = FileHelper.GetFileName(widgetData.OriginalDataSource);
                    mediaList.Add(new DesUnit()
                    {
                        Name = fileName,
                        FileName = fileName,
                        Url = widgetData.OriginalDataSource,
                        Type = widgetData.Type,
                        Size = widgetData.FileSize,
                        Md5 = Path.GetFileNameWithoutExtension(widgetData.DataSource),
                        DesType = DesUnitType.FilePath,
                        AiGenerated = widgetData.AiGenerated
                    });
                    widgetData.OriginalDataSource = mediaList[mediaList.Count - 1].Url;
                    widgetData.ShowPic = ExistingVideoThumbOrDefault(widgetData, mediaList[mediaList.Count - 1].Md5);
                }
                else
                {
                    widgetData.ShowPic = ExistingVideoThumbOrDefault(widgetData, originalMediaData.Md5);
                }
            }
            else
            {
                // The media-folder copy is looked up by the DataSource file name. It is reused
                // only when the file exists and a store row exists too.
                string filePath = CommonFolderHelper.GetMediaPath(Path.GetFileName(widgetData.DataSource));
                MediaStoreEntity mediaData = mediaStoreDataAccess.Select(x => x.FilePath == filePath).FirstOrDefault();
                if (FileHelper.IsExistFile(filePath) && mediaData != null)
                {
                    widgetData.OriginalDataSource = filePath;
                    // The stored thumbnail is used when it exists and is not the DeleteMedia
                    // placeholder. Otherwise the thumbnail is derived from the stored Md5, or from
                    // the DataSource name when that Md5 is empty.
                    widgetData.ShowPic = File.Exists(mediaData.ThumbPath) && !mediaData.ThumbPath.EndsWith("DeleteMedia.png", StringComparison.OrdinalIgnoreCase) ? mediaData.ThumbPath : ExistingVideoThumbOrDefault(widgetData, string.IsNullOrEmpty(mediaData.Md5) ? Path.GetFileNameWithoutExtension(widgetData.DataSource) : mediaData.Md5);
                }
                else
                {
                    // Otherwise a FileMedia entry is queued into the media folder. For example,
                    // DataSource "dir/abc.mp4" gives Url GetMediaPath("abc.mp4") and Md5 "abc".
                    var fileName = isOfficeControlLocalImport
                        ? Path.GetFileName(widgetData.OriginalDataSource)
                        : widgetData.DataSource;
                    mediaList.Add(new DesUnit()
                    {
                        Name = fileName,
                        FileName = fileName,
                        Url = CommonFolderHelper.GetMediaPath(Path.GetFileName(fileName)),
                        Type = widgetData.Type,
                        Size = widgetData.FileSize,
                        Md5 = Path.GetFileNameWithoutExtension(widgetData.DataSource),
                        DesType = DesUnitType.FileMedia,
                        AiGenerated = widgetData.AiGenerated
                    });
                    widgetData.OriginalDataSource = mediaList[mediaList.Count - 1].Url;
                    widgetData.ShowPic = ExistingVideoThumbOrDefault(widgetData, mediaList[mediaList.Count - 1].Md5);
                }
            }
        }

        private static string ExistingVideoThumbOrDefault(WidgetData widgetData, string md5)
        {
            // The candidate thumbnail is <md5>.jpg in the media thumbnails folder, e.g. md5 "abc"
            // gives the path for "abc.jpg".
            string thumbPath = CommonFolderHelper.GetMediasThumbnailPath(md5 + ".jpg");
            var thumbPathValid = File.Exists(thumbPath)
                && !thumbPath.EndsWith("DeleteMedia.png", StringComparison.OrdinalIgnoreCase);
            if (thumbPathValid) return thumbPath;

            // A video without that thumbnail falls back to the configured default picture. Other
            // types get the thumbnail path even when the file does not exist yet.
            if (widgetData.Type == MediaTypeEnum.VIDEO.ToString())
            {
                return CommonAppConfig.DefaultMediaPicPath;
            }
            return thumbPath;
        }

        private static void ArchTextWidgetRecover(WidgetData widgetData, List<DesUnit> mediaList)
        {
            // Without RichTextInfo metadata the widget keeps the PIC_GROUP type and nothing is
            // queued.
            var metadata = widgetData.GetMetadata<RichTextInfo>();
            if (metadata == null)
            {
                NLogHelper.LogInfo(LogModuleType.Program, " RichTextInfo Convert container GetMetadata == null");
                return;
            }
            widgetData.Type = widgetData.OriginalType;//将图片组还原为图文
            if (metadata.PictureListSource != null)
            {
                foreach (PictureItem picItem in metadata.PictureListSource)
                {
                    // A picture is queued only when neither its original path nor its media-folder
                    // copy exists. If only the media copy exists, the widget points at it;
                    // otherwise the original is kept.
                    if (!File.Exists(picItem.OriginalDataSource) && !File.Exists(CommonFolderHelper.GetMediaPath(Path.GetFileName(picItem.DataSource))))
                    {
                        mediaList.Add(new DesUnit()
                        {
                            Name = picItem.DataSource,
                            FileName = picItem.DataSource,
                            Url = CommonFolderHelper.GetMediaPath(Path.GetFileName(picItem.DataSource)),
                            Type = MediaTypeEnum.IMAGE.ToString(),
                            Size = widgetData.FileSize,
                        });
                        picItem.OriginalDataSource = mediaList[mediaList.Count - 1].Url;
                    }
                    else if (!File.Exists(picItem.OriginalDataSource))
                    {
                        picItem.OriginalDataSource = CommonFolderHelper.GetMediaPath(Path.GetFileName(picItem.DataSource));
                    }
                    else
                    {
                        NLogHelper.LogInfo("文字点对点图片文件已存在，跳过下载 " + picItem.OriginalDataSource);
                    }
                }
            }
        }


        /// <summary> 图片组转换为布局图片组合</summary>
        private static WidgetContainerData PictureGroupToPictureContainer(PlayListData playList, WidgetContainerData widgetContainerData, int zOrder, WidgetData widgetData, List<DesUnit> mediaList)
        {
            // Without PictureList metadata this returns null; the caller has already marked the
            // source widget for removal.
            var officeData = widgetData.GetMetadata<PictureList>();
            if (officeData == null)
            {
                NLogHelper.LogInfo(LogModuleType.Program, "officeData Convert container GetMetadata == null");
                return null;
            }
            // The new container reuses the source container's Layout and Border and takes the
            // z-order handed in by the caller.
            WidgetContainerData container = new WidgetContainerData();
            //布局属性
            container.Layout = widgetContainerData.Layout;
            container.Name = widgetData.Name;
            container.ZOrder = zOrder;
            container.Border = widgetContainerData.Border;
            if (officeData.PictureListSource != null)
            {
                var index = 0;
                foreach (var picItem in officeData.PictureListSource)
                {
                    string dataSource = Path.GetFileName(picItem.DataSource);
                    // Pictures are cached under PIC_GROUP/<playlist Uuid>, and a null Uuid gives
                    // an empty subfolder.
                    var cachePath = CommonFolderHelper.GetCachePath(dataSource, Path.Combine(MediaTypeEnum.PIC_GROUP.ToString(), playList.Uuid?.ToString() ?? ""));
                    // The picture is queued when neither the original nor the cached copy exists,
                    // points at the cache when only the cache exists, and otherwise keeps its
                    // existing original path.
                    if (!File.Exists(picItem.OriginalDataSource) && !File.Exists(cachePath))
                    {
                        mediaList.Add(new DesUnit()
                        {
                            Name = picItem.DataSource,
                            FileName = picItem.DataSource,
                            Url = cachePath,
                            Type = MediaTypeEnum.PIC_GROUP.ToString(),
                            Size = widgetData.FileSize,
                        });
                        picItem.OriginalDataSource = mediaList[mediaList.Count - 1].Url;
                    }
                    else if (!File.Exists(picItem.OriginalDataSource) && File.Exists(cachePath))
                    {
                        picItem.OriginalDataSource = cachePath;
                    }
                    else
                    {
                        NLogHelper.LogInfo("图片组文件已存在，跳过下载 " + picItem.OriginalDataSource);
                    }
                    // Each picture becomes an IMAGE widget that fills the container (0%, 0%, 100%,
                    // 100%). Names get a running suffix, e.g. "Group0", "Group1", and the
                    // picture's duration and in-animation carry over.
                    WidgetData newWidget = new WidgetData();
                    newWidget.Uuid = Guid.NewGuid();
                    newWidget.Name = $"{widgetData.Name}{index++}";
                    newWidget.Type = MediaTypeEnum.IMAGE.ToString();
                    newWidget.DataSource = picItem.DataSource;
                    newWidget.OriginalDataSource = picItem.OriginalDataSource;
                    newWidget.Duration = picItem.Duration;
                    newWidget.ShowPic = picItem.OriginalDataSource;
                    if (picItem.InAnimation != null)
                    {
                        newWidget.InAnimation = new InAnimation()
                        {
                            Type = picItem.InAnimation.Type,
                            Duration = picItem.InAnimation.Duration
                        };
                    }
                    newWidget.Layout = new Program.Models.JsonModel.Layout()
                    {
                        screenWidth = widgetContainerData.Layout.screenWidth,
                        screenHeight = widgetContainerData.Layout.screenHeight,
                        x = "0%",
                        y = "0%",
                        width = "100%",
                        height = "100%",
                    };
                    container.Contents.Widgets.Add(newWidget);
                }
                // A container is returned only when a picture list was present; an empty list
                // still yields a container with no widgets.
                return container;
            }
            // A missing picture list gives null, which the caller skips when adding containers.
            NLogHelper.LogInfo("officeData Convert container pictureListSource == null");
            return null;
        }

    }
}
