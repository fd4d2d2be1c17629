/*
 * Converts media records between the database row type MediaStoreEntity and the UI type
 * WidgetMediaStore, and wraps a MediaStoreDataAccess so callers store and query UI objects
 * directly. ToMediaStoreModel parses the stored MediaType name back into MediaStoreType and
 * derives display-only fields from the row and from file checks on disk. ToMediaStoreEntity copies
 * the stored fields back and drops the derived ones. Both conversions log any exception and return
 * null. MediaStoreDB matches rows by the entity's Uuid against the model's GuidStr.
 */
using Brireria.Base.DB.DAL.DapperData;
using Brireria.Base.DB.DAL.DBModels;
using Brireria.Base.Log;
using Brireria.Base.Utils.Models;
using Brireria.Base.Utils.Models.Enum;
using Brireria.Core.Program.DbAccess.Media;
using Brireria.Core.Program.Models.Enums;
using Brireria.UI.Program.Models;
using System.Collections.Generic;
using System.IO;
using System;
using System.Linq;

namespace Brireria.UI.Program.DataAccess;

public static class ConvertMediaModel
{
    /// <summary>
    /// MediaType is stored as an enum name, so it is parsed once to choose the broad category for
    /// the constructor and again for FileExtendType; a name that MediaStoreType does not define
    /// makes Enum.Parse throw, which is caught below and gives null.
    /// </summary>
    public static WidgetMediaStore? ToMediaStoreModel(MediaStoreEntity? model)
    {
        if (model == null)
        {
            return null;
        }
        try
        {
            var mediaStore = new WidgetMediaStore(ConvertMediaType((MediaStoreType)Enum.Parse(typeof(MediaStoreType), model.MediaType)), model.Name);
            mediaStore.FileName = model.Name;
            mediaStore.FileExtendType = (MediaStoreType)Enum.Parse(typeof(MediaStoreType), model.MediaType);
            mediaStore.FilePath = model.FilePath;
            mediaStore.ThumbnailPath = model.ThumbPath;
            mediaStore.FileSize = model.FileSize;
            mediaStore.DurationTimeNum = model.Duraion;
            mediaStore.Width = model.Width;
            mediaStore.Height = model.Height;

            mediaStore.Md5 = model.Md5;
            mediaStore.ExtraJson = model.ExtraJson;
            mediaStore.IsAiGenerated = (model.IsAiGenerated);
            mediaStore.GuidStr = (model.Uuid);
            mediaStore.ImportTime = (model.CreatedTime);
            mediaStore.LastUpdateTime = (model.LastWriteTime);
            // Built as width*height, so a width of 1920 and a height of 1080 give "1920*1080".
            mediaStore.Resolution= model.Width.ToString() + "*" + model.Height.ToString();
            // Read from disk during conversion, so the value reflects the file system at query
            // time, not at import time.
            mediaStore.IsExist  = File.Exists(model.FilePath);
            // Compared by enum name, so only rows stored as "Video" show a duration.
            mediaStore.IsVisDurationTime = model.MediaType == MediaStoreType.Video.ToString();

            // An existing thumbnail file marks the item as loaded; IsProcessed is set to false on
            // both branches.
            if (File.Exists(model.ThumbPath))
            {
                mediaStore.IsProcessed = false;
                mediaStore.IsLoadcompleted = true;
            }
            else
            {
                mediaStore.IsProcessed = false;
                mediaStore.IsLoadcompleted = false;
            }
            return mediaStore;
        }
        catch (Exception ex)
        {
            // Returning null here means list queries can hold null entries for rows that failed to
            // convert.
            NLogHelper.LogError("ToMediaStoreEntity转换失败: " + ex.Message, null);
            return null;
        }
    }

