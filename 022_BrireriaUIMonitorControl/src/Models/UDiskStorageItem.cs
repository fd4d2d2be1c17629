/*
 * Display-only row for an external storage drive; both sizes are held as ready-formatted text.
 */
namespace Brireria.UI.MonitorControl.Models
{
    /// <summary>
    /// 关于屏幕中列出的一个外接存储（U 盘）：名称与可用、总容量的显示文本
    /// </summary>
    public class UDiskStorageItem
    {
        public string Name { get; set; }

        public string AvailableSizeString { get; set; }

        public string TotalSizeString { get; set; }
    }
}
