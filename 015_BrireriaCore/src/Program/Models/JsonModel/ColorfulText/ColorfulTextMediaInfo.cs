/*
 * Top-level colorful-text metadata holding the mode, the auto font size flag and the content.
 * PictureListSource stays null until something fills it with pictures.
 */
using System.Collections.ObjectModel;

namespace Brireria.Core.Program.Models.JsonModel.ColorfulText
{
    /// <summary>
    /// 炫彩字组件元数据；下发时可转为图片组（PictureListSource）
    /// </summary>
    public class ColorfulTextMediaInfo
    {
        /// <summary>
        /// SwitchingType 名称
        /// </summary>
        public string Type { get; set; }

        public bool IsAutoFontSize { get; set; }

        public ColorfulTextContent ContentInfo { get; set; }

        public object TwinkleAttributes { get; set; }

        public ObservableCollection<PictureItem> PictureListSource { get; set; }
    }
}
