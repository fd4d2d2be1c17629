using System;
using System.Collections.Generic;

namespace Brireria.Bll.Interface.AiBeautify
{
    /// <summary>
    /// 一类 AI 页面（美化 / 换图）按状态分组的页 UUID
    /// </summary>
    public sealed class AiStatusGroupDetail
    {
        public IReadOnlyList<string> RunningPageUuids { get; init; } = Array.Empty<string>();

        public IReadOnlyList<string> SucceededPageUuids { get; init; } = Array.Empty<string>();

        public IReadOnlyList<string> FailedPageUuids { get; init; } = Array.Empty<string>();

        public bool IsEmpty => RunningPageUuids.Count == 0 && SucceededPageUuids.Count == 0 && FailedPageUuids.Count == 0;
    }
}
