/*
 * Plain pixel rectangle for one fold segment, with no change notification.
 */
namespace Brireria.Core.Program.Model.Data
{
    /// <summary>
    /// 折叠后组件在某一段屏内的一块区域（像素）
    /// </summary>
    public class LayoutBase
    {
        public int X { get; set; }

        public int Y { get; set; }

        public int Width { get; set; }

        public int Height { get; set; }
    }
}