    public static MediaStoreEntity? ToMediaStoreEntity(WidgetMediaStore? model)
    {
        if (model == null)
        {
            return null;
        }
        try
        {
            // MediaType is written with ToString so that Enum.Parse in ToMediaStoreModel can read
            // it back; Resolution, IsExist, IsVisDurationTime and the load flags are derived
            // values and are not stored.
            return new MediaStoreEntity
            {
                Name = model.FileName,
                MediaType = model.FileExtendType.ToString(),
                FilePath = model.FilePath,
                ThumbPath = model.ThumbnailPath,
                FileSize=model.FileSize,
                Duraion=model.DurationTimeNum,
                Width=model.Width,
                Height=model.Height,
                Md5=model.Md5,
                ExtraJson=model.ExtraJson,
                IsAiGenerated = model.IsAiGenerated,
                CreatedTime = model.ImportTime,
                Uuid = model.GuidStr,
                LastWriteTime = model.LastUpdateTime
            };
        }
        catch (Exception ex)
        {
            NLogHelper.LogError("mediaStoreEntity转换失败: " + ex.Message, null);
            return null;
        }
    }

    /// <summary>
    /// Every document kind (Swf, Pdf, Html, Word) collapses to Text, and any value not listed here
    /// becomes Unknown.
    /// </summary>
    public static MediaTypeEnum ConvertMediaType(MediaStoreType fileExtendType)
    {
        return fileExtendType switch
        {
            MediaStoreType.Image => MediaTypeEnum.Image,
            MediaStoreType.Video => MediaTypeEnum.Video,
            MediaStoreType.Audio => MediaTypeEnum.Audio,
            MediaStoreType.Swf or MediaStoreType.Pdf or MediaStoreType.Html or MediaStoreType.Word => MediaTypeEnum.Text,
            MediaStoreType.Webpage => MediaTypeEnum.URL,
            MediaStoreType.AIWeather => MediaTypeEnum.AIWeather,
            _ => MediaTypeEnum.Unknown
        };
    }
}

public class MediaStoreDB : NormalSingleton<MediaStoreDB>
{
    private readonly MediaStoreDataAccess dataAccess = new();
    public bool AddMediaStore(WidgetMediaStore? data)
    {
        // Success is judged only by Insert returning a non-null result.
        return dataAccess.Insert(ConvertMediaModel.ToMediaStoreEntity(data)) != null;
    }

    public bool DeleteMediaStore(WidgetMediaStore data)
    {
        // The row is matched by Uuid against GuidStr; no other field is compared.
        return dataAccess.Delete(r => r.Uuid == data.GuidStr);
    }

    public bool ModifyMediaStore(WidgetMediaStore? data)
    {
        return dataAccess.Update(ConvertMediaModel.ToMediaStoreEntity(data));
    }

    /// <summary>同 ModifyMediaStore（经 MediaStoreManager 调用时的名称）</summary>
    public bool UpdateMediaStore(WidgetMediaStore? data) => ModifyMediaStore(data);
    /// <summary>
    /// Returns null when the entity set is null, which differs from the empty list returned when no
    /// row has a requested type; types are compared by enum name against the stored string.
    /// </summary>
    public List<WidgetMediaStore>? QueryMediaStoreListsByType(List<MediaStoreType> types)
    {
        if (dataAccess.Entities == null)
        {
            return null;
        }
        List<string> typeStrList=types.Select(r => r.ToString()).ToList();
        var mediaStoreList = dataAccess.Select(x => typeStrList.Contains(x.MediaType))?.ToList() ?? new List<MediaStoreEntity>();
        return mediaStoreList.Select(r => ConvertMediaModel.ToMediaStoreModel(r)).ToList();

    }
    public WidgetMediaStore? QueryMediaStoreList(string guid)
    {
        // Takes the first row whose Uuid matches; gives null if there is none or if conversion
        // fails.
        var entity = dataAccess.Select(r => r.Uuid == guid)?.FirstOrDefault();
        if (entity == null)
        {
            return null;
        }
        return ConvertMediaModel.ToMediaStoreModel(entity);
    }

    public bool IsExist(WidgetMediaStore data)
    {
        // True when at least one row shares the model's GuidStr.
        return dataAccess.Count(r => r.Uuid == data.GuidStr) > 0;
    }
}
