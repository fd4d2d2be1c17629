/*
 * Metadata for a picture group made from a document or from rich text: the switch mode, document
 * type, fixed rows and the ordered pictures. PictureListSource starts as an empty collection,
 * while ScrollAttributes and TwinkleAttributes stay null until set.
 */
using System.Collections.ObjectModel;
using Brireria.Core.Program.Models.Enums;

namespace Brireria.Core.Program.Models.JsonModel
{
    /// <summary>
    /// 图片组元数据（文档、富文本转换后的多张图片）
    /// </summary>
    public class PictureList
    {
        public string Guid { get; set; }

        public SwitchingType Type { get; set; }

        public OfficeDataType OfficeType { get; set; }

        public string ImageType { get; set; }

        /// <summary>
        /// 表格固定行数
        /// </summary>
        public int FixedRows { get; set; }

        public ScrollAttributes ScrollAttributes { get; set; }

        public object TwinkleAttributes { get; set; }

        public ObservableCollection<PictureItem> PictureListSource { get; set; } = new ObservableCollection<PictureItem>();
    }
}
