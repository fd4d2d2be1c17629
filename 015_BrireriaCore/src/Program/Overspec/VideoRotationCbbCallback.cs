/*
 * Pure helpers for the multi-file rotation callback, used together by Handle. On a zero code,
 * ParseProgressPercent reads the current file's percent from the payload, and ComputeSchedule
 * combines it with the caller-supplied completed and total counts into an overall percent for the
 * progress callback. IsUserCancel recognises the -3 cancel return. Separately from the code,
 * Handle forwards a cancel request whenever the caller has one pending.
 */
using System;

namespace Brireria.Core.Program.Overspec
{
    /// <summary>
    /// 多文件旋转 CBB 回调的纯逻辑：总进度计算与「用户取消」返回码判断。
    /// 不依赖 Windows，便于单元测试。
    /// </summary>
    internal static class VideoRotationCbbCallback
    {
        /// <summary>
        /// CBB 多文件旋转在用户点击「全部取消」时的返回码。
        /// </summary>
        public const int UserCancelCode = -3;

        /// <summary>
        /// 判断 RotateExec 多文件回调是否为「用户全部取消」
        /// </summary>
        public static bool IsUserCancel(int ret) => ret == UserCancelCode;

        /// <summary>
        /// 总进度 = 已完成文件数 × 100 + 当前文件进度，除以总数 × 100。
        /// </summary>
        /// <summary>
        /// 只按已完成的文件数算总进度（当前文件按 0 计）。
        /// </summary>
        public static double ComputeSchedule(int completedCount, int totalCount)
        {
            // Counts the current file as 0%.
            return ComputeSchedule(completedCount, totalCount, 0);
        }

        public static double ComputeSchedule(int completedCount, int totalCount, int itemPercent)
        {
            // A zero or negative total reports 100 instead of dividing by zero.
            if (totalCount <= 0)
            {
                return 100;
            }

            var item = Math.Clamp(itemPercent, 0, 100);
            // Each file is worth 100 points; for example, with 1 of 4 files done and the current
            // one at 50, the result is (100 + 50) / 400 × 100 = 37.5.
            return Math.Round(
                (completedCount * 100 + item) / (totalCount * 100.0) * 100, 1);
        }

        /// <summary>
        /// 从 CBB 进度回调的 content 中提取进度整数。
        /// 兼容纯整数（部分 CBB）与 JSON {"progress":N,...}（部分 CBB）。
        /// 无法识别时返回 0（由调用方自行兜底）。
        /// </summary>
        public static int ParseProgressPercent(string payload)
        {
            if (string.IsNullOrWhiteSpace(payload))
            {
                return 0;
            }

            var trimmed = payload.Trim();
            // A bare integer is clamped, so "150" gives 100 and "-5" gives 0.
            if (int.TryParse(trimmed, out var plain))
            {
                return Math.Clamp(plain, 0, 100);
            }

            // Any text with a quoted status key and the word completed anywhere counts as
            // finished, before any progress field is read.
            if (trimmed.Contains("\"status\"", StringComparison.OrdinalIgnoreCase)
                && trimmed.Contains("completed", StringComparison.OrdinalIgnoreCase))
            {
                return 100;
            }

            var marker = trimmed.IndexOf("\"progress\"", StringComparison.OrdinalIgnoreCase);
            if (marker < 0)
            {
                return 0;
            }

            var colon = trimmed.IndexOf(':', marker + "\"progress\"".Length);
            if (colon < 0)
            {
                return 0;
            }

            var start = colon + 1;
            while (start < trimmed.Length && char.IsWhiteSpace(trimmed[start]))
            {
                start++;
            }

            var end = start;
            // Only digits are taken, so "42.7" reads 42. A minus sign or a quoted value leaves the
            // range empty.
            while (end < trimmed.Length && char.IsDigit(trimmed[end]))
            {
                end++;
            }

            // An empty digit range fails to parse and gives 0.
            if (!int.TryParse(trimmed[start..end], out var value))
            {
                return 0;
            }

            return Math.Clamp(value, 0, 100);
        }

        /// <summary>
        /// 按 CBB 多文件回调契约拆解 (code, payload, cancelRequested, totalCount)：
        /// 1) code != 0（含 UserCancelCode）→ 不上报进度；
        /// 2) code == 0 → 正常进度，解析 payload 百分比并经 ComputeSchedule 换算为总进度；
        /// 3) 任意 code → 若 cancelRequested，调用 requestCbbCancel 转发取消到 CBB。
        /// </summary>
        public static void Handle(
            int code,
            string? payload,
            int completedCount,
            int totalCount,
            Action<double>? onRotateInternalProgress,
            bool cancelRequested,
            Action? requestCbbCancel)
        {
            // A non-zero code, including the user-cancel code, reports no progress. A null payload
            // is parsed as empty and so counts as 0%.
            if (code == 0)
            {
                var itemPercent = ParseProgressPercent(payload ?? string.Empty);
                var sch = ComputeSchedule(completedCount, totalCount, itemPercent);
                onRotateInternalProgress?.Invoke(sch);
            }

            // This runs for every code, so a pending cancel is forwarded even on error callbacks.
            if (cancelRequested)
            {
                requestCbbCancel?.Invoke();
            }
        }
    }
}
