/*
 * Maintains the command file: a Base64-encoded JSON model holding a list of program entries.
 * LoadOrCreate returns an empty model when the file is missing and null when it cannot be parsed.
 * UpsertProgramInfo merges one entry by Name and writes the whole model back through SaveJsonFile,
 * which can first normalise the IsPlay flags. ResetCommandFile deletes the file so a new batch
 * starts from an empty list.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Brireria.Base.Log;
using Brireria.Base.Utils.Helper;
using Brireria.Core.Program.Models.JsonModel.USBProgram;

namespace Brireria.Bll.ProgramScheduleCommon
{
    /// <summary>
    /// command.json 合并助手
    /// 批量导出时各节目写到同一个 command.json，
    /// 需要"先读旧文件再按 Name 去重合并再写回"，避免覆盖问题
    /// </summary>
    public static class CommandJsonMergeHelper
    {
        /// <summary>
        /// 读取（或创建）当前命令文件中的节目条目
        /// </summary>
        public static USBProgramJsonModel? LoadOrCreate(string commandFilePath)
        {
            // A missing file yields an empty model, so the first upsert of a batch starts with no
            // entries.
            if (!File.Exists(commandFilePath))
            {
                return new USBProgramJsonModel();
            }

            // A null result is passed back so callers can tell a file that fails to parse from a
            // missing one.
            USBProgramJsonModel? model = FileManager.ObjectFromFileByBase64<USBProgramJsonModel>(commandFilePath);
            if (model == null)
            {
                NLogHelper.LogError("CommandJsonMerge load failed: parse null, path=" + commandFilePath);
            }

            return model;
        }

        /// <summary>
        /// 按 Name 去重合并：同名条目先移除再追加，保证整体按调用顺序合并
        /// </summary>
        public static bool UpsertProgramInfo(string commandFilePath, ProgramInfo programInfo, bool setDefaultPlay = false)
        {
            USBProgramJsonModel? model = LoadOrCreate(commandFilePath);
            // Aborting keeps the unreadable file as it is instead of replacing it with a
            // single-entry list.
            if (model == null)
            {
                NLogHelper.LogError("CommandJsonMerge upsert aborted: corrupt command.json, name=" + programInfo.Name + ", path=" + commandFilePath);
                return false;
            }

            // Names are compared with ==, which is ordinal and case-sensitive, and only the first
            // match is removed.
            ProgramInfo? existing = model.ProgramInfos.FirstOrDefault(x => x.Name == programInfo.Name);
            if (existing != null)
            {
                // Removing before adding moves a replaced entry to the end: entries A, B, C with B
                // upserted become A, C, B.
                model.ProgramInfos.Remove(existing);
                NLogHelper.LogDebug("CommandJsonMerge replace entry, name=" + programInfo.Name + ", path=" + commandFilePath);
            }
            model.ProgramInfos.Add(programInfo);

            // setDefaultPlay defaults to false here, while SaveJsonFile's isDefault defaults to
            // true.
            if (!SaveJsonFile(model, commandFilePath, setDefaultPlay))
            {
                NLogHelper.LogError("CommandJsonMerge save failed, name=" + programInfo.Name + ", path=" + commandFilePath);
                return false;
            }

            NLogHelper.LogDebug($"CommandJsonMerge upsert success, name={programInfo.Name}, count={model.ProgramInfos.Count}, path={commandFilePath}");
            return true;
        }

        /// <summary>
        /// 批量导出开始前删除旧命令文件，避免历史节目前排在本次合并结果之前
        /// </summary>
        public static void ResetCommandFile(string commandFilePath)
        {
            // Nothing is done when the file is absent; an exception from File.Delete reaches the
            // caller.
            if (File.Exists(commandFilePath))
            {
                File.Delete(commandFilePath);
                NLogHelper.LogDebug("CommandJsonMerge reset, path=" + commandFilePath);
            }
        }

        /// <summary>
        /// 保存命令文件：与单节目导出同格式（JSON 字符串整体再 Base64）
        /// </summary>
        internal static bool SaveJsonFile(USBProgramJsonModel jsonModel, string commandFilePath, bool isDefault = true)
        {
            // The first entry flagged IsPlay wins, and every entry with its Identifier is set to
            // true while all others are cleared. If none is flagged, the first entry is set. An
            // empty list is left alone.
            if (isDefault && jsonModel.ProgramInfos.Count > 0)
            {
                ProgramInfo? currentPlay = jsonModel.ProgramInfos.FirstOrDefault(x => x.IsPlay);
                if (currentPlay != null)
                {
                    foreach (var item in jsonModel.ProgramInfos)
                    {
                        item.IsPlay = item.Identifier == currentPlay.Identifier;
                    }
                }
                else
                {
                    jsonModel.ProgramInfos[0].IsPlay = true;
                }
            }

            string json;
            try
            {
                // If serialization throws, the error is logged and false is returned without
                // touching the file.
                json = Newtonsoft.Json.JsonConvert.SerializeObject(jsonModel, Newtonsoft.Json.Formatting.Indented);
            }
            catch (Exception ex)
            {
                NLogHelper.LogError("SaveJsonFile SerializeObject failed", ex);
                return false;
            }

            // The UTF-8 bytes of the JSON are written as one Base64 string with no line breaks.
            string jsonBase64 = Convert.ToBase64String(Encoding.UTF8.GetBytes(json), Base64FormattingOptions.None);
            return FileManager.WriteToFile(commandFilePath, jsonBase64);
        }
    }
}
