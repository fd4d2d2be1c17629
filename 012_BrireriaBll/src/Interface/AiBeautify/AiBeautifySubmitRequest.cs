using System.Collections.Generic;

namespace Brireria.Bll.Interface.AiBeautify
{
    /// <summary>
    /// 一页的美化提交请求
    /// </summary>
    public sealed class AiBeautifySubmitRequest
    {
        public string PlayListUuid { get; init; }

        public string PageUuid { get; init; }

        public int CanvasWidth { get; init; }

        public int CanvasHeight { get; init; }

        public IReadOnlyList<AiBeautifySubmitNode> Nodes { get; init; }

        public string StyleId { get; init; }

        public string CompositionId { get; init; }

        public string Prompt { get; init; }
    }
}
