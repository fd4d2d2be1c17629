/*
 * Plain pixel rectangle, a start corner plus a size, that records where a container sat before it
 * was folded.
 */
namespace Brireria.Core.Program.Model.Data
{
    /// <summary>
    /// 折叠前容器在节目画布中的区域（像素）
    /// </summary>
    public class SourceRect
    {
        public int StartX { get; set; }

        public int StartY { get; set; }

        public int Width { get; set; }

        public int Height { get; set; }
    }
}
