/*
 * Writes prefixed diagnostic lines through NLogHelper and builds a short call-chain string, and
 * both catch every exception. Logging therefore never breaks the calling flow.
 */
using System;
using System.Diagnostics;
using System.Reflection;
using System.Text;
using Brireria.Base.Log;

namespace Brireria.UI.Program.Helper
{
    /// <summary>
    /// 节目编辑上传后，部分设备画布全黑的一次性线索采集（文件排查，不依赖 DebugView）。
    /// 勿在调用方包裹 try/catch——本类已吞异常。
    /// </summary>
    internal static class CanvasBlankDiagLog
    {
        /// <summary>
        /// Every line written by Info starts with this prefix, so these diagnostics can be picked
        /// out of the shared log.
        /// </summary>
        private const string Prefix = "[CanvasBlankDiag] ";

        public static void Info(LogModuleType module, string message)
        {
            try
            {
                NLogHelper.LogInfo(module, Prefix + message);
            }
            catch
            {
                // 诊断日志不得影响流程
            }
        }

        /// <summary>
        /// Starts at the caller's frame and skips frames of this class and frames without a method.
        /// It joins up to maxFrames "Type.Method" names with " &lt;- ", innermost first. Returns
        /// "-" when no frame qualifies or anything throws. Example: Save in Editor, called by Click
        /// in Panel, with maxFrames 2, gives "Editor.Save &lt;- Panel.Click".
        /// </summary>
        public static string SafeShortStack(int maxFrames = 6)
        {
            try
            {
                // Skipping 1 frame leaves out this method; false skips file and line information.
                var st = new StackTrace(1, false);
                var frames = st.GetFrames();
                if (frames == null || frames.Length == 0)
                {
                    return "-";
                }

                var sb = new StringBuilder(128);
                var n = 0;
                foreach (var fr in frames)
                {
                    if (n >= maxFrames)
                    {
                        break;
                    }

                    if (fr.GetMethod() is not MethodBase mb)
                    {
                        continue;
                    }

                    var type = mb.DeclaringType?.Name;
                    if (string.Equals(type, nameof(CanvasBlankDiagLog), StringComparison.Ordinal))
                    {
                        continue;
                    }

                    if (sb.Length > 0)
                    {
                        sb.Append(" <- ");
                    }

                    sb.Append(type ?? "?");
                    sb.Append('.');
                    sb.Append(mb.Name);
                    n++;
                }

                return sb.Length == 0 ? "-" : sb.ToString();
            }
            catch
            {
                return "-";
            }
        }
    }
}
