using System.Collections.Generic;

namespace Brireria.Bll.Interface.AiBeautify
{
    /// <summary>
    /// AI 美化页状态查询
    /// </summary>
    public interface IAiBeautifyPageQueryService
    {
        /// <summary>查库取页状态（并写入内存缓存）；无行返回 null</summary>
        AiBeautifyPageDto GetPage(string playListUuid, string pageUuid);

        /// <summary>只读内存缓存，不查库</summary>
        bool TryPeekCached(string playListUuid, string pageUuid, out AiBeautifyPageDto page);

        /// <summary>预取到缓存</summary>
        void PrefetchIntoCache(string playListUuid, string pageUuid);

        /// <summary>由页资源 layers.json 生成再次美化的提交节点</summary>
        IReadOnlyList<AiBeautifySubmitNode> LoadSubmitNodesFromLayers(string playListUuid, string pageUuid);
    }
}
