/*
 * Turns one server-sent event into an index on a four-step UI progress skeleton, or null when the
 * event should not move progress. TryMap is stateless and looks at each event in isolation, so a
 * later event can map to a lower step than an earlier one; AiResizeWaitCore drops such backward
 * steps.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using Brireria.Base.Network.Http.Sse;

namespace Brireria.Core.TemplateAi
{
    /// <summary>
    /// 将 SSE 事件映射到本地 4 步骨架（0 转换+渲染 / 1 Qwen微调 / 2 Polotno逆向预热 / 3 最终校验）。
    /// 优先解析事件 Data JSON 中的 stepName（真实阶段：validateInput/convertToHtml/renderSource/qwenResize/
    /// reverseToPolotno/rewriteBackgroundImages/validation）；其次解析 stepIndex；都不可用时按事件类型退回。
    /// </summary>
    public static class AiResizeSseStepMapper
    {
        // 后端阶段名 → UI 4 步骨架索引。
        private static readonly Dictionary<string, int> StepNameToUi = new(StringComparer.OrdinalIgnoreCase)
        {
            ["validateInput"] = 0,
            ["convertToHtml"] = 0,
            ["renderSource"] = 0,
            ["qwenResize"] = 1,
            ["reverseToPolotno"] = 2,
            ["rewriteBackgroundImages"] = 2,
            ["validation"] = 3,
        };

        public static int? TryMap(SseEvent ev)
        {
            var type = (ev.EventType ?? string.Empty).Trim();

            if (type is "pulse" or "heartbeat"
                or "preview_partial" or "done"
                or "error")
            {
                // done always maps to the final step 3; pulse, heartbeat, preview_partial and
                // error never move progress. Type matching is exact and case-sensitive after
                // trimming.
                return type == "done" ? 3 : null;
            }

            if (type is not ("stage_start"
                or "stage_done" or "narration"))
            {
                return null;
            }

            if (string.IsNullOrWhiteSpace(ev.Data))
            {
                // A stage event with no payload maps to step 0, while narration without a payload
                // is ignored.
                return type == "narration" ? null : 0;
            }

            try
            {
                using var doc = JsonDocument.Parse(ev.Data);
                var root = doc.RootElement;
                var payload = root;
                // Accepts both a bare payload and one wrapped in a "data" property; the wrapper is
                // used only when it is a JSON object.
                if (root.TryGetProperty("data", out var wrapped) && wrapped.ValueKind == JsonValueKind.Object)
                {
                    payload = wrapped;
                }

                // 后端发 stepName（真实阶段名）→ 本地 4 步骨架（见 StepNameToUi 表）。
                // 同时兼容使用 `step` 字段的消息。
                if (payload.TryGetProperty("stepName", out var sn) || payload.TryGetProperty("step", out sn))
                {
                    // GetString throws when the value is not a string, which lands in the catch
                    // and falls back on the event type; an unknown name falls through to
                    // stepIndex.
                    var name = sn.GetString() ?? string.Empty;
                    if (StepNameToUi.TryGetValue(name, out var ui))
                    {
                        return ui;
                    }
                }

                if (payload.TryGetProperty("stepIndex", out var idxEl) && idxEl.TryGetInt32(out var idx))
                {
                    // Backend indices are bucketed: 2 or less (negatives included) gives 0, 3
                    // gives 1, 4 or 5 gives 2, and 6 or more gives 3; e.g. stepIndex 4 maps to 2.
                    return idx switch
                    {
                        <= 2 => 0,
                        3 => 1,
                        <= 5 => 2,
                        _ => 3,
                    };
                }
            }
            catch
            {
                // ignore malformed SSE payload
            }

            // Reached after missing fields or unparseable JSON: stage events still report step 0,
            // and narration reports nothing.
            return type is "stage_start" or "stage_done"
                ? 0
                : null;
        }
    }
}
