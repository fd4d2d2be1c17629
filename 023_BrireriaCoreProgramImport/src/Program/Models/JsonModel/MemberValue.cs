/*
 * Builds option lists for program editing dropdowns, each item carrying display text looked up
 * from a resource key plus numeric and string values. Border images are read from one install
 * folder and split by file name: names 1 to 5 become colour border styles, names above 5 become
 * pattern border styles, and non-numeric names are dropped. Items remember their resource keys so
 * that UpdateMember can re-read the text after a language change, keeping the current text when a
 * key is missing. Every list except the pattern border styles is built through Create.
 */
using System.Collections.ObjectModel;
using Brireria.Base.Uitls.Models;
using Brireria.Base.Utils.Helper;
using Brireria.Core.Program.Models.Enums;
using Config;

namespace Brireria.Core.Program.Models.JsonModel
{
    /// <summary>
    /// 选项：显示文本 Member（由资源键 ResourceKey 取得）、数值 Mvalue、字符串值 Svalue、图片路径、分组 Type
    /// </summary>
    public class MemberValue : ViewModelBase
    {
        private const string PatternBorderFolder = "Images/PatternBorder";

        private string _member;
        private string _type;
        /// <summary>
        /// 分组名的资源键，语言切换时据此刷新 Type
        /// </summary>
        private string _typeKey;

        /// <summary>
        /// 显示文本
        /// </summary>
        public string Member { get => _member; set => SetProperty(ref _member, value); }

        /// <summary>
        /// 显示文本的资源键
        /// </summary>
        public string ResourceKey { get; set; }

        /// <summary>
        /// 分组名（进入动画按类别分组）
        /// </summary>
        public string Type { get => _type; set => SetProperty(ref _type, value); }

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

        /// <summary>
        /// This runs once, when the static property is initialised, so images added to the folder
        /// later are not picked up. A file named 6.png gets style 6 and is kept, 3.png is left to
        /// the colour border list, and a name like readme.txt parses to 0 and is dropped. Svalue
        /// hashes each file, so the work grows with image size and count.
        /// </summary>
        private static ObservableCollection<MemberValue> LoadPatternBorderStyles()
        {
            // The folder is the directory part of the path that CommonFolderHelper.GetStartupPath
            // returns for the PatternBorder folder.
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

        /// <summary>
        /// 按资源键建一项；资源中没有该键时显示 fallback
        /// </summary>
        private static MemberValue Create(string resourceKey, string fallback, int mvalue, string svalue)
        {
            // When the resource lacks the key, Member holds fallback; ResourceKey is still stored
            // so that a later UpdateMember can replace the text.
            return new MemberValue
            {
                ResourceKey = resourceKey,
                Member = ResourceDictionaryManager.GetResource(resourceKey, fallback),
                Mvalue = mvalue,
                Svalue = svalue
            };
        }

        /// <summary>
        /// 进入动画列表：AnimationType 按定义顺序，资源键 AnimationType1（无）、AnimationType2…；
        /// Mvalue 为动画类型值，Type 为类别（类型值高 4 位）的名称
        /// </summary>
        public List<MemberValue> GetAnimationTypeList()
        {
            // Keys come from each value's position in the enum value list, while Mvalue is the
            // numeric value itself, so the two need not match.
            return Enum.GetValues<AnimationType>()
                .Select((type, index) =>
                {
                    var item = Create($"AnimationType{index + 1}", type.ToString(), (int)type, type.ToString());
                    // The category is the value shifted right by four bits: a value of 0x23 (35)
                    // gives group 2, the key AnimationTypeGroup2, and the text "2" if that key is
                    // missing.
                    var group = (int)type >> 4;
                    item._typeKey = $"AnimationTypeGroup{group}";
                    item.Type = ResourceDictionaryManager.GetResource(item._typeKey, group.ToString());
                    return item;
                })
                .ToList();
        }

        /// <summary>
        /// 按当前语言刷新各项的显示文本与分组名
        /// </summary>
        public static void UpdateMember(List<MemberValue> list)
        {
            foreach (var item in list)
            {
                if (!string.IsNullOrEmpty(item.ResourceKey))
                {
                    // The current Member is the fallback, so a missing key leaves the text
                    // unchanged instead of blanking it.
                    item.Member = ResourceDictionaryManager.GetResource(item.ResourceKey, item.Member);
                }
                if (!string.IsNullOrEmpty(item._typeKey))
                {
                    item.Type = ResourceDictionaryManager.GetResource(item._typeKey, item.Type);
                }
            }
        }

        /// <summary>
        /// RSS 滚动方式：Svalue 为 MoveType 名称，Mvalue 为其数值
        /// </summary>
        public static ObservableCollection<MemberValue> GetRSSScrollType()
        {
            // Only the four marquee directions are offered, in left, right, up, down order.
            var types = new[] { MoveType.MARQUEE_LEFT, MoveType.MARQUEE_RIGHT, MoveType.MARQUEE_UP, MoveType.MARQUEE_DOWN };
            return new ObservableCollection<MemberValue>(
                types.Select(type => Create($"ScrollType_{type}", type.ToString(), (int)type, type.ToString())));
        }

        /// <summary>
        /// 语音播报发音人；Mvalue 为写入 AudioAttribute.Speaker 的编号，第一项为默认发音人
        /// </summary>
        public static List<MemberValue> GetSpeakerList()
        {
            // Only one speaker, numbered 0, is offered.
            return new List<MemberValue> { Create("Speaker1", "Speaker1", 0, "0") };
        }

        /// <summary>
        /// 窗口边框类型：Mvalue 0 无边框、1 颜色（动态）边框、2 图形（静态）边框
        /// </summary>
        public static ObservableCollection<MemberValue> GetBorderType()
        {
            // Keys are built from the enum names as BorderType_ plus the name; Svalue is the name
            // and Mvalue the number.
            return new ObservableCollection<MemberValue>(Enum.GetValues<BorderType>()
                .Select(type => Create($"BorderType_{type}", type.ToString(), (int)type, type.ToString())));
        }

        /// <summary>
        /// 颜色边框样式：Images/PatternBorder 下文件名为 1～5 的图片（6 起为图形边框），Mvalue 为样式号
        /// </summary>
        public static ObservableCollection<MemberValue> GetColorBorderStyles()
        {
            var folder = Path.GetDirectoryName(CommonFolderHelper.GetStartupPath("x", PatternBorderFolder));
            // This is the same folder scan as the pattern border list with the opposite filter, so
            // each numbered image lands in at most one of the two lists: 1 through 5 here, 6 and
            // up there, and 0 or negatives in neither.
            var styles = Directory.GetFiles(folder)
                .Select(path => (path, style: int.TryParse(Path.GetFileNameWithoutExtension(path), out var style) ? style : 0))
                .Where(x => x.style is > 0 and <= 5)
                .OrderBy(x => x.style)
                .Select(x =>
                {
                    var item = Create($"BorderStyle{x.style}", x.style.ToString(), x.style, x.style.ToString());
                    item.ImagePath = x.path;
                    return item;
                });
            return new ObservableCollection<MemberValue>(styles);
        }

        /// <summary>
        /// 按当前语言刷新颜色边框样式的显示文本
        /// </summary>
        public static void UpdateColorBorderStyles(List<MemberValue> list)
        {
            // Colour border items carry a resource key and no group key, so the shared refresh
            // updates only their display text.
            UpdateMember(list);
        }
    }
}
