/*
 * Holds the constants and helpers shared by schedule import and export. These cover the folder
 * layout under the base folder, mapping a stage's internal percent onto one overall 0-100 scale,
 * classifying an unusable media source, and copying a file with progress reports and cancellation.
 * They also cover pre-checks on the source file and free disk space, building import and export
 * paths, and picking a program name not already in use. All members are static, and the only
 * shared state is the read-only stage range table.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Brireria.Base.Log;
using Brireria.Base.Uitls;
using Brireria.Base.Utils.Helper;
using Brireria.Bll.Base.Threading;

namespace Brireria.Bll.ProgramScheduleCommon
{
    /// <summary>
    /// 节目导入导出公共帮助类
    /// 封装 ExportBLL/ImportBLL 共有的常量、辅助方法和状态机进度聚合逻辑。
    /// </summary>
    public static class ImportExportShared
    {
        /// <summary>
        /// The base folder sits directly under the selected path and holds the command file and the
        /// program folder.
        /// </summary>
        public const string _baseFolder = "nova";
        public const string _commandfile = "command.json";
        public const string _programPath = "program";
        public const string _media = "media";

        /// <summary>
        /// 默认计划起始时间
        /// </summary>
        public const string DEFAULT_STARTTIME = "1640-02-01T00:00:00Z+08:00";

        /// <summary>
        /// 状态机状态 → 总体进度区间映射表
        /// </summary>
        private static readonly Dictionary<ProgressStatus, (double start, double end)> _progressRanges =
            new Dictionary<ProgressStatus, (double, double)>
            {
                // The ranges run end to end from 0 to 100, so stages advance the overall value in
                // order; statuses not listed use the raw percent.
                [ProgressStatus.Transcoding]         = (0, 30),
                [ProgressStatus.ProtocolProcessing]   = (30, 35),
                [ProgressStatus.MediaCopy]              = (35, 99),
                [ProgressStatus.Finish]                    = (99, 100),
            };

        /// <summary>
        /// 计算导出总体进度
        /// 将某状态下 0-100 的内部进度映射到该状态区间内的总进度值
        /// </summary>
        /// <param name="status">当前回调的状态</param>
        /// <param name="progress">该状态下的内部进度 0-100</param>
        /// <returns>总体进度 0-100</returns>
        public static double CalculateOverallProgress(ProgressStatus status, double progress)
        {
            // The input is clamped before mapping: Transcoding at 50 gives 15, ProtocolProcessing
            // at 100 gives 35, and Finish at 0 gives 99.
            progress = Math.Max(0, Math.Min(100, progress));
            double overallProgress;
            if (_progressRanges.TryGetValue(status, out var range))
            {
                var (startRange, endRange) = range;
                overallProgress = startRange + (progress / 100.0) * (endRange - startRange);
            }
            else
            {
                // 其他状态（如进度信号、协议处理完毕等），直接用 0-100 的进度值
                overallProgress = progress;
            }

            // A second clamp keeps the unmapped branch within 0-100 as well.
            overallProgress = Math.Max(0, Math.Min(100, overallProgress));
            return overallProgress;
        }

        /// <summary>
        /// 已知媒体源文件不可用（不存在/不可访问）时归类错误码
        /// </summary>
        public static ExportErrorCode ClassifyUnavailableSource(string sourceFile)
        {
            try
            {
                // The call serves only as a probe whose exception type picks the code; if it
                // succeeds, the result is still SourceInvalid.
                File.GetAttributes(sourceFile);
            }
            catch (FileNotFoundException) { return ExportErrorCode.MediaMissing; }
            catch (DirectoryNotFoundException) { return ExportErrorCode.MediaMissing; }
            catch (UnauthorizedAccessException) { return ExportErrorCode.SourceInvalid; }
            catch (IOException) { return ExportErrorCode.SourceInvalid; }
            catch (ArgumentException) { return ExportErrorCode.SourceInvalid; }
            catch (NotSupportedException) { return ExportErrorCode.SourceInvalid; }
            catch (System.Security.SecurityException) { return ExportErrorCode.SourceInvalid; }
            return ExportErrorCode.SourceInvalid;
        }
        /// <summary>
        /// Returns true only when the destination exists, the source is readable, and both lengths
        /// match; file contents are not compared.
        /// </summary>
        public static bool ShouldSkipMediaCopy(string sourceFile, string destFile)
        {
            if (!File.Exists(destFile) || !CheckSourceFileValid(sourceFile, out long sourceSize))
            {
                return false;
            }

            return new FileInfo(destFile).Length == sourceSize;
        }
        /// <summary>
        /// 将媒体文件从源路径复制到目标路径，并实时推送复制进度
        /// </summary>
        /// <param name="sourcePath">源文件的完整物理路径</param>
        /// <param name="destPath">目标文件的完整物理路径</param>
        /// <param name="progressCallback">进度回调函数，参数为 0~100（double 类型）</param>
        /// <param name="cancellationToken">取消令牌，触发时中止复制、清理残缺目标文件</param>
        /// <returns>结果状态（Success/Failed/Canceled）</returns>
        public static ResultStatus CopyFileToDesPath(string sourcePath, string destPath, Action<double>? progressCallback, CancellationToken cancellationToken = default)
        {
            try
            {
                // A missing source fails before any destination directory or file is created.
                if (!File.Exists(sourcePath))
                {
                    NLogHelper.LogError("sourcePath not exist Url=" + sourcePath);
                    return ResultStatus.Failed;
                }

                // A zero-length source makes the read loop run no times, so no progress is
                // reported and no division happens.
                long totalBytes = new FileInfo(sourcePath).Length;
                string? destDir = Path.GetDirectoryName(destPath);
                if (!Directory.Exists(destDir))
                {
                    Directory.CreateDirectory(destDir!);
                    
                }

                // 取消检测点 1：开始拷贝前
                if (cancellationToken.IsCancellationRequested)
                {
                    return ResultStatus.Canceled;
                }

                // The source is opened with FileShare.ReadWrite, so it can be read while open
                // elsewhere; FileMode.Create replaces an existing destination.
                using (FileStream sourceStream = new FileStream(sourcePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                using (FileStream destStream = new FileStream(destPath, FileMode.Create, FileAccess.Write))
                {
                    // 每次缓冲 10KB
                    byte[] buffer = new byte[10240];
                    int bytesRead;
                    long totalBytesRead = 0;

                    while ((bytesRead = sourceStream.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        // 取消检测点 2：循环体内
                        if (cancellationToken.IsCancellationRequested)
                        {
                            // The destination stream is closed before deleting so its open handle
                            // cannot block removal of the partial file.
                            destStream.Dispose();
                            FileHelper.TryDeleteFile(destPath);
                            return ResultStatus.Canceled;
                        }

                        destStream.Write(buffer, 0, bytesRead);
                        // Each chunk is flushed to the operating system before its progress is
                        // reported.
                        destStream.Flush();

                        totalBytesRead += bytesRead;
                        // For example, a 20480-byte file reports 50 after the first 10240-byte
                        // read and 100 after the second.
                        double progressPercent = (double)totalBytesRead / totalBytes * 100;

                        if (progressCallback != null)
                        {
                            progressCallback(progressPercent);
                        }
                    }
                }

                return ResultStatus.Success;
            }
            catch (Exception ex)
            {
                NLogHelper.LogError("CopyFileToDesPath error", ex);
                // Any exception also removes the destination, even one thrown before anything was
                // written.
                FileHelper.TryDeleteFile(destPath);
                return ResultStatus.Failed;
            }

        }
        /// <summary>
        /// 前置校验：源文件有效性
        /// </summary>
        public static bool CheckSourceFileValid(string sourceFilePath, out long fileSize)
        {
            // fileSize stays 0 on every failure path.
            fileSize = 0;
            if (!File.Exists(sourceFilePath))
            {
                NLogHelper.LogError($"源文件不存在: {sourceFilePath}");
                return false;
            }

            try
            {
                // Only IOException is caught here; other exceptions reach the caller.
                fileSize = new FileInfo(sourceFilePath).Length;
                return true;
            }
            catch (IOException ex)
            {
                NLogHelper.LogError($"获取源文件大小失败（路径: {sourceFilePath}）", ex);
                return false;
            }
        }

        /// <summary>
        /// 前置校验：目标磁盘空间
        /// </summary>
        public static bool CheckTargetSpaceEnough(string destFilePath, long requiredSize)
        {
            // A relative path has an empty root and fails here.
            string? driveRoot = Path.GetPathRoot(destFilePath);
            if (string.IsNullOrEmpty(driveRoot))
            {
                NLogHelper.LogError($"无法识别目标驱动器: {destFilePath}");
                return false;
            }

            DriveInfo driveInfo;
            try
            {
                // The DriveInfo constructor throws ArgumentException for a root it does not
                // accept.
                driveInfo = new DriveInfo(driveRoot);
            }
            catch (ArgumentException ex)
            {
                NLogHelper.LogError($"无效的目标驱动器路径: {destFilePath}", ex);
                return false;
            }

            if (!driveInfo.IsReady)
            {
                NLogHelper.LogError($"目标驱动器不可用: {driveRoot}（未就绪或未挂载）");
                return false;
            }

            long availableFreeSpace = driveInfo.AvailableFreeSpace;
            // A required size exactly equal to the free space passes.
            if (requiredSize > availableFreeSpace)
            {
                NLogHelper.LogError($"目标磁盘空间不足！需要空间: {FormatSize(requiredSize)}，剩余空间: {FormatSize(availableFreeSpace)}，目标路径: {destFilePath}");
                return false;
            }

            return true;
        }

        /// <summary>
        /// 格式化文件大小（保留2位小数，方便日志阅读）
        /// </summary>
        private static string FormatSize(long bytes)
        {
            // Uses decimal units of 1000, not 1024: 1_500_000 formats as "1.50MB" and 999 as
            // "999B".
            if (bytes >= 1_000_000_000)
                return $"{(double)bytes / 1_000_000_000:F2}GB";
            else if (bytes >= 1_000_000)
                return $"{(double)bytes / 1_000_000:F2}MB";
            else if (bytes >= 1_000)
                return $"{(double)bytes / 1_000:F2}KB";
            else
                return $"{bytes}B";
        }
        /// <summary>
        /// 获取导入路径
        /// </summary>
        /// <param name="importPath">导入路径</param>
        /// <param name="subFolder">子文件夹</param>
        /// <returns>导入路径</returns>
        public static string GetImportPath(string importPath, string subFolder = "")
        {
            // The check is on the text, so any path already ending in those characters is used
            // without adding the base folder.
            if (!importPath.EndsWith(_baseFolder) )
            {
                importPath = Path.Combine(importPath, _baseFolder);

            }
            // An empty subFolder returns the base folder itself; no directory is created.
            return Path.Combine(importPath, subFolder);
        }

        /// <summary>
        /// 获取导出路径并创建
        /// </summary>
        /// <param name="exportPath">导出路径</param>
        /// <param name="subFolder">子文件夹</param>
        /// <returns>导出路径</returns>
        public static string GetExportPath(string exportPath, string subFolder = "")
        {
            // Same suffix rule as GetImportPath.
            if (!exportPath.EndsWith(_baseFolder))
            {
                exportPath = Path.Combine(exportPath, _baseFolder);

            }
            exportPath = Path.Combine(exportPath, subFolder);
            // The combined folder is created and returned; an empty subFolder gives the base folder.
            if (!Directory.Exists(exportPath))
                Directory.CreateDirectory(exportPath);
            return exportPath;
        }
        /// <summary>
        /// 唯一节目名称
        /// </summary>
        /// <param name="programName">节目名称</param>
        /// <returns>唯一节目名称</returns>
        public static string GetUniqueProgramName(string programName, ref  List<string> programNames)
        {
            // The set is rebuilt from the list on each call and compares case-insensitively, so
            // "Show" and "show" clash.
            HashSet<string> programNameSet = new HashSet<string>(programNames, StringComparer.OrdinalIgnoreCase);
            if (!programNameSet.Contains(programName))
            {
                // The chosen name is added to the caller's list, so later calls treat it as taken.
                programNames.Add(programName);
                return programName;
            }

            // Suffixes start at 1 and are tried in order. If "Show" and Show_T1 are both taken,
            // with T being the localized duplicate text, the result is Show_T2.
            int idx = 1;
            string candidate;
            do
            {
                candidate = $"{programName}_{ResourceDictionaryManager.GetResource("Program_DuplicateText")}{idx}";
                idx++;
            }
            while (programNameSet.Contains(candidate));

            // Only the final candidate is added; rejected candidates were already in the set.
            programNames.Add(candidate);
            return candidate;
        }
    }
}
