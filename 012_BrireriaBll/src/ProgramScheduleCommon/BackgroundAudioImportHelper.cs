/*
 * Gives each background audio entry of an imported plan a local copy named after its data source
 * file. For every entry whose dataSource yields a plain file name, it first looks for the file at
 * the path audioPathResolver gives. If it is not there, it copies it from originalDataSource, or
 * else from the package media folder. Once a file is in place, originalDataSource is pointed at
 * that local path. dataSource itself is never changed, and a failure on one entry is logged
 * without stopping the rest.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Config;
using Brireria.Base.Log;
using Brireria.Base.Uitls;
using Brireria.Base.Utils.Helper;
using Brireria.Core.Program.Models.JsonModel;

namespace Brireria.Bll.ProgramScheduleCommon
{
    /// <summary>
    /// 方案导入后背景音乐音频路径修正：导入完成后强制本地化
    /// 老逻辑（RequestTaskService.OnImportProgramComplete / OnLoadProgramComplete）：
    /// 对每条 AudioDetail，dataSource 仅为裸文件名时拼目标目录，若不存在但 originalDataSource 有效则复制
    /// </summary>
    public static class BackgroundAudioImportHelper
    {
        public static void RewriteAudioSources(IEnumerable<AudioDetail> audios,
            string packageMediaPath = null,
            Func<string, string> audioPathResolver = null)
        {
            if (audios == null)
            {
                return;
            }

            // The default resolver maps a bare file name into the common audio folder through
            // CommonFolderHelper.GetAudioPath, with an empty second argument.
            audioPathResolver ??= name => CommonFolderHelper.GetAudioPath(name, "");

            foreach (var audio in audios)
            {
                try
                {
                    if (audio == null || string.IsNullOrWhiteSpace(audio.dataSource))
                    {
                        continue;
                    }

                    // 新迁导入或已本地化时 dataSource 为绝对路径，无需再处理
                    string fileName = Path.GetFileName(audio.dataSource);
                    // A name still containing ':' is skipped, as is an empty name, for example
                    // from a dataSource ending in a separator.
                    if (string.IsNullOrWhiteSpace(fileName) || fileName.Contains(':'))
                    {
                        continue;
                    }

                    string targetPath = audioPathResolver(fileName);
                    // The order matters: an existing local file wins and nothing is copied, so an
                    // entry localised by an earlier run keeps its file.
                    if (FileHelper.IsExistFile(targetPath))
                    {
                        audio.originalDataSource = targetPath;
                        continue;
                    }

                    if (!string.IsNullOrWhiteSpace(audio.originalDataSource) && FileHelper.IsExistFile(audio.originalDataSource))
                    {
                        FileManager.CopyFile(audio.originalDataSource, targetPath);
                        audio.originalDataSource = targetPath;
                        continue;
                    }

                    // 兜底：JSON 内记为素材文件名，但原始路径失效时，从节目包 media 仅按文件名重取（不猜其它盘符）
                    if (!string.IsNullOrWhiteSpace(packageMediaPath))
                    {
                        // Example: packageMediaPath D:\pkg\media\ and fileName a.mp3 give root
                        // D:\pkg\media and sameName D:\pkg\media\a.mp3, which passes the prefix
                        // test. A name such as ".." resolves to the parent folder and fails it.
                        // When no step finds a file, the entry is left unchanged.
                        string root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(packageMediaPath));
                        string sameName = Path.GetFullPath(Path.Combine(packageMediaPath, fileName));
                        if (sameName.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)
                            && FileHelper.IsExistFile(sameName))
                        {
                            FileManager.CopyFile(sameName, targetPath);
                            audio.originalDataSource = targetPath;
                        }
                    }
                }
                catch (Exception ex)
                {
                    NLogHelper.LogError($"背景音乐路径本地化失败 dataSource={audio?.dataSource}, ex={ex.Message}");
                }
            }
        }
    }
}
