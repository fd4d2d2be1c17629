/*
 * One page's windows and throughput; pageName and overSpecThroughput keep lower-camel C# names,
 * which default serialisation uses as keys.
 */
using Brireria.Base.Overspec;

namespace Brireria.Core.Program.Overspec.DAL
{
    /// <summary>
    /// 一个页面的窗口列表与裁决给出的吞吐能力
    /// </summary>
    public class PageInfo
    {
        public int PageId { get; set; }

        public string pageName { get; set; }

        public List<WindowInfo> WindowInfoList { get; set; }

        public OverSpecThroughput overSpecThroughput { get; set; }
    }
}
