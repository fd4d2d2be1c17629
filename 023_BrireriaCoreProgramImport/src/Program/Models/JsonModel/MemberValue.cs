using System.Collections.ObjectModel;
using Brireria.Base.Utils.Helper;
using Config;

namespace Brireria.Core.Program.Models.JsonModel
{
    /// <summary>
    /// 选项：数值 Mvalue、字符串值 Svalue、图片路径
    /// </summary>
    public class MemberValue
    {
        private const string PatternBorderFolder = "Images/PatternBorder";

        public int Mvalue { get; set; }

        public string Svalue { get; set; }

        public string ImagePath { get; set; }

        /// <summary>
        /// 图形边框的宽度，0 为未给定
        /// </summary>
        public int PatternBorderWidth { get; set; }

        /// <summary>
        /// 图形边框：安装目录 Images/PatternBorder 下的图片，文件名为边框样式号（6.png 即 Style 6），按样式号排序。
        /// Svalue 为图片的 md5 加扩展名，即发布时边框图片在设备上的名称，导入时据此找回本地图片。
        /// </summary>
        public static ObservableCollection<MemberValue> PatternBorderStyles { get; } = LoadPatternBorderStyles();

        private static ObservableCollection<MemberValue> LoadPatternBorderStyles()
        {
            var folder = Path.GetDirectoryName(CommonFolderHelper.GetStartupPath("x", PatternBorderFolder));
            var styles = Directory.GetFiles(folder)
                .Select(path => (path, style: int.TryParse(Path.GetFileNameWithoutExtension(path), out var style) ? style : 0))
                .Where(x => x.style > 5)
                .OrderBy(x => x.style)
                .Select(x => new MemberValue
                {
                    Mvalue = x.style,
                    Svalue = FileManager.GetMD5WithFilePath(x.path) + Path.GetExtension(x.path),
                    ImagePath = x.path
                });
            return new ObservableCollection<MemberValue>(styles);
        }
    }
}
