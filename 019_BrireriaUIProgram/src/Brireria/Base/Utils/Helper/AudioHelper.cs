using System.Diagnostics;
using System.Globalization;
using System.Text.RegularExpressions;
using Brireria.Base.Log;
using Config;

namespace Brireria.Base.Utils.Helper
{
    /// <summary>
    /// 音频信息：由安装目录下的 ffmpeg.exe 读取
    /// </summary>
    public class AudioHelper
    {
        /// <summary>
        /// MP3 时长：ffmpeg -i 输出的 "Duration: 00:03:25.37"；读取失败时为 0
        /// </summary>
        public TimeSpan GetMP3DurationByffmpeg(string filePath)
        {
            try
            {
                return ParseDuration(RunByffmpeg("-i", filePath));
            }
            catch (Exception ex)
            {
                NLogHelper.LogError("读取音频时长失败: " + filePath, ex);
                return TimeSpan.Zero;
            }
        }

        /// <summary>
        /// 以给定参数运行安装目录下的 ffmpeg.exe，等它结束后返回其标准错误输出。
        /// </summary>
        internal static string RunByffmpeg(params string[] arguments)
        {
            var startInfo = new ProcessStartInfo(CommonFolderHelper.GetStartupPath("ffmpeg.exe"))
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardError = true
            };
            foreach (var argument in arguments)
            {
                startInfo.ArgumentList.Add(argument);
            }
            using var process = Process.Start(startInfo);
            // ffmpeg writes the stream information to standard error.
            var output = process.StandardError.ReadToEnd();
            process.WaitForExit();
            return output;
        }

        /// <summary>
        /// ffmpeg 输出里的 "Duration: 00:03:25.37"；没有时为 0
        /// </summary>
        internal static TimeSpan ParseDuration(string output)
        {
            var match = Regex.Match(output, @"Duration:\s*(\d+:\d{2}:\d{2}(?:\.\d+)?)");
            return match.Success ? TimeSpan.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture) : TimeSpan.Zero;
        }
    }
}
