/*
 * The protocol source as two integer codes, serialised under their lowercase property names.
 */
namespace Brireria.Core.Program.Models.JsonModel
{
    /// <summary>
    /// 协议来源
    /// </summary>
    public class Source
    {
        public int platform { get; set; }

        public int type { get; set; }
    }
}
