/*
 * Byte-backed document kinds; PPT and PDF are aliases sharing the values of Ppt and Pdf.
 */
namespace Brireria.Core.Program.Models.Enums
{
    public enum OfficeDataType:byte
    {
        Word,
        Excel,
        Ppt,
        PPT = Ppt,
        Pdf,
        PDF = Pdf,
        /// <summary>超链接文本</summary>
        HyperlinkText,
    }
}
